using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using Common.Logging;
using RenviRio.Communication;
using Common.Tools;

namespace RenviRio.Communication {
    /// <summary>
    /// This class will abstract the details of a SerialPort and provide access to an object that can be used for a serial port connection, 
    /// thus permitting data transmission and event-driven notifications over a serial port.
    /// </summary>
    public class SerialPortWrapper : ISerialPort {
        private SerialPort _serialPort;
        private ILog _logger;

        /// <summary>
        /// Hard coded Parity setting: Odd
        /// </summary>
        private readonly Parity _parity = Parity.Odd;
        /// <summary>
        /// Hard coded 8 Data Bits
        /// </summary>
        private readonly int _dataBits = 8;
        /// <summary>
        /// Hard coded Stop Bits setting: 2
        /// </summary>
        private readonly StopBits _stopBits = StopBits.Two;

        /// <summary>
        /// This is the write timeout value of 800 milliseconds, so that a blocked write does not hang the
        /// serial port indefinitely.
        /// </summary>
        private readonly int _writeTimeout = 800;

        /// <summary>
        /// Constructor wrapping serial port
        /// </summary>
        public SerialPortWrapper(ILogProvider logProvider) {
            _logger = logProvider.GetLogger<SerialPortWrapper>();
        }

        /// <summary>
        /// This property gets a list of available serial ports by name.
        /// </summary>
        /// <returns>Returns a list of available serial ports on a platform.</returns>
        public List<string> AvailablePorts {
            get { return SerialPort.GetPortNames().ToList(); }
        }

        /// <summary>
        /// Checks the connection status of the serial port. Status can be open or closed.
        /// </summary>
        /// <returns>A boolean value indicating the status of the serial port.</returns>
        public bool IsOpen {
            get {
                try {
                    // These exceptions close the port and report false. A caller checking IsOpen
                    // can therefore close the port as a side effect.
                    return _serialPort != null && _serialPort.IsOpen;
                }
                catch (UnauthorizedAccessException uae) {
                    _logger.Error("Serial Port Unauthorized Access in serial port IsOpen", uae);
                    Close();
                    return false;
                }
                catch (ObjectDisposedException oe) {
                    _logger.Error("Serial Port ObjectDisposedException in serial port IsOpen", oe);
                    Close();
                    return false;
                }
                catch (System.IO.IOException ioe) {
                    Close();
                    _logger.Error("Serial Port IOException din serial port IsOpen", ioe);
                    return false;
                }
            }
        }

        /// <summary>
        /// This function attempts to open the serial port object and passes the text data type for transmit.
        /// </summary>
        /// <param name="portName">Serial port name.</param>
        /// <param name="baudRate">Device is assumed always to have a baud rate of 115200.</param>
        public void OpenPort(string portName, int baudRate = 115200) {
            // A second open while a port object exists is ignored. Close sets _serialPort back to
            // null so a later open can proceed.
            if (_serialPort != null) {
                _logger.Trace("Serial Port Open already in progress");
                return;
            }

            // An unknown port name fails silently, with no log and no exception, and the port
            // stays closed.
            if (AvailablePorts.Contains(portName)) {
                try {
                    // A null check after new can never be true.
                    _serialPort = new SerialPort(portName, baudRate, _parity, _dataBits, _stopBits);
                    if (_serialPort == null) {
                        Close();
                        return;
                    }
                    // The write timeout is set before Open, so it applies from the first write
                    // onward.
                    _serialPort.WriteTimeout = _writeTimeout;
                    _serialPort.Open();
                }
                catch (System.IO.IOException ioe) {
                    Close();
                    _logger.DebugFormat("Serial Port {0} Not Opened: {1}", portName, ioe.Message);
                }
                catch (System.UnauthorizedAccessException uae) {
                    Close();
                    _logger.DebugFormat("Serial Port UnauthorizedAccessException caused port {0} Not Opened: {1}", portName, uae.Message);
                }
                catch (ObjectDisposedException oe) {
                    Close();
                    _logger.DebugFormat("Serial Port ObjectDisposedException caused port {0} Not Opened: {1}", portName, oe.Message);
                }
                catch (Exception gex) {
                    Close();
                    _logger.DebugFormat("Serial Port Exception caused port {0} Not Opened: {1}", portName, gex.Message);
                }
            }
        }

