namespace RenviRio.Parameters
{
    /// <summary>
    /// A display name paired with the value it stands for in a list of allowed values.
    /// </summary>
    public class ParameterEnumerationOption
    {
        public string Name { get; set; }
        public object Value { get; set; }
    }
}
