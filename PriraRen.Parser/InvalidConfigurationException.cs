using System;

namespace PriraRen.Parser
{
	/// <summary>
	/// A configuration that cannot be used. Message says what is wrong and is shown to the user;
	/// Source names the class that found it.
	/// </summary>
	public class InvalidConfigurationException : Exception
	{
		public InvalidConfigurationException(string message, string source)
			: base(message)
		{
			Source = source;
		}
	}
}
