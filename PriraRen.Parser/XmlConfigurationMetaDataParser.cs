using System.Xml;

namespace PriraRen.Parser
{
	/// <summary>
	/// Reads the id, name and version attributes of the configuration root node.
	/// </summary>
	public class XmlConfigurationMetaDataParser
	{
		private readonly XmlNode _root;

		public XmlConfigurationMetaDataParser(XmlNode root)
		{
			_root = root;
		}

		/// <summary>
		/// Returns null when the root carries no attributes besides namespace declarations. Other
		/// attributes are ignored.
		/// </summary>
		public ConfigurationMetaData ExtractMetaData()
		{
			ConfigurationMetaData metaData = null;

			if (_root.Attributes == null)
				return null;

			foreach (XmlAttribute attr in _root.Attributes)
			{
				if (attr.Name == "xmlns" || attr.Prefix == "xmlns")
					continue;

				if (metaData == null)
					metaData = new ConfigurationMetaData();

				switch (attr.LocalName)
				{
					case "id":
						metaData.Id = uint.TryParse(attr.Value, out var id) ? id : (uint?)null;
						break;

					case "name":
						metaData.Name = attr.Value;
						break;

					case "version":
						metaData.Version = attr.Value;
						break;
				}
			}

			return metaData;
		}
	}
}
