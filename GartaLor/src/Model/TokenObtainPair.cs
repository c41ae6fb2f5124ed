/*
 * Holds a single token value under the JSON key "token".
 */
using Newtonsoft.Json;

namespace GartaLor.Model
{
    public class TokenObtainPair
    {
        [JsonProperty("token")]
        public string Token { get; set; }
    }
}
