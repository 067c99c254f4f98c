/*
 * Runs a RestSharp call and writes its request and response to a Serilog logger as one entry,
 * whether the call succeeds or throws. Execute keeps either the returned response or one built
 * from the thrown exception. In its finally block it turns both sides into JSON through the two
 * private shapes. ParseContent supplies the response body, and a body over 1000 characters goes to
 * a separate entry.
 */
using Newtonsoft.Json;
using RestSharp;
using Serilog;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace FpsRestClients.Extensions
{
    public static class RestClientExtensions
    {
        /// <summary>
        /// Logged request; Body holds parsed JSON, so it nests in the entry instead of appearing as
        /// an escaped string.
        /// </summary>
        private sealed class JsonRequest
        {
            [JsonProperty("resource")]
            public string Resource { get; set; }
            [JsonProperty("parameters")]
            public Dictionary<string, object> Parameters { get; set; }
            [JsonProperty("body")]
            public object Body { get; set; }
        }

        private sealed class JsonResponse
        {
            [JsonProperty("status_code")]
            public HttpStatusCode? StatusCode { get; set; }
            [JsonProperty("content")]
            public object Content { get; set; }
            [JsonProperty("headers")]
            public Dictionary<string, object> Headers { get; set; }
            [JsonProperty("error_message")]
            public string ErrorMessage { get; set; }
            [JsonProperty("uri")]
            public Uri Uri { get; set; }
        }

        /// <summary>
        /// Выполнение IRestRequest c логированием результатов и приведением к типу IRestResponse<T>
        /// </summary>
        public static IRestResponse<T> Execute<T>(this IRestClient client, IRestRequest request, ILogger logger = null)
        {
            if (client == null)
                throw new ArgumentNullException("client");
            if (request == null)
                throw new ArgumentNullException("request");
            IRestResponse<T> response = null;
            try
            {
                // The assignment keeps the result for the finally block; the logging there does
                // not change what is returned.
                return response = client.Execute<T>(request);
            }
            catch (Exception exception)
            {
                // Gives the finally block an ErrorException so that it logs at Error level; throw
                // then rethrows the original exception to the caller.
                response = new RestResponse<T>
                {
                    ErrorException = exception,
                    ErrorMessage = exception.Message
                };
                throw;
            }
            finally
            {
                // Leaving out header parameters keeps values such as the api-key and user-token
                // headers out of the log. With no body value, "{}" is parsed and an empty object
                // is logged.
                var requestToLog = new JsonRequest
                {
                    Resource = request.Resource,
                    // Параметры запроса, кроме тела и заголовков
                    Parameters = request.Parameters?
                        .Where(i => i.Type != ParameterType.RequestBody && i.Type != ParameterType.HttpHeader)
                        .ToDictionary(
                            parameter => parameter.Name,
                            parameter => parameter.Value
                        ),
                    // Тело запроса
                    Body = JsonConvert.DeserializeObject(request.Body?.Value?.ToString() ?? "{}")
                };
                var responseToLog = new JsonResponse
                {
                    StatusCode = response?.StatusCode,
                    Content = ParseContent(response?.Content),
                    Headers = response?.Headers?.ToDictionary(
                        header => header.Name,
                        header => header.Value),
                    ErrorMessage = response?.ErrorMessage,
                    Uri = response?.ResponseUri
                };
                var method = request.Method.ToString();
                // Only the path of the built URI is logged, without host or query string.
                var path = client.BuildUri(request).AbsolutePath;
                // Checked on the raw string: a 1500-character body moves to its own entry under a
                // new GUID and is replaced here by that GUID and a notice, so the two entries can
                // be matched. A body of exactly 1000 characters stays inline.
                if (response?.Content?.Length > 1000)
                {
                    var guid = Guid.NewGuid();
                    var content = responseToLog.Content;
                    responseToLog.Content = new { guid, notice = "Content ответа перенесен в отдельный лог из-за превышения кол-ва символов (1000)" };
                    logger?.Information("Content {contentId}:{Content}",
                        guid,
                        JsonConvert.SerializeObject(content, Formatting.Indented)); // Полный формат ответа запроса
                }
                var requestFormatted = JsonConvert.SerializeObject(requestToLog, Formatting.Indented); // Полный формат запроса
                var responseFormatted = JsonConvert.SerializeObject(responseToLog, Formatting.Indented); // Полный формат ответа запроса
                var message = "{Method} {Path}\n\n{Request}\n\n{Response}";
                // ErrorException comes from the catch above or from RestSharp itself. A null
                // logger skips both branches, though the JSON is still built.
                if(response?.ErrorException != null)
                {
                    logger?.Error(response.ErrorException, message, method, path, requestFormatted, responseFormatted);
                }
                else 
                {
                    logger?.Information(message, method, path, requestFormatted, responseFormatted);
                }
            }
        }

        /// <summary>
        /// Content ответа в JSON; ответ не в JSON (например, HTML-страница шлюза) логируется как есть
        /// </summary>
        private static object ParseContent(string content)
        {
            try
            {
                // Null content parses "{}" to an empty object. Non-JSON text raises
                // JsonReaderException, a JsonException, so the raw string is returned instead.
                return JsonConvert.DeserializeObject(content ?? "{}");
            }
            catch (JsonException)
            {
                return content;
            }
        }
    }
}
