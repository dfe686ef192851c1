namespace PriraRen.Parser
{
	/// <summary>
	/// The attributes of a legacy configuration's root node.
	/// </summary>
	public class ConfigurationMetaData
	{
		/// <summary>
		/// The configuration id; null when the attribute is absent or not an unsigned number.
		/// </summary>
		public uint? Id { get; set; }

		public string Name { get; set; }

		public string Version { get; set; }
	}
}
