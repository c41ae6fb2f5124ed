using Newtonsoft.Json;

namespace GartaLor.Model
{
    /// <summary>
    /// Text of resto.properties and of the licence file; a file not sent stays null.
    /// </summary>
    public class Info
    {
        [JsonProperty("restoProperties")]
        public string RestoProperties { get; set; }
        [JsonProperty("license")]
        public string License { get; set; }

        public Info(string restoProperties = null, string license = null)
        {
            this.RestoProperties = restoProperties;
            this.License = license;
        }
    }
}
