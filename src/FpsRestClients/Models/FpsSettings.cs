/*
 * Settings that FpsPaymentRestClient reads: the base URI, the header credentials, and the pay
 * lifetime in seconds sent on create.
 */
using System;

namespace FpsRestClients.Models
{
    public class FpsSettings
    {
        public Uri Server { get; set; }
        public string ApiKey { get; set; }
        public string UserToken { get; set; }
        public string MachineToken { get; set; }
        public int PayLifetimeInSecond { get; set; }
    }
}
