/*
 * Turns one or more length-prefixed protobuf data-log streams into either CSV text or a list of
 * typed objects. Each stream is decoded into DataLogEntry records. Within each stream, the first
 * record is backfilled with the parameter set of its richest record and with a date and time
 * worked back from the first record that carries one. The records of all streams are then joined,
 * and each one is rendered with a timestamp: the date and time of the latest record that has both,
 * plus the uptime elapsed since it. A parameter missing from a record repeats its last value,
 * numeric values are divided by a power of ten taken from the parameter descriptors, and errors
 * are OR-ed into the result's error code and per-stream slots.
 */
using RenviRio.Parameters;
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.IO;

namespace RenviRio.Datalogs
{
    /// <summary>
    /// Holds no fields, so all state lives in locals and separate calls never share anything.
    /// </summary>
    public static class DataLogParser
    {
        /// <summary>
        /// Returns CSV text: a header row built from the first record's parameters, then one quoted
        /// row per record.
        /// </summary>
        public static DataLogResult Deserialize(List<Stream> streams, List<ParameterDescriptor> parameterDescriptors)
        {
            // Initilize the Result
            var result = new DataLogResult(streams.Count());

            // Initialize the return value string
            StringBuilder str = new StringBuilder();

            // List of the Un-parsed values
            List<DataLogEntry> dataBuffer = new List<DataLogEntry>();
            // The Column Mapping for Parameters
            var decimalPlacesDict = new Dictionary<uint, uint>();

            dataBuffer = DataBuffer(streams, ref result);
            // InsertHeaderRow indexes dataBuffer[0], so an empty buffer must return before it;
            // ParsedResult is not assigned on this path.
            if (dataBuffer.Count() == 0)
            {
                return result;
            }

            // Besides writing the header, this fills decimalPlacesDict from the first record only;
            // its Add throws if that record lists a paramID twice.
            InsertHeaderRow(parameterDescriptors, ref str, dataBuffer, ref decimalPlacesDict);
            // The header names the first entry's parameters, but later entries and streams may
            // carry others, so the decimal places cover every entry's parameters.
            decimalPlacesDict = GetDecimalPlacesDict(parameterDescriptors, dataBuffer);
            // Runs over the joined streams. After the per-stream pass the first record usually
            // already has a date, making the shift zero; it only reaches into later streams when
            // the first stream had no dated record.
            result.ErrorCode = result.ErrorCode | BackFillDateTime(ref dataBuffer);
            // Rows are appended to the same builder after the header, so row order follows stream
            // order, then record order.
            DataBufferListToString(ref dataBuffer, ref str, decimalPlacesDict);

            result.ParsedResult = str.ToString();

            return result;
        }

        /// <summary>
        /// Same pipeline as Deserialize, but each record becomes a new T filled by reflection, and
        /// no header is built. Properties are matched as GetProperty describes, and a parameter
        /// with no matching property is skipped.
        /// </summary>
        public static DataLogTResult<T> Deserialize<T>(List<Stream> streams, List<ParameterDescriptor> parameterDescriptors) where T : new()
        {
            var t = new List<T>();
            var result = new DataLogResult(streams.Count());
            // List of the Un-parsed values
            var dataBuffer = new List<DataLogEntry>();
            // The Column Mapping for Parameters
            var decimalPlacesDict = new Dictionary<uint, uint>();

            dataBuffer = DataBuffer(streams, ref result);

            // The read errors are copied into the typed result before the empty check, so an empty
            // result still reports which streams failed.
            var finalResult = new DataLogTResult<T>(streams.Count(), result.ErrorCode, result.StreamResults);
            if (dataBuffer.Count() == 0)
            {
                return finalResult;
            }

            decimalPlacesDict = GetDecimalPlacesDict(parameterDescriptors, dataBuffer);
            // Shifts only the first record's date and time, as in Deserialize, and adds any
            // power-cycle flag to the read errors.
            finalResult.ErrorCode = finalResult.ErrorCode | BackFillDateTime(ref dataBuffer);

            t = DataBufferListToObject<T>(ref dataBuffer, decimalPlacesDict);

            finalResult.TResults = t;

            return finalResult;
        }

