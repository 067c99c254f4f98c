/*
 * Return reply with only the shared code, error code and error text.
 */
namespace FpsRestClients.Models
{
    public class FpsReturnResponse : FpsResponseBase
    {
    }
}
