/*
 * Sends one free-text query string, empty by default, for partner lookup.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models;

public class PartnerLookupRequest
{
    [JsonProperty("query")]
    public string Query { get; set; } = string.Empty;
}
