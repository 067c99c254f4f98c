/*
 * Status reply for a sale token: the token, a numeric status, a result left null when absent, and
 * the amount breakdown.
 */
using Newtonsoft.Json;

namespace FpsRestClients.Models
{
    public class FpsCheckPaymentResponse : FpsResponseBase
    {
        [JsonProperty("sale_token")] public string SaleToken { get; set; }
        [JsonProperty("status")] public short Status { get; set; }
        [JsonProperty("result")] public bool? Result { get; set; }
        [JsonProperty("data_pay")] public DataPay DataPay { get; set; }
    }
}
