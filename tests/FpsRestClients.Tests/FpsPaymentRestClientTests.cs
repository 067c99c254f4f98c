/*
 * xUnit tests that run the payment client against an in-memory stub server. xUnit builds a new
 * instance for each test, so the constructor starts a fresh stub on a free loopback port and
 * Dispose closes it. The class is also a Serilog sink, so every client made through Client logs
 * into the events list that the logging tests inspect. No request can pay an operation, so the
 * tests call server.Pay directly whenever they need a paid state.
 */
using FpsRestClients.Models;
using FpsRestClients.Payment;
using FpsServer;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace FpsRestClients.Tests
{
    public class FpsPaymentRestClientTests : IDisposable, ILogEventSink
    {
        private const string ApiKey = "test-key";
        private const string UserToken = "test-token";
        /// <summary>
        /// Filled only by loggers built in Client. It is fresh for each test, which lets the
        /// logging tests expect exactly one event per request.
        /// </summary>
        private readonly List<LogEvent> events = new List<LogEvent>();
        /// <summary>
        /// Field initializers run before the constructor body, so url is already set when the
        /// server is built.
        /// </summary>
        private readonly Uri url = FreeUrl();
        private readonly FpsStubServer server;

        public FpsPaymentRestClientTests()
        {
            server = new FpsStubServer(url.ToString(), ApiKey, UserToken);
            server.Start();
        }

        public void Dispose() => server.Dispose();

        void ILogEventSink.Emit(LogEvent logEvent) => events.Add(logEvent);

        /// <summary>
        /// Binding to port 0 lets the OS pick a free port. The port is read and released, then
        /// returned as a loopback URL ending in a slash, because HttpListener prefixes need that
        /// trailing slash.
        /// </summary>
        private static Uri FreeUrl()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return new Uri($"http://127.0.0.1:{port}/");
        }

        /// <summary>
        /// A null serverUrl falls back to the stub's url. The apiKey parameter lets one test send a
        /// key the stub refuses.
        /// </summary>
        private FpsPaymentRestClient Client(Uri serverUrl = null, string apiKey = ApiKey)
        {
            var logger = new LoggerConfiguration().WriteTo.Sink(this).CreateLogger();
            var settings = new FpsSettings { Server = serverUrl ?? url, ApiKey = apiKey, UserToken = UserToken, PayLifetimeInSecond = 60 };
            return new FpsPaymentRestClient(logger, settings);
        }

        // Скидка: cost меньше суммы позиций (2 * 100 + 1 * 50)
        private static FpsCreateResponse CreateOrder(FpsPaymentRestClient client) => client.Create(240m, new List<OrderItem>
        {
            new OrderItem { Title = "Кофе", Amount = 2, Price = 100m },
            new OrderItem { Title = "Круассан", Amount = 1, Price = 50m },
        });

        /// <summary>
        /// Throws if the property is missing or is not a string scalar, so a wrong log shape fails
        /// the test.
        /// </summary>
        private static string Property(LogEvent logEvent, string name) => (string)((ScalarValue)logEvent.Properties[name]).Value;

        [Fact]
        public void Create_PostsOrderAndReturnsQr()
        {
            var client = Client();
            var created = CreateOrder(client);
            Assert.Equal(FpsResponseCode.Ok, created.Code);
            Assert.False(string.IsNullOrEmpty(created.SaleToken));
            Assert.Contains(created.SaleToken, created.QrKey);
            Assert.False(string.IsNullOrEmpty(created.DataSocket.AccessToken));
            // The stub fills DataPay only for paid or returned operations, so the order must be
            // paid first.
            Assert.True(server.Pay(created.SaleToken));
            var dataPay = client.CheckPayment(created.SaleToken).DataPay;
            // StartCost is the sum of the items, 2 × 100 + 1 × 50 = 250, while Cost keeps the
            // discounted 240 that was ordered.
            Assert.Equal(250m, dataPay.StartCost);
            Assert.Equal(240m, dataPay.Cost);
        }

        [Fact]
        public void CheckPayment_ReadsPendingThenPaidOrNotFound()
        {
            var client = Client();
            var saleToken = CreateOrder(client).SaleToken;
            var pending = client.CheckPayment(saleToken);
            Assert.Equal(FpsResponseCode.Ok, pending.Code);
            Assert.Equal(saleToken, pending.SaleToken);
            // The stub reports status 0 while an operation is pending and 1 once it has ended,
            // here by payment.
            Assert.Equal(0, pending.Status);
            server.Pay(saleToken);
            var paid = client.CheckPayment(saleToken);
            Assert.Equal(1, paid.Status);
            Assert.True(paid.Result);
            Assert.NotNull(paid.DataPay);
            // The stub finds no operation for this token and answers with an error code.
            var unknown = client.CheckPayment("unknown");
            Assert.Equal(FpsResponseCode.Error, unknown.Code);
            Assert.Equal(FpsResponseCodeError.OperationNotFound, unknown.CodeError);
        }

        [Fact]
        public void Cancel_EndsPendingOperationOnce()
        {
            var client = Client();
            var saleToken = CreateOrder(client).SaleToken;
            // The server holds only this test's order, so Cancel ends exactly that operation.
            Assert.Equal(FpsResponseCode.Ok, client.Cancel().Code);
            var cancelled = client.CheckPayment(saleToken);
            // A cancelled operation has ended but was not paid, so Result is false.
            Assert.Equal(1, cancelled.Status);
            Assert.False(cancelled.Result);
            // Nothing is pending any more, so a second Cancel finds no operation.
            Assert.Equal(FpsResponseCodeError.OperationNotFound, client.Cancel().CodeError);
        }

        [Fact]
        public void Return_RefundsPaidOperationOnce()
        {
            var client = Client();
            var saleToken = CreateOrder(client).SaleToken;
            server.Pay(saleToken);
            Assert.Equal(FpsResponseCode.Ok, client.Return(saleToken).Code);
            // The stub checks for the returned state before it checks for paid, so a repeated
            // refund gets its own error code.
            Assert.Equal(FpsResponseCodeError.OperationInReturnStatus, client.Return(saleToken).CodeError);
        }

        [Fact]
        public void WrongApiKey_IsRefused()
        {
            // The stub checks the api-key header before anything else, so the order is never
            // stored.
            var created = CreateOrder(Client(apiKey: "wrong"));
            Assert.Equal(FpsResponseCode.Error, created.Code);
            Assert.Equal(FpsResponseCodeError.InvalidKey, created.CodeError);
        }

        [Fact]
        public void Execute_LogsRequestAndResponse()
        {
            var saleToken = CreateOrder(Client()).SaleToken;
            var logEvent = Assert.Single(events);
            Assert.Equal(LogEventLevel.Information, logEvent.Level);
            Assert.Equal("POST", Property(logEvent, "Method"));
            Assert.Equal("/api/s1/operation/create", Property(logEvent, "Path"));
            // The logged request is the JSON body, so the item title appears in quotes.
            Assert.Contains("\"Круассан\"", Property(logEvent, "Request"));
            Assert.Contains(saleToken, Property(logEvent, "Response"));
        }

        [Fact]
        public void Execute_LogsNonJsonResponseAsIs()
        {
            // A second listener on its own free port stands in for a gateway that answers the
            // single Cancel request with an HTML 502 page.
            var gatewayUrl = FreeUrl();
            using var gateway = new HttpListener();
            gateway.Prefixes.Add(gatewayUrl.ToString());
            gateway.Start();
            // Шлюз отвечает HTML-страницей вместо JSON
            gateway.GetContextAsync().ContinueWith(i =>
            {
                var bytes = Encoding.UTF8.GetBytes("<html>502 Bad Gateway</html>");
                i.Result.Response.StatusCode = 502;
                i.Result.Response.OutputStream.Write(bytes, 0, bytes.Length);
                i.Result.Response.Close();
            });
            Client(gatewayUrl).Cancel();
            // The log must keep the raw non-JSON text as the response.
            Assert.Contains("502 Bad Gateway", Property(Assert.Single(events), "Response"));
        }

        [Fact]
        public void Execute_LogsErrorWhenServerDoesNotAnswer()
        {
            // Nothing listens on a fresh free port, so the connection fails. The client still
            // returns an Error code and logs an error event that carries both the request and the
            // exception.
            var cancelled = Client(FreeUrl()).Cancel();
            Assert.Equal(FpsResponseCode.Error, cancelled.Code);
            var logEvent = Assert.Single(events, i => i.Level == LogEventLevel.Error && i.Properties.ContainsKey("Request"));
            Assert.NotNull(logEvent.Exception);
        }
    }
}
