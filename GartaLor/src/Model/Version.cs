/*
 * A JSON-RPC message whose "params" array is read into VersionInfo entries. It shares its simple
 * name with System.Version.
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    public class Version
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("params")]
        public VersionInfo[] VersionInfo { get; set; }
    }
}
