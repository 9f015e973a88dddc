/*
 * Request body for creating a partner directly. Company is a non-null string, and every contact,
 * tax and card field is optional. GroupId defaults to -1, and UserId and ObjectId say who creates
 * the partner and for which object.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class CreatePartnerRequest
    {
        [JsonProperty("code")]
        public string? Code { get; set; }
        [JsonProperty("company")]
        public string Company { get; set; } = string.Empty;
        [JsonProperty("mol")]
        public string? Mol { get; set; }
        [JsonProperty("city")]
        public string? City { get; set; }
        [JsonProperty("address")]
        public string? Address { get; set; }
        [JsonProperty("phone")]
        public string? Phone { get; set; }
        [JsonProperty("email")]
        public string? Email { get; set; }
        [JsonProperty("discount")]
        public double? Discount { get; set; }
        [JsonProperty("card_number")]
        public string? CardNumber { get; set; }
        [JsonProperty("tax_no")]
        public string? TaxNo { get; set; }
        [JsonProperty("bulstat")]
        public string? Bulstat { get; set; }
        /// <summary>
        /// Uses the same -1 default as CreatePartnerFromBulstatRequest when no group is chosen.
        /// </summary>
        [JsonProperty("group_id")]
        public int GroupId { get; set; } = -1;
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
    }
}
