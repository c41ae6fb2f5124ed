/*
 * Shape of a JSON-RPC request for Newtonsoft.Json; params stays a loose name-to-value map, named
 * with @ because params is a C# keyword.
 */
using Newtonsoft.Json;
using System.Collections.Generic;

namespace GartaLor.Model
{
    class JsonFunc
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        [JsonProperty("method")]
        public string Method { get; set; }
        [JsonProperty("id")]
        public string Id{ get; set; }
        public Dictionary<string, object> @params { get; set; }
    }
}
