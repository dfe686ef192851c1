namespace PriraRen.Parser
{
	/// <summary>
	/// A node carries an attribute or child that its kind of node does not allow.
	/// </summary>
	public class UnknownAttributeException : InvalidConfigurationException
	{
		public UnknownAttributeException(string nodeName, string attributeName, string source)
			: base($"Unknown attribute {attributeName} in {nodeName} node", source)
		{
		}
	}
}
