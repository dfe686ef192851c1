namespace RenviRio.BulkOperations
{
    /// <summary>
    /// Hands the application configuration file ConfigFilename from the package back to the
    /// caller to import.
    /// </summary>
    public class ConfigFileInstruction : BaseInstruction
    {
        public string ConfigFilename { get; set; }
    }
}
