/*
 * Fields every FPS reply shares, read from the keys "code", "CodeError" and "error", with
 * Newtonsoft mapping the numbers onto the enums below. FpsPaymentRestClient builds its own Error
 * replies with CodeError None when a call throws.
 */
using Newtonsoft.Json;

namespace FpsRestClients.Models
{
    public class FpsResponseBase
    {
        [JsonProperty("code")] public FpsResponseCode Code { get; set; }
        [JsonProperty("CodeError")] public FpsResponseCodeError CodeError { get; set; }
        [JsonProperty("error")] public string Error { get; set; }
    }

    public enum FpsResponseCode
    {
        Error = 0, 
        Ok = 1
    }

    public enum FpsResponseCodeError
    {
        None = 0,
        OperationNotFound = 101, 
        OperationDeprecated = 102,
        InvalidKey = 401, 
        BranchNotFound = 402,
        InvalidRequestParameters = 403,
        OperationInReturnStatus = 103
    }
}
