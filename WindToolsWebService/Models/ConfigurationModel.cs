/*
 * Plain data carrier for one configuration: its name, image name, software part number and
 * version, plus a message and success flag for reporting the outcome.
 */
using System;

namespace WindToolsWebService.Models
{
    public class ConfigurationModel
    {
        public string ConfigName { get; set; }
        public string ImageName { get; set; }
        public uint SoftwarePartNumber { get; set; }
        public string Version { get; set; }
        public string Message { get; set; }
        public bool Success { get; set; }
    }
}
