/*
 * Result of loading, validating or writing an application config file: a status code, a message
 * and the file path involved.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.Parameters.ApplicationConfig.AppConfigProvider
{
    public class AppConfigResult
    {
        /// <summary>
        /// StringEnumConverter writes the code's member name to JSON rather than its number, so
        /// renaming a member changes the serialized text.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public AppConfigResultCode ResultCode { get; set; }
        public string Message { get; set; }
        public string FilePath { get; set; }

        public AppConfigResult()
        {
        }
    }
}
