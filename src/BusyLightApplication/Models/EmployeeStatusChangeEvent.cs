/*
 * Pairs an integer employee id with an integer status code.
 */
namespace BusyLightApplication.Models
{
    public class EmployeeStatusChangeEvent
    {
        public int EmployeeId { get; set; }
        public int Status { get; set; }
    }
}
