namespace PriraRen.Parser.LiveData
{
	/// <summary>
	/// A parameter shown on a live data page; Name is the optional label and may be null.
	/// </summary>
	public class DataPoint
	{
		public string Name { get; set; }

		public uint Id { get; set; }
	}
}
