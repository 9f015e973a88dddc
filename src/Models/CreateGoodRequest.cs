/*
 * Request body for creating a good, with each property mapped to a snake_case JSON key. It carries
 * the name and optional barcode, code, measure, catalog and description texts. It also carries
 * group and tax group ids, a numeric type, and the user and object ids the request is made for.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    public class CreateGoodRequest
    {
        [JsonProperty("name")]
        public string Name { get; set; } = string.Empty;
        [JsonProperty("barcode1")]
        public string? Barcode1 { get; set; }
        [JsonProperty("code")]
        public string? Code { get; set; }
        [JsonProperty("measure")]
        public string? Measure { get; set; }
        [JsonProperty("group_id")]
        public int GroupId { get; set; }
        [JsonProperty("catalog1")]
        public string? Catalog1 { get; set; }
        [JsonProperty("description")]
        public string? Description { get; set; }
        /// <summary>
        /// A plain int that defaults to 0; no allowed values are defined here.
        /// </summary>
        [JsonProperty("type")]
        public int Type { get; set; }
        [JsonProperty("tax_group_id")]
        public int TaxGroupId { get; set; }
        [JsonProperty("user_id")]
        public int UserId { get; set; }
        [JsonProperty("object_id")]
        public int ObjectId { get; set; }
    }
}
