/*
 * Pairs a string contact id with a boolean DnDStatus flag.
 */
namespace BusyLightApplication.Models
{
    public class EmployeeDndStatus
    {
        public string ContactId { get; set; }
        public bool DnDStatus { get; set; }
    }
}
