using ProtoBuf;

namespace RenviRio.Parameters
{
    /// <summary>
    /// A display name paired with the value it stands for in a list of allowed values.
    /// </summary>
    [ProtoContract]
    public class ParameterEnumerationOption
    {
        [ProtoMember(1)]
        public string Name { get; set; }
        public object Value { get; set; }

        /// <summary>
        /// Protobuf carries Value as its text, the form in which allowed values are compared.
        /// </summary>
        [ProtoMember(2)]
        private string ValueText { get { return Value?.ToString(); } set { Value = value; } }
    }
}
