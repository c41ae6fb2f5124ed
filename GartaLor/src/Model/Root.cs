/*
 * Builds a JSON-RPC 2.0 message that pairs a request id and an instance path with an Info payload,
 * and renders it as indented JSON through Newtonsoft.Json.
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    /// <summary>
    /// Reply carrying the files of the instance at path.
    /// </summary>
    public class Root
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }
        [JsonProperty("path")]
        public string Path { get; set; }
        [JsonProperty("info")]
        public Info Info { get; set; }

        public Root(string id, string path, Info info)
        {
            this.Id = id;
            this.Jsonrpc = "2.0";
            this.Path = path;
            this.Info = info;
        }

        public string ConvertToString()
        {
            // Default serializer settings keep null members, so a file that was not sent still
            // appears as a null field of info.
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
