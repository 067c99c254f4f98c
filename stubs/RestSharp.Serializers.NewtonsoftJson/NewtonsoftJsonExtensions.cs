// Заменитель пакета RestSharp.Serializers.NewtonsoftJson: реестр отдаёт его только в версии 108,
// которая требует RestSharp 108, а библиотека написана под RestSharp 106.
using Newtonsoft.Json;
using RestSharp.Serialization;

namespace RestSharp.Serializers.NewtonsoftJson
{
    public static class NewtonsoftJsonExtensions
    {
        /// <summary>
        /// Тело запроса и ответ в JSON читаются и пишутся через Newtonsoft.Json
        /// </summary>
        public static IRestClient UseNewtonsoftJson(this IRestClient client)
        {
            return client.UseSerializer(() => new JsonNetSerializer());
        }
    }

    public class JsonNetSerializer : IRestSerializer
    {
        public string[] SupportedContentTypes { get; } = { "application/json", "text/json", "text/x-json", "text/javascript" };
        public DataFormat DataFormat => DataFormat.Json;
        public string ContentType { get; set; } = "application/json";

        /// <summary>
        /// Default Json.NET settings are used here, unlike the package serializer, which applies
        /// its own settings.
        /// </summary>
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj);
        public string Serialize(Parameter parameter) => Serialize(parameter.Value);
        public T Deserialize<T>(IRestResponse response) => JsonConvert.DeserializeObject<T>(response.Content);
    }
}
