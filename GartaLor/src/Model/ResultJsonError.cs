/*
 * Builds a JSON-RPC 2.0 error reply that echoes the request id and is serialized to indented JSON
 * by ConvertToString.
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    public class ResultJsonError
    {
        [JsonProperty("jsonrpc")]
        public string Jsonrpc { get; set; }
        /// <summary>
        /// Error is a plain string, so the reply holds only a message under "error", with no
        /// numeric code or data object.
        /// </summary>
        [JsonProperty("error")]
        public string Error { get; set; }
        [JsonProperty("id")]
        public string Id { get; set; }

        public ResultJsonError(string posId)
        {
            this.Id = posId;
            this.Jsonrpc = "2.0";
            // This message is used when the caller gives no error text.
            this.Error = "Result failed";
        }

        public ResultJsonError(string posId, string errorString)
        {
            this.Id = posId;
            this.Jsonrpc = "2.0";
            this.Error = errorString;
        }

        public string ConvertToString()
        {
            return JsonConvert.SerializeObject(this, Newtonsoft.Json.Formatting.Indented);
        }
    }
}
