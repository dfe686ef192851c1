using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    /// <summary>
    /// One page of the application: where it sits in the folder tree, how it is shown and how its
    /// parameters are fetched. PageType and ParameterGetSetType are written as enum names, so
    /// renaming an enum member breaks existing files.
    /// </summary>
    public class ApplicationParameterConfig
    {
        /// <summary>
        /// 
        /// The parameter set type that determines the user experience.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public PageType PageType { get; set; }
        /// <summary>
        /// 
        /// Parent folder that this specific category goes to. If not specified, then default to the application name.
        ///
        ///If the category does not exist, it will be created as a new folder.
        /// </summary>
        public string ParentCategory { get; set; }
        /// <summary>
        /// child folder that this specific category goes to.
        ///
        /// If not specified, this configuration will be visible on the parent folder.
        ///
        /// If the category does not exist, it will be created under the parent folder.
        /// </summary>
        public string Category { get; set; }
        /// <summary>
        /// Specifies how Configs are retrieved from controller.
        /// </summary>
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterGetSetType ParameterGetSetType { get; set; }
        /// <summary>
        /// The parameters that are associated with this view.
        /// </summary>
        public List<ParameterId> Parameters { get; set; }

    }

}
