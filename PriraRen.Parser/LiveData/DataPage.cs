using System.Collections.Generic;

namespace PriraRen.Parser.LiveData
{
	/// <summary>
	/// One live data page (grid) and the data points shown on it, in document order.
	/// </summary>
	public class DataPage
	{
		public DataPage()
		{
			Parameters = new List<DataPoint>();
		}

		public string Title { get; set; }

		public IList<DataPoint> Parameters { get; private set; }
	}
}
