namespace PriraRen.Parameters
{
	/// <summary>
	/// One allowed value of an enumeration parameter: the name shown for it and the value, typed as
	/// the enumeration's base type (string, bool, or a 64-bit integer for numeric bases).
	/// </summary>
	public class EnumerationParameterOption
	{
		public string Name { get; set; }

		public object Value { get; set; }
	}
}
