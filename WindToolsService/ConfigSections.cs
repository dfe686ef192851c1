using System.Configuration;

namespace WindToolsService
{
    /// <summary>
    /// The two connections of the J1939 publish/subscribe bus: where messages are sent and where they are received.
    /// </summary>
    public class J1939ConnectionStrings : ConfigurationSection
    {
        [ConfigurationProperty("TxConnection", IsRequired = true)]
        public string TxConnection => (string)this["TxConnection"];

        [ConfigurationProperty("SubConnection", IsRequired = true)]
        public string SubConnection => (string)this["SubConnection"];
    }

    /// <summary>
    /// The address the web API listens on.
    /// </summary>
    public class NancyConfigs : ConfigurationSection
    {
        [ConfigurationProperty("Address", IsRequired = true)]
        public string Address => (string)this["Address"];
    }

    /// <summary>
    /// The application configuration loaded at start.
    /// </summary>
    public class AppConfigFactorySelector : ConfigurationSection
    {
        [ConfigurationProperty("ConfigName", IsRequired = true)]
        public string ConfigName => (string)this["ConfigName"];

        [ConfigurationProperty("ConfigVersion", IsRequired = true)]
        public string ConfigVersion => (string)this["ConfigVersion"];
    }
}
