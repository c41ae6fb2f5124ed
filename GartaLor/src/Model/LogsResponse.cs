/*
 * Carries a link, a service name and a machine name under fixed JSON keys. It has no parameterless
 * constructor, so Newtonsoft.Json deserializes through the constructor by matching parameter
 * names.
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    public class LogsResponse
    {
        [JsonProperty("link")]
        public string Link { get; set; }
        
        [JsonProperty("service")]
        public string Service { get; set; }
        
        [JsonProperty("machineName")]
        public string MachineName { get; set; }

        public LogsResponse(string link, string service, string machineName)
        {
            this.Link = link;
            this.Service = service;
            this.MachineName = machineName;
        }
    }
}
