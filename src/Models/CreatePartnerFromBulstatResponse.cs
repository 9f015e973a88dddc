/*
 * Models the reply to creating a partner from a Bulstat value. PartnerLookupInfo holds the
 * looked-up company data, and each of its strings defaults to empty. The response wraps that data
 * as Lookup, alongside an ok flag, a message and the created partner.
 */
using Newtonsoft.Json;

namespace MobileDeviceManager.Models;

public class PartnerLookupInfo
{
    [JsonProperty("bulstat")]
    public string Bulstat { get; set; } = string.Empty;
    [JsonProperty("tax_no")]
    public string TaxNo { get; set; } = string.Empty;
    [JsonProperty("company")]
    public string Company { get; set; } = string.Empty;
    [JsonProperty("city")]
    public string City { get; set; } = string.Empty;
    [JsonProperty("address")]
    public string Address { get; set; } = string.Empty;
    [JsonProperty("mol")]
    public string Mol { get; set; } = string.Empty;
    [JsonProperty("source")]
    public string Source { get; set; } = string.Empty;
}

public class CreatePartnerFromBulstatResponse
{
    [JsonProperty("ok")]
    public bool Ok { get; set; }
    [JsonProperty("message")]
    public string Message { get; set; } = string.Empty;
    [JsonProperty("partner")]
    public object? Partner { get; set; }
    [JsonProperty("lookup")]
    public PartnerLookupInfo? Lookup { get; set; }
}
