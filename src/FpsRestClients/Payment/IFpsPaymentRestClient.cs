/*
 * Contract for the FPS payment client: the four payment calls plus the logger, REST client and
 * settings it uses, so callers can substitute either dependency. Create returns the sale token
 * that Return and CheckPayment expect.
 */
using FpsRestClients.Models;
using RestSharp;
using Serilog;
using System.Collections.Generic;

namespace FpsRestClients.Payment
{
    public interface IFpsPaymentRestClient
    {
        ILogger Logger { get; set; }
        IRestClient RestClient { get; set; }
        FpsSettings Settings { get; }
        FpsCancelResponse Cancel();
        /// <param name="cost">Сумма оплаты</param>
        /// <param name="items">Состав продаж</param>
        FpsCreateResponse Create(decimal cost, List<OrderItem> items);
        /// <param name="saleToken">Токен платежа (sale_token)</param>
        FpsReturnResponse Return(string saleToken);
        /// <param name="saleToken">Токен платежа (sale_token)</param>
        FpsCheckPaymentResponse CheckPayment(string saleToken);
    }
}
