using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.BulkOperations
{
    /// <summary>
    /// Gets or sets one parameter; the controller is the one at ParameterId.ControllerIndex. Value
    /// is the text to set and is unused for a get.
    /// </summary>
    public class ParameterInstruction : BaseInstruction
    {
        public Parameters.ParameterId ParameterId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterOperation ParameterOperation { get; set; }

        public string Value { get; set; }
    }
}
