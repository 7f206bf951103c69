/*
 * Holds the single Id value read from an OAuth response.
 */
namespace BusyLightApplication.Models
{
    public class OAuthResponseModel
    {
        public string Id { get; set; }
    }
}
