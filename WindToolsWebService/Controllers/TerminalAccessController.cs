using System.Collections.Generic;
using System.Linq;
using Common.Logging;
using Common.Tools;
using RenviRio.Communication;
using WindToolsWebService.Models;

namespace WindToolsWebService.Controllers
{
    /// <summary>
    /// Gives the address a terminal client such as PuTTY opens to reach a TCP controller's terminal;
    /// the addresses are those of the expected TCP devices.
    /// </summary>
    public class TerminalAccessController : ITerminalAccessController
    {
        private readonly List<TcpDeviceConnectionInfo> _expectedDevices;
        private readonly ILog _logger;

        public TerminalAccessController(List<TcpDeviceConnectionInfo> expectedDevices, ILogProvider logProvider)
        {
            _expectedDevices = expectedDevices;
            _logger = logProvider.GetLogger<TerminalAccessController>();
        }

        /// <summary>
        /// Only a TCP master has a terminal; slaves and other links answer without an address.
        /// </summary>
        public TerminalAccessModel ReleaseTerminal(IDeviceConnection device)
        {
            var expected = device is RenviRio.Communication.Wifi.TcpDeviceConnection tcpDevice && !device.IsSlave
                ? _expectedDevices.FirstOrDefault(x => x.Address == tcpDevice.IpAddress)
                : null;
            if (expected == null)
            {
                return new TerminalAccessModel { Success = false, Message = "Terminal access is only available for expected TCP controllers." };
            }

            _logger.Info($"Terminal access to {expected.Address}:{expected.Port}");
            return new TerminalAccessModel { Success = true, PuttyAddress = $"{expected.Address}:{expected.Port}", Message = "Open the terminal at the given address." };
        }
    }
}
