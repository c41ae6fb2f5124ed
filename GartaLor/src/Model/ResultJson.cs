/*
 * Builds a JSON-RPC 2.0 success reply that echoes the request id and turns itself into indented
 * JSON through ConvertToString.
 */
using Newtonsoft.Json;
namespace GartaLor.Model
{
    public class ResultJson
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        [JsonProperty("result")]
        public object Result { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }

        public ResultJson(string posId)
        {
            this.Id = posId;
            this.Jsonrpc = "2.0";
            // Without a supplied result, the reply carries the string "OK".
            this.Result = "OK";
        }

        public ResultJson(string posId, object resultString)
        {
            this.Id = posId;
            this.Jsonrpc = "2.0";
            // Result is typed object, so a string, number or nested object is serialized as its
            // own JSON type.
            this.Result = resultString;
        }

        public string ConvertToString() 
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
         }
    }
}
