// Простой заменитель сервера оплаты СБП (FPS), написанный по вызовам FpsPaymentRestClient:
// настоящий сервер здесь недоступен. Операции хранятся в памяти. Ни один запрос не оплачивает
// операцию: это делает только метод Pay, который вызывает тест.
using FpsRestClients.Models;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace FpsServer
{
    public class FpsStubServer : IDisposable
    {
        private enum State { Pending, Paid, Cancelled, Returned }

        private sealed class Operation
        {
            public string SaleToken;
            public decimal Cost;
            public List<OrderItem> Purchases;
            public DateTime Deadline;
            public State State;
            public bool IsPending => State == State.Pending && DateTime.UtcNow < Deadline;
        }

        private sealed class CreateRequest
        {
            [JsonProperty("cost")] public decimal Cost { get; set; }
            [JsonProperty("pay_lifetime")] public int PayLifetime { get; set; }
            [JsonProperty("purchases")] public List<OrderItem> Purchases { get; set; }
        }

        private sealed class ReturnRequest
        {
            [JsonProperty("sale_token")] public string SaleToken { get; set; }
        }

        private readonly HttpListener listener = new HttpListener();
        private readonly List<Operation> operations = new List<Operation>();
        private readonly string url;
        private readonly string apiKey;
        private readonly string userToken;

        public FpsStubServer(string url, string apiKey, string userToken)
        {
            this.url = url;
            this.apiKey = apiKey;
            this.userToken = userToken;
            listener.Prefixes.Add(url);
        }

        public static void Main(string[] args)
        {
            var url = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/";
            using var server = new FpsStubServer(url, args.Length > 1 ? args[1] : "demo-key", args.Length > 2 ? args[2] : "demo-token");
            server.Start();
            Console.WriteLine($"Заменитель сервера FPS слушает {url}");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Start()
        {
            listener.Start();
            Task.Run(Listen);
        }

        /// <summary>
        /// Оплата операции: только для тестов, у заменителя нет запроса, который платит
        /// </summary>
        public bool Pay(string saleToken)
        {
            lock (operations)
            {
                var operation = Find(saleToken);
                if (operation == null || !operation.IsPending)
                    return false;
                operation.State = State.Paid;
                return true;
            }
        }

        public void Dispose() => listener.Close();

        private async Task Listen()
        {
            while (true)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
                {
                    return;
                }
                string body;
                using (var reader = new StreamReader(context.Request.InputStream))
                    body = reader.ReadToEnd();
                FpsResponseBase answer;
                lock (operations)
                    answer = Answer(context.Request, body);
                var bytes = Encoding.UTF8.GetBytes(answer == null ? "" : JsonConvert.SerializeObject(answer));
                context.Response.StatusCode = answer == null ? 404 : 200;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private FpsResponseBase Answer(HttpListenerRequest request, string body)
        {
            if (request.Headers["api-key"] != apiKey)
                return Fail(FpsResponseCodeError.InvalidKey);
            if (request.Headers["user-token"] != userToken)
                return Fail(FpsResponseCodeError.BranchNotFound);
            try
            {
                switch (request.HttpMethod + " " + request.Url.AbsolutePath)
                {
                    case "POST /api/s1/operation/create":
                        return Create(JsonConvert.DeserializeObject<CreateRequest>(body) ?? new CreateRequest());
                    case "GET /operation/result":
                        return Result(request.QueryString["sale_token"]);
                    case "POST /api/s1/operation/cancel":
                        return Cancel();
                    case "POST /api/s1/operation/return":
                        return Return(JsonConvert.DeserializeObject<ReturnRequest>(body)?.SaleToken);
                    default:
                        return null;
                }
            }
            catch (JsonException)
            {
                return Fail(FpsResponseCodeError.InvalidRequestParameters);
            }
        }

        private FpsResponseBase Create(CreateRequest request)
        {
            if (request.Cost <= 0)
                return Fail(FpsResponseCodeError.InvalidRequestParameters);
            var operation = new Operation
            {
                SaleToken = Guid.NewGuid().ToString("N"),
                Cost = request.Cost,
                Purchases = request.Purchases ?? new List<OrderItem>(),
                Deadline = DateTime.UtcNow.AddSeconds(request.PayLifetime),
            };
            operations.Add(operation);
            return new FpsCreateResponse
            {
                Code = FpsResponseCode.Ok,
                SaleToken = operation.SaleToken,
                QrKey = "qr-" + operation.SaleToken,
                DataSocket = new SocketData { SocketServer = url, AccessToken = Guid.NewGuid().ToString("N") },
            };
        }

        private FpsResponseBase Result(string saleToken)
        {
            if (string.IsNullOrEmpty(saleToken))
                return Fail(FpsResponseCodeError.InvalidRequestParameters);
            var operation = Find(saleToken);
            if (operation == null)
                return Fail(FpsResponseCodeError.OperationNotFound);
            var pending = operation.IsPending;
            var paid = operation.State == State.Paid || operation.State == State.Returned;
            return new FpsCheckPaymentResponse
            {
                Code = FpsResponseCode.Ok,
                SaleToken = saleToken,
                Status = (short)(pending ? 0 : 1),
                Result = pending ? (bool?)null : paid,
                DataPay = paid ? new DataPay
                {
                    StartCost = operation.Purchases.Sum(i => i.Amount * i.Price),
                    Cost = operation.Cost,
                    TotalCost = operation.Cost,
                } : null,
            };
        }

        private FpsResponseBase Cancel()
        {
            var operation = operations.LastOrDefault(i => i.IsPending);
            if (operation == null)
                return Fail(FpsResponseCodeError.OperationNotFound);
            operation.State = State.Cancelled;
            return new FpsCancelResponse { Code = FpsResponseCode.Ok };
        }

        private FpsResponseBase Return(string saleToken)
        {
            var operation = Find(saleToken);
            if (operation?.State == State.Returned)
                return Fail(FpsResponseCodeError.OperationInReturnStatus);
            if (operation?.State != State.Paid)
                return Fail(FpsResponseCodeError.OperationNotFound);
            operation.State = State.Returned;
            return new FpsReturnResponse { Code = FpsResponseCode.Ok };
        }

        private Operation Find(string saleToken) => operations.FirstOrDefault(i => i.SaleToken == saleToken);

        private static FpsResponseBase Fail(FpsResponseCodeError codeError)
        {
            return new FpsResponseBase { Code = FpsResponseCode.Error, CodeError = codeError, Error = codeError.ToString() };
        }
    }
}
