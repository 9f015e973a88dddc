using Newtonsoft.Json;

namespace MobileDeviceManager.Models
{
    /// <summary>The company registered in the ERP (Registration WHERE IsDefault = -1).</summary>
    public class RegistrationInfoResponse
    {
        [JsonProperty("company")]
        public string? Company { get; set; }
        [JsonProperty("bulstat")]
        public string? Bulstat { get; set; }
    }
}
