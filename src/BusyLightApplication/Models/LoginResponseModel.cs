/*
 * Holds access and refresh token strings and an integer employee id.
 */
namespace BusyLightApplication.Models
{
    public class LoginResponseModel
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
        public int EmployeeId { get; set; }
    }
}
