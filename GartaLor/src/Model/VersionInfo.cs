/*
 * One "params" entry of Version, with two strings under the keys "rms" and "chain".
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    public class VersionInfo
    {
        [JsonProperty("rms")]
        public string Rms { get; set; }

        [JsonProperty("chain")]
        public string Chain { get; set; }
    }
}
