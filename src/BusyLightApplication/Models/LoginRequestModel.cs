/*
 * Holds username and password strings, a client Guid, and the application name and version.
 */
using System;

namespace BusyLightApplication.Models
{
    public class LoginRequestModel
    {
        public string Username { get; set; }
        public string Password { get; set; }
        public Guid ClientId { get; set; }
        public string Application { get; set; }
        public string Version { get; set; }
    }
}
