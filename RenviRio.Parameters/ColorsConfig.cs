using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Colours are written as hex strings through HexColorConverter, so 0xFF8800 becomes "ff8800".
    /// A null property means the default colour is used. Newtonsoft.Json writes null itself without
    /// calling the converter.
    /// </summary>
    public class ColorsConfig
    {
        /// <summary>
        /// the main application color, which is set as the main background and for scrolling and progress bars.
        /// </summary>
        [JsonConverter(typeof(HexColorConverter))]
        public uint? Main { get; set; }
        /// <summary>
        ///
        /// Unset items will revert to defaults
        /// </summary>        
        [JsonConverter(typeof(HexColorConverter))]
        public uint? LightAccent { get; set; }
        /// <summary>
        ///  this will be used for dark backgrounds and dark text 
        /// </summary>
        [JsonConverter(typeof(HexColorConverter))]
        public uint? DarkAccent { get; set; }
        /// <summary>
        /// this color controls the nav bar and other things.
        /// </summary>
        [JsonConverter(typeof(HexColorConverter))]
        public uint? NavBar { get; set; }
        /// <summary>
        /// this sets the background of the main tool user interface
        /// </summary>
        [JsonConverter(typeof(HexColorConverter))]
        public uint? Highlight { get; set; }
        /// <summary>
        /// this sets the background of the application selector.
        /// </summary>
        [JsonConverter(typeof(HexColorConverter))]
        public uint? Background { get; set; }
    }
}
