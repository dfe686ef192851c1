namespace RenviRio.Communication {
    /// <summary>
    /// This class is used to store Serial filter settings parsed from the Command line
    /// </summary>
    public class SerialConnectionFilter {
        /// <summary>
        /// These settings are parsed from the command line.
        /// </summary>
        public bool DisableSerial { get; set; }
        public int MaxDeviceCount { get; set; }

        public override string ToString() {
            // ToString shows both settings for logging.
            return $"Is Serial Disabled: {DisableSerial}  Max Device Count: {MaxDeviceCount}";
        }
    }
}
