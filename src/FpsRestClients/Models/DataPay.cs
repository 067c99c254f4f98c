/*
 * Payment amount breakdown nested under data_pay in a check-payment reply. Newtonsoft fills each
 * decimal from the snake_case key named on it and leaves 0 for any key that is absent.
 */
using Newtonsoft.Json;

namespace FpsRestClients.Models
{
    public class DataPay
    {
        [JsonProperty("start_cost")] public decimal StartCost { get; set; }
        [JsonProperty("cost")] public decimal Cost { get; set; }
        [JsonProperty("tips")] public decimal Tips { get; set; }
        [JsonProperty("cashback_spend")] public decimal CashbackSpend { get; set; }
        [JsonProperty("cashback_client")] public decimal CashbackClient { get; set; }
        [JsonProperty("eqv")] public decimal Eqv { get; set; }
        [JsonProperty("total_cost")] public decimal TotalCost { get; set; }
    }
}
