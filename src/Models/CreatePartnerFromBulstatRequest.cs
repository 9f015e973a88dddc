/*
 * Asks for a partner to be created from a Bulstat value for a user and object, with an optional
 * group id.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models;

public class CreatePartnerFromBulstatRequest
{
    [JsonProperty("user_id")]
    public int UserId { get; set; }
    [JsonProperty("object_id")]
    public int ObjectId { get; set; }
    [JsonProperty("bulstat")]
    public string Bulstat { get; set; } = string.Empty;
    [JsonProperty("group_id")]
    public int GroupId { get; set; } = -1;
}
