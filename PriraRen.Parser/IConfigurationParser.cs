namespace PriraRen.Parser
{
	/// <summary>
	/// Reads a legacy controller tool configuration from a source into a LegacyApplicationConfiguration.
	/// </summary>
	public interface IConfigurationParser
	{
		/// <summary>
		/// Parses the source into ParsedConfiguration; returns true on success.
		/// </summary>
		bool Parse(object source);

		/// <summary>
		/// The configuration filled by Parse.
		/// </summary>
		LegacyApplicationConfiguration ParsedConfiguration { get; }
	}
}
