/*
 * Request data naming the device whose event logs are wanted and a timestamp kept as text.
 */
using RenviRio.LoggingInterface;

namespace WindToolsWebService.Models
{
    public class GetEventLogsModel
    {
        public DeviceIdentifier DeviceId { get; set; }
        public string TimeStamp { get; set; }
    }
}
