namespace PriraRen.Parser
{
	/// <summary>
	/// A parameter whose own definition is inconsistent, for example a minimum length above its
	/// maximum; the message names the parameter and the descriptor's validation result.
	/// </summary>
	public class InvalidParameterDefinitionException : InvalidConfigurationException
	{
		public InvalidParameterDefinitionException(string message, string source, string parameterName, uint parameterId)
			: base($"Invalid definition of parameter {parameterId}/{parameterName}: {message}", source)
		{
		}
	}
}
