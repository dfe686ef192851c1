using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Common.Logging;
using RenviRio.Communication;
using Common.Tools;

namespace RenviRio.Communication {
    /// <summary>
    /// This class can produce a serial port implementation given the request. 
    /// Now this is a factory class being passed to a device references in a Device Service class
    /// </summary>
    public class SerialPortFactory : ISerialPortFactory {
        private ILog _logger;

        /// <summary>
        /// Returns a serial port that the application can use for data and communications.
        /// </summary>
        /// <returns>Serial Port Object</returns>
        public ISerialPort GetSerialPort(ILogProvider logProvider) {
            // The logger is created only in this call. Until then, FilteredSerialPortsList skips
            // logging, which is why its null checks exist.
            _logger = logProvider.GetLogger<SerialPortFactory>();
            return new SerialPortWrapper(logProvider);
        }

        /// <summary>
        /// This gets the available list of serial ports available on this PC based on platform.
        /// </summary>
        public List<string> AvailableSerialPorts {
            get {
                // On Windows the list comes from the WMI query, which drops Bluetooth ports. Other
                // platforms list every port name.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows)) {
                    return FilteredSerialPortsList();
                }

                return SerialPort.GetPortNames().ToList();
            }
        }

        /// <summary>
        /// This function uses the WMI classes to query and filter Serial ports based on name strings "COM" and "BlueTooth"
        /// </summary>
        /// <returns>Only list of Serial COMX ports; Excludes COM ports for BlueTooth devices.</returns>
        private List<string> FilteredSerialPortsList() {
            var portsList = new List<string>();
            try {

                // The query asks WMI for every plug-and-play device. Only entries whose caption
                // names a COM port are kept below.
                var searcher = new ManagementObjectSearcher("root\\CIMV2", "SELECT * FROM Win32_PnPEntity");

                foreach (ManagementObject queryObj in searcher.Get()) {
                    try {
                        object captionObj = queryObj["Caption"];
                        if (captionObj == null) continue;
                        string caption = captionObj.ToString();
                        // The test is case-sensitive, so a caption containing "BlueTooth" would
                        // not be skipped.
                        if (caption.Contains("Bluetooth")) continue;
                        if (caption.Contains("(COM")) {
                            // The regex captures from "(COM" up to the last ")" in the caption.
                            // For example, "USB Serial Port (COM3)" gives "COM3".
                            var rx = new Regex(".*" + Regex.Escape("(") + "(COM.*)" + Regex.Escape(")") + ".*");
                            MatchCollection matches = rx.Matches(caption);
                            if (matches.Count > 0 && matches[0].Groups.Count > 0) {
                                string port = matches[0].Groups[1].Value;
                                portsList.Add(port);
                            }
                        }
                    }
                    catch (System.NullReferenceException nre) {
                        if (_logger != null) {
                            _logger.Trace("serial port null " + nre.Message);
                        }
                    }
                }
            }
            catch (ManagementException mex) {
                // A WMI failure returns whatever ports were collected before the error.
                if (_logger != null) {
                    _logger.Error("serial port ManagementException ", mex);
                }
            }

            return portsList;
        }
    }
}
