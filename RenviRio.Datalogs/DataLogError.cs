/*
 * Flag values reporting datalog failures; Json.NET serializes them as their names rather than as
 * numbers.
 */
using System;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace RenviRio.Datalogs
{
    [Flags]
    [JsonConverter(typeof(StringEnumConverter))]
    public enum DataLogError
    {
        None = 0x0,
        CorruptData = 0x02,
        BackfillErrorPowerCycle = 0x04,
        BackfillErrorParameterIDNotFound = 0x08,
    }
}
