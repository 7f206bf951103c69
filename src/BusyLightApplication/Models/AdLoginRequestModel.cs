/*
 * Holds a login request's Oid, client Guid, and application name and version strings.
 */
using System;

namespace BusyLightApplication.Models
{
    public class AdLoginRequestModel
    {
        public string Oid { get; set; }
        public Guid ClientId { get; set; }
        public string Application { get; set; }
        public string Version { get; set; }
    }
}
