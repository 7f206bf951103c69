/*
 * Groups string credentials, source, virtual host and exchange topic with an integer port for a
 * RabbitMQ connection.
 */
namespace BusyLightApplication.Models
{
    public class RabbitMQModel
    {
        public string EventUser { get; set; }
        public string EventPassword { get; set; }
        public string EventSource { get; set; }
        public int EventPort { get; set; }
        public string EventVHost { get; set; }
        public string ExchangeTopic { get; set; }
    }
}