        /// <summary>
        /// Keys come from the parameters of every entry, each paramID once, so every paramID
        /// looked up later is among them.
        /// </summary>
        private static Dictionary<uint, uint> GetDecimalPlacesDict(List<ParameterDescriptor> parameterDescriptors, List<DataLogEntry> dataBuffer)
        {
            var decimalPlacesDict = new Dictionary<uint, uint>();

            // Flattens the parameters of every record, drops those with no ID, and keeps one per
            // ID, so the Add calls below never meet a duplicate key.
            foreach (var entry in dataBuffer.SelectMany(x => x.parameters).Where(x => x.paramID is not null).GroupBy(x => x.paramID).Select(g => g.First()))
            {
                var found = false;
                // The first descriptor whose ParameterId.Id matches wins; any later descriptor
                // with the same ID is ignored.
                foreach (var parameterDescription in parameterDescriptors)
                {
                    if (entry.paramID is not null && parameterDescription.ParameterId.Id == entry.paramID)
                    {
                        uint decimalPlaces = 0;
                        // Only PrimitiveDouble parameters are scaled. Every other type maps to 0 places,
                        // meaning the raw value is used unchanged.
                        if (parameterDescription.ParameterType == ParameterType.PrimitiveDouble)
                        {
                            decimalPlaces = (uint)parameterDescription.DecimalPlaces;
                        }
                        decimalPlacesDict.Add(entry.paramID.Value, decimalPlaces);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // An ID with no descriptor maps to 0 places, so the indexer lookups in the row
                    // loops find it and its value passes through unscaled.
                    decimalPlacesDict.Add(entry.paramID.Value, 0);
                }
            }
            return decimalPlacesDict;
        }

        /// <summary>
        /// Builds one T per record. A running anchor timestamp, a column map and a store of
        /// last-seen parameter values are carried from record to record, so the order of dataBuffer
        /// matters.
        /// </summary>
        public static List<T> DataBufferListToObject<T>(ref List<DataLogEntry> dataBuffer, Dictionary<uint, uint> decimalPlacesDict) where T : new()
        {
            List<ParameterEntry> backFillParameters = new List<ParameterEntry>();
            int numParameters = 0;
            var columnMap = new List<ParameterMap>();

            uint? millisRunning = 0;
            DateTime dt = new DateTime();

            List<T> result = new List<T>();

            foreach (var entry in dataBuffer)
            {
                // Only a record with both date and time resets the anchor; every other record is
                // timed from the last anchor.
                if (entry.date is not null && entry.time is not null)
                {
                    // Packed date layout: year from bit 9 up, a zero-based month in bits 5 to 8,
                    // and the day in the low 5 bits. A month field of 2 decodes as month 3.
                    int Year = (int)(entry.date >> 9);
                    int Month = (int)(((entry.date >> 5) & 0x0f) + 1);
                    int Day = (int)(entry.date & 0x1f);
                    // The time field is milliseconds since midnight; for example, 45,296,789
                    // splits into 12:34:56.789.
                    TimeSpan ts = TimeSpan.FromMilliseconds(Convert.ToDouble(entry.time));
                    dt = new DateTime(Year, Month, Day, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
                    // Remembers the anchor's uptime, so later records can be placed by their
                    // uptime difference.
                    millisRunning = entry.millisecond_offset;
                }
                

                // Columns are rebuilt only when a record has more parameters than any record
                // before it. They then follow that record's parameter order, and the value store
                // is cleared. Records with the same or fewer parameters keep the current map.
                if (entry.parameters.Count() > numParameters)
                {
                    numParameters = entry.parameters.Count();
                    columnMap = new List<ParameterMap>();
                    backFillParameters = new List<ParameterEntry>();
                    for (int i = 0; i < entry.parameters.Count(); i++)
                    {
                        var newParam = new ParameterMap();
                        newParam.column = i;
                        newParam.paramID = entry.parameters.ElementAt(i).paramID;
                        columnMap.Add(newParam);
                    }
                }

                var t_entry = new T();
                // Milliseconds elapsed since the anchor: an anchor uptime of 10,000 and a record
                // uptime of 12,500 give 2,500.
                uint? diff = entry.millisecond_offset - millisRunning;
                // The anchor is cut to whole seconds before the difference is added. An anchor at
                // 12:34:56.789 and a diff of 2,500 give 12:34:58.500.
                dt = new DateTime(dt.Ticks - (dt.Ticks % TimeSpan.TicksPerSecond), dt.Kind);
                var parsedDate = dt.AddMilliseconds(Convert.ToDouble(diff));

                // DateUTC receives the full timestamp formatted by DateTime.ToString in the
                // current culture; ChangeType then converts that string to the property's type.
                var prop = GetProperty(typeof(T), "DateUTC");
                if (prop != null)
                {
                    prop.SetValue(t_entry, ChangeType(parsedDate.ToString(), prop.PropertyType), null);
                }

                prop = GetProperty(typeof(T), "TimeUTC");
                if (prop != null)
                {
                    prop.SetValue(t_entry, ChangeType(parsedDate.ToString("HH:mm:ss.fff"), prop.PropertyType), null);
                }

                prop = GetProperty(typeof(T), "Uptime");
                if (prop != null)
                {
                    // Uptime receives the raw millisecond_offset of the record.
                    prop.SetValue(t_entry, ChangeType(entry.millisecond_offset, prop.PropertyType), null);
                }

                for (var i = 0; i < columnMap.Count; i++)
                {
                    var new_backfill = false;
                    // A column's value comes first from the current record, matched by ID rather
                    // than by position.
                    var param = entry.parameters.Find(x => x.paramID == columnMap.ElementAt(i).paramID);
                    if (param == null)
                    {
                        // Failing that, the last stored value for the ID is reused.
                        param = backFillParameters.Find(x => x.paramID == columnMap.ElementAt(i).paramID);
                        if (param == null)
                        {
                            // An ID that has never had a value leaves its property at the default
                            // of new T().
                            continue;
                        }
                    }
                    else
                    {
                        // Marks that the record itself carried the value, so the store is updated
                        // with it below.
                        new_backfill = true;
                    }

                    ParameterEntry backFillParam = backFillParameters.Find(x => x.paramID == param.paramID);
                    if (backFillParam == null)
                    {
                        // On the first sighting of an ID its entry becomes the stored value.
                        backFillParameters.Add(param);
                        backFillParam = param;
                    }

                    decimal? outputDecimalData = null;
                    // The ?? chain takes the first non-null numeric field, in the order u32, s32,
                    // u64, s64, float, double, and scales it by the ID's decimal places.
                    // outputValue also sets new_backfill whenever it finds a number.
                    outputDecimalData = outputDecimalData ?? outputValue(param.u32_value == null ? null : (decimal?)param.u32_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.s32_value == null ? null : (decimal?)param.s32_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.u64_value == null ? null : (decimal?)param.u64_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.s64_value == null ? null : (decimal?)param.s64_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.float_value == null ? null : (decimal?)param.float_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.double_value == null ? null : (decimal?)param.double_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    // The property is looked up by the decimal text of the paramID.
                    prop = GetProperty(typeof(T), param.paramID.ToString());
                    if (prop != null)
                    {
                        // A bool value takes priority over a numeric one; string_value is used
                        // only when both are null.
                        if (param.bool_value != null)
                        {
                            prop.SetValue(t_entry, ChangeType(param.bool_value, prop.PropertyType), null);
                        }
                        else if (outputDecimalData != null)
                        {
                            prop.SetValue(t_entry, ChangeType(outputDecimalData, prop.PropertyType), null);
                        }
                        else
                        {
                            prop.SetValue(t_entry, ChangeType(param.string_value, prop.PropertyType), null);
                        }
                        // Remove followed by Add keeps one stored entry per ID, now the latest.
                        // This update happens only when T has a matching property.
                        if (new_backfill)
                        {
                            backFillParameters.Remove(backFillParam);
                            backFillParameters.Add(param);
                        }
                    }
                }
                result.Add(t_entry);
            }

            return result;
        }

        /*
         * This function will deserialize the given stream to the result pointer
         * returns a DataLogError enum 
         * */
        public static DataLogError DeserializeStream(Stream stream, ref List<DataLogEntry> dataBuffer)
        {
            // Records go to a local list first, so a decode failure can still hand everything read
            // so far to FinishDeserialize.
            var dataBufferTemp = new List<DataLogEntry>();
            // Each record is a 2-byte length followed by that many bytes of protobuf-encoded
            // DataLogEntry.
            while (stream.Position < stream.Length)
            {
                var size = new byte[2];
                stream.Read(size, 0, 2);
                // BitConverter reads the length in the machine's byte order.
                var item_size = BitConverter.ToUInt16(size, 0);
                var entry = new byte[item_size];
                stream.Read(entry, 0, item_size);
                using MemoryStream ms = new MemoryStream(entry);
                var decoded_entry = new DataLogEntry();
                try
                {
                    decoded_entry = Serializer.Deserialize<DataLogEntry>(ms);
                    dataBufferTemp.Add(decoded_entry);
                }
                catch (Exception e) when (e is OverflowException || e is ProtoException || e is EndOfStreamException)
                {
                    if (dataBufferTemp.Count() > 0)
                    {
                        // Records decoded before the bad one are still backfilled and kept, but
                        // any error that FinishDeserialize returns is discarded in favour of
                        // CorruptData.
                        FinishDeserialize(ref dataBuffer, ref dataBufferTemp);
                    }

                    return DataLogError.CorruptData;
                }
            }
            return FinishDeserialize(ref dataBuffer, ref dataBufferTemp);
        }

        /// <summary>
        /// Backfills one stream's records in place and then appends them to the shared buffer.
        /// </summary>
        private static DataLogError FinishDeserialize(ref List<DataLogEntry> dataBuffer, ref List<DataLogEntry> dataBufferTemp)
        {
            // Attempt to backfill the previous parameters and previous Date and Time
            var returnValue = DataLogError.None;
            returnValue = BackFillPreviousParameters(ref dataBufferTemp);
            if (returnValue != DataLogError.None)
            {
                // When parameter backfill fails, the stream's records are never added to
                // dataBuffer, so the whole stream is dropped.
                return returnValue;
            }
            returnValue = BackFillDateTime(ref dataBufferTemp);
            // Records are appended even when the date backfill reports a power cycle; only the
            // error code records it.
            dataBuffer.AddRange(dataBufferTemp);
            return returnValue;
        }

        /// <summary>
        /// Decodes every stream in list order, so slot count in StreamResults matches the stream's
        /// index in streams.
        /// </summary>
        private static List<DataLogEntry> DataBuffer(List<Stream> streams, ref DataLogResult result)
        {
            var dataBuffer = new List<DataLogEntry>();
            var count = 0;
            foreach (var stream in streams)
            {
                // Seek to the beginning of the file
                stream.Position = 0;
                var dataBufferTemp = new List<DataLogEntry>();
                var streamResult = DeserializeStream(stream, ref dataBufferTemp);
                if (streamResult != DataLogError.None)
                {
                    // Errors from all streams are OR-ed together, while StreamResults keeps each
                    // stream's own code; slots of streams without an error are left as the result
                    // set them.
                    result.ErrorCode = result.ErrorCode | streamResult;
                    result.StreamResults[count] = streamResult;
                }
                // Whatever a failing stream managed to append is still included.
                dataBuffer.AddRange(dataBufferTemp);
                count++;
            }
            return dataBuffer;
        }

        /// <summary>
        /// Gives the first record an absolute date and time, derived from the first record that has
        /// either one. The rendering loops need this because they only start an anchor at a record
        /// that has both.
        /// </summary>
        private static DataLogError BackFillDateTime(ref List<DataLogEntry> data)
        {
            var index = 0;
            uint diff;

            if (data.Count == 0)
            {
                return DataLogError.None;
            }

            // Find the first good DateTime
            for (int i = 0; i < data.Count; i++)
            {
                if ((data.ElementAt(i).date is not null || data.ElementAt(i).time is not null))
                {
                    index = i;
                    break;
                }
            }

            // Uptime running backwards means the device restarted between the two records, so no
            // shift can be computed and the first record is left as it was.
            if (data.ElementAt(index).millisecond_offset < data.ElementAt(0).millisecond_offset)
            {
                return DataLogError.BackfillErrorPowerCycle;
            }

            // Example: an anchor at uptime 8,000 with time 3,600,000 and a first record at uptime
            // 5,000 give diff 3,000, so the first record gets time 3,597,000 and the anchor's
            // date.
            diff = data.ElementAt(index).millisecond_offset - data.ElementAt(0).millisecond_offset;
            data.ElementAt(0).time = data.ElementAt(index).time - diff;
            data.ElementAt(0).date = data.ElementAt(index).date;
            // A first entry from before the anchor's midnight falls on an earlier day.
            if (data.ElementAt(index).time < diff && data.ElementAt(index).date is not null)
            {
                var first = new DateTime((int)(data.ElementAt(index).date >> 9), (int)(((data.ElementAt(index).date >> 5) & 0x0f) + 1), (int)(data.ElementAt(index).date & 0x1f)).AddMilliseconds((double)data.ElementAt(index).time - diff);
                data.ElementAt(0).time = (uint)first.TimeOfDay.TotalMilliseconds;
                // Re-encodes the date with the same bit layout that the rendering loops decode.
                data.ElementAt(0).date = (uint)((first.Year << 9) | ((first.Month - 1) << 5) | first.Day);
            }
            return DataLogError.None;
        }

        /// <summary>
        /// Gives the first record the full parameter set of the richest record, so the header built
        /// from dataBuffer[0] names every column.
        /// </summary>
        private static DataLogError BackFillPreviousParameters(ref List<DataLogEntry> data)
        {
            //find the entry with the most parameters
            var index = 0;
            var numParameters = 0;
            // The comparison is strict, so among records tied for the most parameters, the
            // earliest one is chosen.
            for (int i = 0; i < data.Count; i++)
            {
                if (data.ElementAt(i).parameters.Count() > numParameters)
                {
                    numParameters = data.ElementAt(i).parameters.Count();
                    index = i;
                }
            }

            // When the first record is already the richest, or the list is empty, nothing needs
            // filling.
            if (index == 0)
            {
                return DataLogError.None;
            }

            if (data.ElementAt(index).millisecond_offset < data.ElementAt(0).millisecond_offset)
            {
                return DataLogError.BackfillErrorPowerCycle;
            }


            // A fresh list, so the richest record's own parameter list is not modified; the entry
            // objects themselves are shared.
            var parameterList = new List<ParameterEntry>();
            foreach (var entry in data.ElementAt(index).parameters)
            {
                parameterList.Add(entry);
            }

            // The first record's own values replace those at matching positions. For example, a
            // first record [B] and a richest record [A,B,C] give [A,B,C], with B taken from the
            // first record.
            foreach (var parameter in data.ElementAt(0).parameters)
            {
                var i = data.ElementAt(index).parameters.FindIndex(x => x.paramID == parameter.paramID);
                if (i >= 0 && i < parameterList.Count)
                {
                    parameterList[i] = parameter;
                }
                else
                {
                    // If the first record has an ID that the richest record lacks, an error is
                    // returned and the first record is left unchanged.
                    return DataLogError.BackfillErrorParameterIDNotFound;
                }
            }
            // The list is assigned only after every ID has matched.
            data[0].parameters = parameterList;

            return DataLogError.None;
        }

     
        /// <summary>
        /// Writes one CSV line per record, using the same anchor, column-map and value-store rules
        /// as DataBufferListToObject. Every field is quoted.
        /// </summary>
        public static void DataBufferListToString(ref List<DataLogEntry> dataBuffer, ref StringBuilder text, Dictionary<uint, uint> decimalPlacesDict)
        {
            var columnMap = new List<ParameterMap>();


            uint? millisRunning = 0;
            DateTime dt = new DateTime();
            List<ParameterEntry> backFillParameters = new List<ParameterEntry>();
            int numParameters = 0;

            foreach (var entry in dataBuffer)
            {
                if (entry.date is not null && entry.time is not null)
                {
                    int Year = (int)(entry.date >> 9);
                    int Month = (int)(((entry.date >> 5) & 0x0f) + 1);
                    int Day = (int)(entry.date & 0x1f);
                    TimeSpan ts = TimeSpan.FromMilliseconds(Convert.ToDouble(entry.time));
                    dt = new DateTime(Year, Month, Day, ts.Hours, ts.Minutes, ts.Seconds, ts.Milliseconds);
                    millisRunning = entry.millisecond_offset;
                }

                uint? diff = entry.millisecond_offset - millisRunning;

                dt = new DateTime(dt.Ticks - (dt.Ticks % TimeSpan.TicksPerSecond), dt.Kind);
                var parsedDate = dt.AddMilliseconds(Convert.ToDouble(diff));

                // The three time fields are written before the column map is updated; they do not
                // depend on it.
                text.AppendFormat("\"{0}\",\"{1}\",\"{2}\"", parsedDate.ToString(), parsedDate.ToString("HH:mm:ss.fff"), entry.millisecond_offset);

                if (entry.parameters.Count() > numParameters)
                {
                    numParameters = entry.parameters.Count();
                    columnMap = new List<ParameterMap>();
                    backFillParameters = new List<ParameterEntry>();
                    for (int i = 0; i < entry.parameters.Count(); i++)
                    {
                        var newParam = new ParameterMap();
                        newParam.column = i;
                        newParam.paramID = entry.parameters.ElementAt(i).paramID;
                        columnMap.Add(newParam);
                    }
                }

                for (var i = 0; i < columnMap.Count; i++)
                {
                    var new_backfill = false;
                    var param = entry.parameters.Find(x => x.paramID == columnMap.ElementAt(i).paramID);
                    if (param == null)
                    {
                        param = backFillParameters.Find(x => x.paramID == columnMap.ElementAt(i).paramID);
                        if (param == null)
                        {
                            // A column with no current or earlier value writes no field at all for
                            // this row.
                            continue;
                        }
                    }
                    else
                    {
                        new_backfill = true;
                    }

                    ParameterEntry backFillParam = backFillParameters.Find(x => x.paramID == param.paramID);
                    if (backFillParam == null)
                    {
                        backFillParameters.Add(param);
                        backFillParam = param;
                    }

                    decimal? outputDecimalData = null;
                    outputDecimalData = outputDecimalData ?? outputValue(param.u32_value == null ? null : (decimal?)param.u32_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.s32_value == null ? null : (decimal?)param.s32_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.u64_value == null ? null : (decimal?)param.u64_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.s64_value == null ? null : (decimal?)param.s64_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.float_value == null ? null : (decimal?)param.float_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);
                    outputDecimalData = outputDecimalData ?? outputValue(param.double_value == null ? null : (decimal?)param.double_value, decimalPlacesDict[(uint)param.paramID], ref new_backfill);

                    // Same priority as in the object path: bool first, then the scaled number,
                    // then string_value.
                    if (param.bool_value != null)
                    {
                        text.Append(string.Format(",\"{0}\"", param.bool_value));

                    }
                    else if (outputDecimalData != null)
                    {
                        text.Append(string.Format(",\"{0}\"", outputDecimalData));
                    }
                    else
                    {
                        // string_value is inserted between the quotes exactly as it is.
                        text.Append(",\"" + param.string_value + "\"");
                    }
                    if (new_backfill)
                    {
                        backFillParameters.Remove(backFillParam);
                        // The value store is updated regardless of the output target, unlike the
                        // object path.
                        backFillParameters.Add(param);
                    }
                }

                text.AppendFormat("{0}", Environment.NewLine);
            }
        }

        /// <summary>
        /// Returns null for a null value, so the caller's ?? chain moves on to the next field type.
        /// </summary>
        private static decimal? outputValue(decimal? value, decimal decimalPlaces, ref bool has_value)
        {
            decimal? output = null;
            if (value != null)
            {
                if (decimalPlaces != decimal.Zero)
                {
                    // Divides by ten to the power of decimalPlaces: 12345 with 2 places gives
                    // 123.45.
                    output = value / (decimal)Math.Pow(10, (double)decimalPlaces);
                }
                else
                {
                    output = value;
                }
                // Setting has_value through the ref parameter tells the caller to refresh its
                // stored value.
                has_value = true;
            }
            return output;
        }

        /// <summary>
        /// Writes the header from the first record only. Later records that introduce extra columns
        /// are written with no header name for them.
        /// </summary>
        private static void InsertHeaderRow(List<ParameterDescriptor> parameterDescriptors, ref StringBuilder text, List<DataLogEntry> dataBuffer, ref Dictionary<uint, uint> decimalPlacesDict)
        {
            text.AppendFormat("Date [UTC],Time [UTC],Uptime [ms]");

            foreach (var entry in dataBuffer[0].parameters)
            {
                var found = false;
                foreach (var parameterDescription in parameterDescriptors)
                {
                    if (entry.paramID is not null && parameterDescription.ParameterId.Id == entry.paramID)
                    {
                        text.AppendFormat(",{0}", parameterDescription.Name);
                        var units = parameterDescription.Units;
                        // The units are shown in brackets only when they are not blank.
                        if (!string.IsNullOrWhiteSpace(units))
                        {
                            text.AppendFormat(" [{0}]", units);
                        }
                        uint decimalPlaces = 0;
                        if (parameterDescription.ParameterType == ParameterType.PrimitiveDouble)
                        {
                            decimalPlaces = (uint)parameterDescription.DecimalPlaces;
                        }
                        decimalPlacesDict.Add(entry.paramID.Value, decimalPlaces);
                        found = true;
                        break;
                    }
                }
                if (!found)
                {
                    // A parameter without a descriptor is headed by its raw ID.
                    text.AppendFormat(",{0}", entry.paramID);
                    decimalPlacesDict.Add(entry.paramID.Value, 0);
                }
            }
            text.AppendFormat("{0}", Environment.NewLine);
        }

        /// <summary>
        /// Finds the property for a column. An exact public property name wins; otherwise the first
        /// property whose DataLogAttribute ParamID equals the text is used.
        /// </summary>
        private static PropertyInfo GetProperty(Type type, string attributeName)
        {
            PropertyInfo property = type.GetProperty(attributeName);
            if (property != null)
                return property;
            // Single requires each property marked with the attribute to carry exactly one
            // DataLogAttribute.
            return type.GetProperties()
              .Where(p => p.IsDefined(typeof(DataLogAttribute), false) && (p.GetCustomAttributes(typeof(DataLogAttribute), false).Cast<DataLogAttribute>().Single()).ParamID == attributeName)
              .FirstOrDefault();
        }

        public static object ChangeType(object value, Type type)
        {
            // Convert.ChangeType cannot target Nullable<T>, so a null value stays null and any
            // other value is converted to the underlying type.
            if (type.IsGenericType && type.GetGenericTypeDefinition().Equals(typeof(Nullable<>)))
            {
                if (value == null)
                    return null;
                return Convert.ChangeType(value, Nullable.GetUnderlyingType(type));
            }
            return Convert.ChangeType(value, type);
        }


    }
}
