/*
 * Puts get and set parameter outcomes into one JSON-friendly shape, with enums written as their
 * names; the two Create overloads differ in the operation they stamp and in whether a value is
 * copied.
 */
using RenviRio.Parameters;
using RenviRio.Protocol;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.BulkOperations
{ 
    public class ParameterInstructionResult
    {
        public Parameters.ParameterId ParameterId { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterOperation ParameterOperation { get; set; }

        /// <summary>
        /// Both result codes are nullable, so either one may be absent from a result.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterResultCode? ControllerResult { get; set; }

        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterResult? LocalResult { get; set; }

        public string Value { get; set; }

        /// <summary>
        /// Stamps the operation as Get and turns the value into text with ToString; a null value
        /// leaves Value null instead of throwing.
        /// </summary>
        public static ParameterInstructionResult Create(ParameterAsyncGetResult getResult)
        {
            return new ParameterInstructionResult() {
                ParameterOperation = ParameterOperation.Get,
                ParameterId = getResult.ParameterId,
                ControllerResult = getResult.ControllerResult,
                LocalResult = getResult.LocalResult,
                Value = getResult.Value?.ToString()
            };
        }

        /// <summary>
        /// A set result never carries a value, so Value stays null; only operation, id and codes
        /// are copied.
        /// </summary>
        public static ParameterInstructionResult Create(ParameterAsyncSetResult setResult)
        {
            return new ParameterInstructionResult() {
                ParameterOperation = ParameterOperation.Set,
                ParameterId = setResult.ParameterId,
                ControllerResult = setResult.ControllerResult,
                LocalResult = setResult.LocalResult
            };
        }
    }
}
