/*
 * Calls the FPS payment API over RestSharp to create a payment, cancel, return by sale token and
 * check a payment's status. The constructor sets up one shared RestClient with the settings' base
 * URI, header authentication, a 3-second timeout and throw-on-error. Each method sends through the
 * logging Execute extension and returns the deserialized body. An exception in any method,
 * including a timeout or a parse failure, becomes a reply with Code Error, CodeError None and the
 * exception message, so callers test Code rather than catching.
 */
using FpsRestClients.Extensions;
using FpsRestClients.Models;
using RestSharp;
using RestSharp.Serializers.NewtonsoftJson;
using Serilog;
using System;
using System.Collections.Generic;
using System.Net;

namespace FpsRestClients.Payment
{
    public class FpsPaymentRestClient : IFpsPaymentRestClient
    {
        /// <summary>
        /// Resource paths that RestSharp resolves against Settings.Server, the client's BaseUrl.
        /// </summary>
        private const string PaymentCreatePath = "api/s1/operation/create";
        private const string PaymentCancelPath = "api/s1/operation/cancel";
        private const string PaymentReturnPath = "api/s1/operation/return";
        private const string PaymentCheckStatusPath = "/operation/result";
        /// <summary>
        /// Both are settable; assigning a new RestClient drops the base URL, authenticator, timeout
        /// and throw setting made in the constructor.
        /// </summary>
        public ILogger Logger { get; set; }
        public IRestClient RestClient { get; set; }
        public FpsSettings Settings { get; }

        /// <summary>
        /// settings must be non-null, since Server, ApiKey and UserToken are read here. A later
        /// change to the object's Server does not reach the BaseUrl already set.
        /// </summary>
        public FpsPaymentRestClient(ILogger logger, FpsSettings settings)
        {
            Logger = logger;
            Settings = settings;
            RestClient = new RestClient().UseNewtonsoftJson();
            RestClient.BaseUrl = Settings.Server;
            RestClient.Authenticator = new FpsAuthenticator(Settings.ApiKey, Settings.UserToken);
            // 3 seconds becomes 3000, because RestSharp's Timeout is in milliseconds.
            RestClient.Timeout = (int)TimeSpan.FromSeconds(3).TotalMilliseconds;
            // Ошибки сети, тайм-аут и ошибки разбора ответа бросаются, чтобы методы вернули свой ответ FpsResponseCode.Error
            RestClient.ThrowOnAnyError = true;
            // This is a process-wide ServicePointManager setting, so it also applies to HTTP
            // connections opened later by other code in the process.
            ServicePointManager.UseNagleAlgorithm = false;
        }

        public FpsCreateResponse Create(decimal cost, List<OrderItem> items)
        {
            try
            {
                // Body is {cost, pay_lifetime, purchases}; each OrderItem serializes through its
                // JsonProperty names via the Newtonsoft serializer set up in the constructor.
                var request = new RestRequest
                {
                    Resource = PaymentCreatePath,
                    Method = Method.POST,
                }.AddJsonBody(
                    new
                    {
                        cost = cost,
                        pay_lifetime = Settings.PayLifetimeInSecond,
                        purchases = items
                    }
                );
                return RestClient.Execute<FpsCreateResponse>(request, Logger).Data;
            }
            catch (Exception ex)
            {
                // The extension has already logged this failure with the request and response;
                // this entry records it again with only its message.
                Logger.Error(ex, ex.Message);
                //Если произошел какой то exception, то отправляем уже свой ответ FpsResponseCode.Error
                return new FpsCreateResponse
                {
                    Code = FpsResponseCode.Error,
                    CodeError = FpsResponseCodeError.None,
                    Error = ex.Message,
                };
            }
        }

        public FpsCancelResponse Cancel()
        {
            try
            {
                // Sent with no body or parameters, so the request carries only the headers the
                // authenticator adds.
                var request = new RestRequest
                {
                    Resource = PaymentCancelPath,
                    Method = Method.POST,
                };
                return RestClient.Execute<FpsCancelResponse>(request, Logger).Data;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                //Если произошел какой то exception, то отправляем уже свой ответ FpsResponseCode.Error
                return new FpsCancelResponse
                {
                    Code = FpsResponseCode.Error,
                    CodeError = FpsResponseCodeError.None,
                    Error = ex.Message,
                };
            }
        }

        public FpsReturnResponse Return(string saleToken)
        {
            try
            {
                // Body is {sale_token}, the token taken from a create reply.
                var request = new RestRequest
                {
                    Resource = PaymentReturnPath,
                    Method = Method.POST,
                }.
                AddJsonBody(
                    new
                    {
                        sale_token = saleToken,
                    }
                ) ;
                return RestClient.Execute<FpsReturnResponse>(request, Logger).Data;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                //Если произошел какой то exception, то отправляем уже свой ответ FpsResponseCode.Error
                return new FpsReturnResponse
                {
                    Code = FpsResponseCode.Error,
                    CodeError = FpsResponseCodeError.None,
                    Error = ex.Message,
                };
            }
        }

        public FpsCheckPaymentResponse CheckPayment(string saleToken)
        {
            try
            {
                // sale_token goes in the query string, and the extension logs it under parameters
                // because only body and header parameters are left out.
                var request = new RestRequest
                {
                    Resource = PaymentCheckStatusPath,
                    Method = Method.GET,
                }.AddQueryParameter("sale_token", saleToken);
                return RestClient.Execute<FpsCheckPaymentResponse>(request, Logger).Data;
            }
            catch (Exception ex)
            {
                Logger.Error(ex, ex.Message);
                //Если произошел какой то exception, то отправляем уже свой ответ FpsResponseCode.Error
                return new FpsCheckPaymentResponse
                {
                    Code = FpsResponseCode.Error,
                    CodeError = FpsResponseCodeError.None,
                    Error = ex.Message,
                };
            }
        }
    }
}
