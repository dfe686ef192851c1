using System;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Each nullable flag has three states: true, false, or null to use the application default.
    /// Keep new flags nullable so older files that lack them get the default. The select-all flag
    /// is a plain bool, so a file that omits it reads as false.
    /// </summary>
    public class FeatureConfig
    {
        /// <summary>
        /// enables the full reprogram option
        /// </summary>
        public bool? Reprogramming { get; set; }
        /// <summary>
        /// enables the bulk update option
        /// </summary>
        public bool? BulkUpdate { get; set; }
        /// <summary>
        /// enables the live data read options. If false, LIVE DATA button is hidden.
        /// </summary>
        public bool? LiveData { get; set; }
        /// <summary>
        /// enables the parameter option.
        /// </summary>
        public bool? Parameters { get; set; }
        /// <summary>
        /// enables the update date time option
        /// </summary>
        public bool? DateTime { get; set; }
        /// <summary>
        /// enabled the message area
        /// </summary>
        public bool? Messages { get; set; }
        /// <summary>
        /// enables the file download capability
        /// </summary>
        public bool? Files { get; set; }
        /// <summary>
        /// enables the data log output
        /// </summary>
        public bool? DataLogging { get; set; }
        /// <summary>
        /// enables the event logging option
        /// </summary>
        public bool? EventLogging { get; set; }
        /// <summary>
        /// this hides the TERMINAL ACCESS option
        /// </summary>
        public bool? TerminalAccess { get; set; }
        /// <summary>
        /// This enables the ability to use the Cumulus updater in Cabinet Caddy and allows display of the AUTOMATIC UPDATES button.
        /// </summary>
        public bool? CumulusUpdates { get; set; }
        /// <summary>
        /// If true, all parameters are set to read/get checked when starting (pass false to not select all by default)
        /// </summary>
        public bool OverrideParametersAndLiveDataSelectAllByDefault { get; set; }
    }
}
