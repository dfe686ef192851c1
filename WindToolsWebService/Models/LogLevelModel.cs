/*
 * Carries a Serilog log level, read and written in JSON by level name instead of number.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Serilog;
using Serilog.Events;


namespace WindToolsWebService.Models
{
    public class LogLevelModel
    {
        [JsonConverter(typeof(StringEnumConverter))]
        public LogEventLevel LogLevel { get; set; }

    }
}
