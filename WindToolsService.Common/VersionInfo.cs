namespace WindToolsService.Common
{
    /// <summary>
    /// Contains information about the running version of the WindTools service
    /// </summary>
    public class VersionInfo
    {
        /// <summary>
        /// Gets or sets the version number string
        /// </summary>
        public string Version { get; set; }

        /// <summary>
        /// Gets or sets a title for the service
        /// Currently unused
        /// </summary>
        public string Title { get; set; }
    }
}