        /// <summary>
        /// This function tries to close an open serial port.
        /// </summary>
        public void Close() {
            try {
                _logger.Trace("Closing Serial Port");
                // Calling Close with no port is harmless, so the many error paths can call it
                // freely.
                if (_serialPort == null) {
                    return;
                }

                _logger.DebugFormat("Serial Port {0} Closed", _serialPort.PortName);
                _serialPort.Close();
                // _serialPort is cleared only when Close succeeds. If Close throws, the old object
                // stays and later opens are ignored.
                _serialPort = null;
                _logger.Trace("Serial Port Closed");
            }
            catch (UnauthorizedAccessException uae) {
                _logger.DebugFormat("Serial Port attemped to Close with exception: {0}", uae.Message);
            }
            catch (ObjectDisposedException ode) {
                _logger.DebugFormat("Serial Port ObjectDisposedException during attempt to Close with exception: {0}", ode.Message);
            }
            catch (System.IO.IOException ioe) {
                _logger.DebugFormat("Serial Port IOException during attempts to get BytesToRead with exception: {0}", ioe.Message);
            }
        }

        /// <summary>
        /// This property returns the number of bytes to read.
        /// </summary>
        public int BytesToRead {
            get {
                try {
                    // The call goes through IsOpen, which can itself close the port on error. A
                    // closed port reads as 0 bytes.
                    return IsOpen ? _serialPort.BytesToRead : 0;
                }
                catch (UnauthorizedAccessException uae) {
                    Close();
                    _logger.DebugFormat("Serial Port attemped to get BytesToRead with exception: {0}", uae.Message);
                    return 0;
                }
                catch (ObjectDisposedException ode) {
                    Close();
                    _logger.DebugFormat("Serial Port ObjectDisposedException during attempts to get BytesToRead with exception: {0}", ode.Message);
                    return 0;
                }
                catch (System.IO.IOException ioe) {
                    Close();
                    _logger.DebugFormat("Serial Port IOException during attempts to get BytesToRead with exception: {0}", ioe.Message);
                    return 0;
                }
            }
        }

        /// <summary>
        /// This function checks the connection and attempts to read from the serial port object if the connection is active.
        /// </summary>
        /// <param name="buffer">This buffer is filled by this function.</param>
        /// <param name="size">The size to read from the serial port.</param>
        /// <returns>Number of bytes pulled out from serial port.</returns>
        public int Receive(byte[] buffer, int size) {
            try {
                // With no port open (never opened, or closed after an error) nothing is read.
                return _serialPort?.Read(buffer, 0, size) ?? 0;
            }
            catch (TimeoutException) {
                _logger.Error("Serial Port timed out during read");
                Close();
                return 0;
            }
            catch (UnauthorizedAccessException uae) {
                Close();
                _logger.DebugFormat("Serial Port attemped to Receive bytes with exception: {0}", uae.Message);
                return 0;
            }
            catch (ObjectDisposedException ode) {
                Close();
                _logger.DebugFormat("Serial Port ObjectDisposedException during attempt to Receive bytes with exception: {0}", ode.Message);
                return 0;
            }
            catch (System.IO.IOException ioe) {
                Close();
                _logger.DebugFormat("Serial Port IOException during attempts to Receive bytes with exception: {0}", ioe.Message);
                return 0;
            }
        }

        /// <summary>
        /// This function checks the connection and attempts to write to the serial port object if the connection is active.
        /// </summary>
        /// <param name="buffer">Bytes to write.</param>
        /// <param name="size">Size to write from buffer.</param>
        /// <returns>Returns the number of bytes written to the serial port.</returns>
        public int Send(byte[] buffer, int size) {
            try {
                // Write either sends all size bytes or throws, so size is returned only on
                // success. Every failure closes the port and returns 0, as does a missing port.
                if (_serialPort == null) {
                    return 0;
                }
                _serialPort.Write(buffer, 0, size);
                return size;
            }
            catch (TimeoutException) {
                _logger.DebugFormat("Serial Port timed out during write");
                Close();
                return 0;
            }
            catch (System.IO.IOException ioe) {
                _logger.DebugFormat("Serial Port IO Exception during write: {0}", ioe.Message);
                Close();
                return 0;
            }
            catch (System.UnauthorizedAccessException uae) {
                _logger.DebugFormat("Serial Port Unauthorized Exception during write: {0}", uae.Message);
                Close();
                return 0;
            }
            catch (ObjectDisposedException ode) {
                Close();
                _logger.DebugFormat("Serial Port ObjectDisposedException during write: {0}", ode.Message);
                return 0;
            }
        }

        /// <summary>
        /// This IDisposable implementation will dispose of the SerialPort.
        /// </summary>
        public void Dispose() {
            // Dispose does not set _serialPort to null, so after Dispose the object still counts
            // as "already open" in OpenPort.
            _serialPort?.Dispose();
        }
    }
}
