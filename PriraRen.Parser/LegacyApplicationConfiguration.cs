using System.Collections.Generic;
using System.Drawing;
using PriraRen.Parser.LiveData;
using RenviRio.Protocol;

namespace PriraRen.Parser
{
	/// <summary>
	/// Everything a legacy controller tool configuration (.jcf) describes. Lists and the connection
	/// settings start empty rather than null. The features a controller tool always offered start
	/// enabled, the optional ones (diagnostics, multiple configurations) disabled, and a features
	/// section overrides them one by one.
	/// </summary>
	public class LegacyApplicationConfiguration
	{
		public LegacyApplicationConfiguration()
		{
			Parameters = new List<ParameterCategory>();
			DataPages = new List<DataPage>();
			DataLogging = new List<DataLoggingId>();
			ConnectionSettings = new ConnectionSettings();

			EnableReprogramming = true;
			EnableParameters = true;
			EnableDateTime = true;
			EnableLiveData = true;
			EnableMessagesWindow = true;
			EnableFiles = true;
			EnableDataLogging = true;
		}

		/// <summary>
		/// Attributes of the root node; null when the root has none.
		/// </summary>
		public ConfigurationMetaData MetaData { get; set; }

		/// <summary>
		/// Parameter category trees; the parser adds one root category holding the whole section.
		/// </summary>
		public IList<ParameterCategory> Parameters { get; private set; }

		public IList<DataPage> DataPages { get; private set; }

		public List<DataLoggingId> DataLogging { get; set; }

		public Image Logo { get; set; }

		public Color LogoBackColor { get; set; }

		/// <summary>
		/// Path of an icon file on the user's disk.
		/// </summary>
		public string TaskbarIconName { get; set; }

		public Icon TaskbarIcon { get; set; }

		public int CommDeviceID { get; set; }

		public string WindowTitle { get; set; }

		public bool EnableReprogramming { get; set; }

		public bool EnableParameters { get; set; }

		public bool EnableDateTime { get; set; }

		public bool EnableLiveData { get; set; }

		public bool EnableMessagesWindow { get; set; }

		public bool EnableFiles { get; set; }

		public bool EnableDataLogging { get; set; }

		public bool EnableControllerDiagnostics { get; set; }

		public bool EnableMultipleConfigurations { get; set; }

		public ConnectionSettings ConnectionSettings { get; private set; }
	}
}
