namespace PriraRen.Parser
{
	/// <summary>
	/// The object handed to a parser is not a kind of source it reads.
	/// </summary>
	public class InvalidConfigurationSourceException : InvalidConfigurationException
	{
		public InvalidConfigurationSourceException(string expectedSource, string source)
			: base($"Invalid configuration source, expected {expectedSource}", source)
		{
		}
	}
}
