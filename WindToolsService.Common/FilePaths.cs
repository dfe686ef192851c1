namespace WindToolsService.Common
{
    using System;

    /// <summary>
    /// Contains paths that the service can access while running
    /// </summary>
    public static class FilePaths
    {
        /// <summary>
        /// The root config file path for the service base on the current OS
        /// </summary>
        public static string CONFIG_FILES_PATH = (
            Environment.OSVersion.Platform == PlatformID.Unix ? "/var/lib/windtools/config-files/" : "./config-files/");

        /// <summary>
        /// The file extension for application config files
        /// </summary>
        public const string CONFIG_FILES_EXTENSION = ".json";

        /// <summary>
        /// The root image file path for the service base on the current OS
        /// </summary>
        public static string CONFIG_IMAGES_PATH = (
            Environment.OSVersion.Platform == PlatformID.Unix ? "/var/lib/windtools/config-images/" : "./config-images/");

        /// <summary>
        /// The file extension for application image files
        /// </summary>
        public const string CONFIG_IMAGES_EXTENSION = ".png";

        /// <summary>
        /// The file path for cumulus configurations 
        /// </summary>
        public const string CUMULUS_FILES_PATH = "cumulus-files";
       
    }
}
