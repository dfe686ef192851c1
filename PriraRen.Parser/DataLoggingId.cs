namespace PriraRen.Parser
{
	/// <summary>
	/// One entry of the dataLogging section: the logging option and the parameter ids that supply
	/// the position and speed, kept as the text of their attributes (null when absent).
	/// </summary>
	public class DataLoggingId
	{
		public string Option { get; set; }

		public string latitudeId { get; set; }

		public string longitudeId { get; set; }

		public string speedOverGroundId { get; set; }
	}
}
