using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace WindToolsWebService
{
    /// <summary>
    /// Use CamelCasePropertyNamesContractResolver to serialize all properties positioned in C# as PascalCase in JavaScript as camelCase.
    /// Use Indented formatting so that JSON will be easier to read when debugging.
    /// </summary>
    public class CustomJsonSerializer : JsonSerializer
    {
        /// <summary>
        /// Registered in place of JsonSerializer, so every JSON response uses camelCase names and
        /// indented output.
        /// </summary>
        public CustomJsonSerializer() : base()
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver();
            Formatting = Formatting.Indented;
        }
    }
}
