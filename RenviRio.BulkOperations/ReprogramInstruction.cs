namespace RenviRio.BulkOperations
{
    /// <summary>
    /// Reprograms the controller at ControllerIndex with the HEX file FileName from the package.
    /// A leading "p&lt;platform id&gt;" in the name is replaced by the connected controller's
    /// platform id before the file is looked up.
    /// </summary>
    public class ReprogramInstruction : BaseInstruction
    {
        public uint ControllerIndex { get; set; }
        public string FileName { get; set; }
    }
}
