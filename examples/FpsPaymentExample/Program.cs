/*
 * Runs one two-item order through the payment client as a console demo and prints each response's
 * codes. The positional arguments are the server URL, API key and user token, and their defaults
 * match the ones the stub server's Main uses.
 */
using FpsRestClients.Models;
using FpsRestClients.Payment;
using Serilog;
using System;
using System.Collections.Generic;

// Пример: заказ из двух позиций, проверка оплаты, отмена и возврат
var settings = new FpsSettings
{
    Server = new Uri(args.Length > 0 ? args[0] : "http://127.0.0.1:5080/"),
    ApiKey = args.Length > 1 ? args[1] : "demo-key",
    UserToken = args.Length > 2 ? args[2] : "demo-token",
    PayLifetimeInSecond = 300,
};
var logger = new LoggerConfiguration().WriteTo.Console().CreateLogger();
var client = new FpsPaymentRestClient(logger, settings);

void Print(string job, FpsResponseBase response, string fields = "") =>
    Console.WriteLine($"{job}: code={response.Code} CodeError={response.CodeError} error={response.Error} {fields}");

// The cost of 250 equals the sum of the items, 2 × 100 + 1 × 50.
var created = client.Create(250m, new List<OrderItem>
{
    new OrderItem { Title = "Кофе", Amount = 2, Price = 100m },
    new OrderItem { Title = "Круассан", Amount = 1, Price = 50m },
});
Print("Create", created, $"qrKey={created.QrKey} sale_token={created.SaleToken}");
var checkedPayment = client.CheckPayment(created.SaleToken);
Print("CheckPayment", checkedPayment, $"status={checkedPayment.Status} result={checkedPayment.Result}");
// Cancel takes no sale token. Against the stub it ends the latest pending operation, so the Return
// that follows finds nothing paid and prints an error code.
Print("Cancel", client.Cancel());
Print("Return", client.Return(created.SaleToken));
