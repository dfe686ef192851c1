namespace RenviRio.Parameters
{
    /// <summary>
    /// One member of a byte-array parameter: its byte position and its own description.
    /// </summary>
    public class UserDefinedMemberDescriptor
    {
        public uint ByteIndex { get; set; }
        public ParameterDescriptor Description { get; set; }
    }
}
