namespace WindToolsService.Common
{
    using Newtonsoft.Json;
    using Newtonsoft.Json.Converters;

    /// <summary>
    /// Contains information about the loading of an application configuration using the AppConfigFactory
    /// </summary>
    public class AppConfigResult
    {
        /// <summary>
        /// Gets or sets the result code of the config load
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public AppConfigResultCode ResultCode { get; set; }

        /// <summary>
        /// Gets or sets a custom message about the load
        /// </summary>
        public string Message { get; set; }
    }
}
