namespace PriraRen.Parser
{
	/// <summary>
	/// Connection types the legacy configuration switches on. J1939 is off unless the connections
	/// section enables it.
	/// </summary>
	public class ConnectionSettings
	{
		public bool EnableJ1939 { get; set; }
	}
}
