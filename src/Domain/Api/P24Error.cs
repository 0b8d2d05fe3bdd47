/*
 * Models an error reply read with Newtonsoft.Json. The error and data fields stay raw JSON tokens,
 * and either numeric code may be absent.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Domain.Api;

public class P24Error
{
    [JsonProperty("error")]
    public JToken Error { get; set; }

    [JsonProperty("code")]
    public int? Code { get; set; }

    [JsonProperty("responseCode")]
    public int? ResponseCode { get; set; }

    [JsonProperty("data")]
    public JToken Data { get; set; }
}
