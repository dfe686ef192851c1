/*
 * Checks, parses and converts device parameter values against their ParameterDescriptor, and
 * batches parameter reads into size-limited packets. Text input goes through
 * ValidateSetFromString, which parses by ParameterType and ObjectType, splits comma-separated
 * member lists through ValidateMemberString, and ends in ValidateSet for type, allowed-value and
 * range checks. Raw bytes pass through ValidateByteLength, ConvertBytesToBasicTypes and
 * ByteArrayToObjectList. ObjectListToByteArray, CastFromDouble and ConvertDataObjectToBytes take
 * the reverse path from values to bytes. GetEstimateObjectSize supplies the expected byte counts
 * that both the length checks and the read-packet splitting in CreateAndSendReadPacket depend on.
 */
using Newtonsoft.Json;
using ProtoBuf;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using static System.FormattableString;
using Common.Logging;

namespace RenviRio.Parameters
{
    /// <summary>
    /// Post validity check on read and write request
    /// </summary>
    public static class ParameterHelper
    {
        #region Parameter Validation Functions

        /// <summary>
        /// Provides all bounds checking for parameter set
        /// Checks data type and bounds of set values
        /// </summary>
        /// <param name="data">Data object</param>
        /// <param name="description">Description of parameter being set</param>
        /// <returns></returns>
        public static ParameterResult ValidateSet(object data, ParameterDescriptor description)
        {
            // The checks run one after another without returning early, and each later assignment
            // replaces the result.
            ParameterResult result = ParameterResult.Success;

            //Type Mismatch
            if ((description.ParameterType != ParameterType.PrimitiveDouble && (!description.ValidateType(data.GetType()) || data.GetType() != description.ObjectType)) ||
                    (description.ParameterType == ParameterType.PrimitiveDouble && data.GetType() != typeof(double)))
                result = ParameterResult.ParameterTypeMismatch;

            //Check if enum contains a valid value
            if (description.ParameterType == ParameterType.Primitive)
            {
                // Allowed values are compared by their ToString text, so a boxed 3 matches an
                // allowed 3 of any numeric type; when AllowedValues is null, any value passes.
                if (description.AllowedValues != null && !description.AllowedValues.Any(x => x.Value.ToString() == data.ToString()))
                    result = ParameterResult.ParameterSetInvalidValue;
            }


            //Verify incoming data is within min/max
            if (description.MinValue != null && description.MaxValue != null)
            {
                // The range check runs only when both bounds are set, and the bounds are
                // inclusive, so 10 with Min 0 and Max 10 passes. The data is converted to decimal,
                // so it must be convertible to decimal.
                if ((Convert.ToDecimal(data) < description.MinValue) ||
                    (Convert.ToDecimal(data) > description.MaxValue))
                    result = ParameterResult.ParameterSetInvalidValue;
            }

            //If User Defined, check inside bytes
            if (description.ParameterType == ParameterType.UserDefinedByteArray)
            {
                //Generic Contract size (bytes)
                List<UserDefinedMemberDescriptor> descriptions = description.ByteArrayDescriptor.MemberDescriptions;
                // For UserDefinedByteArray the data must be a List<object>, such as the one
                // ValidateMemberString builds, with one entry per member descriptor in the same
                // order; any other type throws on this cast.
                List<object> members = (List<object>)data;
                if (members.Count != descriptions.Count)
                {
                    result = ParameterResult.ParameterSetIncorrectNumberOfFields;
                }
                else
                {
                    //Verify members
                    for (int i = 0; i < members.Count; i++)
                    {
                        // Each member is checked recursively against its own descriptor, and the
                        // loop stops at the first member that does not return Success.
                        result = ValidateSet(members[i], descriptions[i].Description);
                        if (result != ParameterResult.Success)
                            break;
                    }
                }
            }

            return result;

        }

        /// <summary>
        /// Overloaded pre-formatted data validation check
        /// </summary>
        /// <param name="objectString"></param>
        /// <param name="description"></param>
        /// <param name="parameterObject"></param>
        /// <returns></returns>
        public static ParameterResult ValidateSetFromString(string objectString, ParameterDescriptor description, out object parameterObject)
        {
            ParameterResult result = ParameterResult.Success;
            object outputObject = null;

            // Parse failures from Convert surface as FormatException or OverflowException and are
            // mapped to result codes in the catch blocks; for example, "300" for a Byte overflows.
            try
            {
                switch (description.ParameterType)
                {
                    case ParameterType.Primitive:
                        // Parsing follows ObjectType, and Convert.ToBoolean accepts only "true" or
                        // "false" text in any case. An ObjectType not listed here leaves
                        // outputObject null, which skips the ValidateSet step below.
                        if (description.ObjectType == typeof(Boolean))
                        {
                            outputObject = Convert.ToBoolean(objectString);
                        }
                        else if (description.ObjectType == typeof(Byte))
                        {
                            outputObject = Convert.ToByte(objectString);
                        }
                        else if (description.ObjectType == typeof(SByte))
                        {
                            outputObject = Convert.ToSByte(objectString);
                        }
                        else if (description.ObjectType == typeof(UInt16))
                        {
                            outputObject = Convert.ToUInt16(objectString);
                        }
                        else if (description.ObjectType == typeof(Int16))
                        {
                            outputObject = Convert.ToInt16(objectString);
                        }
                        else if (description.ObjectType == typeof(UInt32))
                        {
                            outputObject = Convert.ToUInt32(objectString);
                        }
                        else if (description.ObjectType == typeof(Int32))
                        {
                            outputObject = Convert.ToInt32(objectString);
                        }
                        else if (description.ObjectType == typeof(UInt64))
                        {
                            outputObject = Convert.ToUInt64(objectString);
                        }
                        else if (description.ObjectType == typeof(Int64))
                        {
                            outputObject = Convert.ToInt64(objectString);
                        }
                        else if (description.ObjectType == typeof(Single))
                        {
                            outputObject = Convert.ToSingle(objectString);
                        }
                        else if (description.ObjectType == typeof(Double))
                        {
                            outputObject = Convert.ToDouble(objectString);
                        }
                        break;
                    case ParameterType.PrimitiveDouble:
                        outputObject = Convert.ToDouble(objectString);
                        break;
                    case ParameterType.String:
                        outputObject = objectString;
                        break;
                    case ParameterType.ProtoBuf:
                        // A ProtoBuf parameter cannot be built from text, so it is rejected
                        // without parsing.
                        result = ParameterResult.ParameterSetInvalidValue;
                        break;
                    case ParameterType.UserDefinedByteArray:
                        //value must be split into individual elements
                        List<object> members = new List<object>();
                        // Members are parsed one by one into this list, and ValidateSet then
                        // checks the list again as a whole.
                        result = ValidateMemberString(objectString, description, members);
                        outputObject = members;
                        break;
                }
            }
            catch (FormatException)
            {
                result = ParameterResult.ParameterFormatException;
            }
            catch (OverflowException)
            {
                result = ParameterResult.ParameterOverflowException;
            }
            // Only a successfully parsed, non-null object goes through ValidateSet, so a parse
            // error code is returned as it is.
            if (outputObject != null && result == ParameterResult.Success)
            {
                result = ValidateSet(outputObject, description);
            }

            //Success
            parameterObject = outputObject;
            // The out value is set even on failure, and it may then be null or a partly filled
            // member list.
            return result;
        }


        /// <summary>
        /// Splits comma-separated text into one value per member descriptor, such as "5,1.5,abc"
        /// for three members. Each piece is parsed with ValidateSetFromString, and the parsed
        /// values are appended to results in order.
        /// </summary>
        public static ParameterResult ValidateMemberString(string objectString, ParameterDescriptor description, List<object> results)
        {
            const char SEPERATOR = ',';
            ParameterResult result = ParameterResult.Success;

            // Split keeps empty entries, so "1,,3" gives three pieces with an empty middle one,
            // which then fails to parse as a number. An empty string gives one piece, and a
            // member's text cannot itself contain a comma.
            string[] textMembers = objectString.Split(SEPERATOR);
            List<UserDefinedMemberDescriptor> memberDescriptions = description.ByteArrayDescriptor.MemberDescriptions;

            int count = memberDescriptions.Count;
            if (textMembers.Count() != count)
            {
                result = ParameterResult.ParameterSetIncorrectNumberOfFields;
            }
            else
            {
                object newData = null;
                for (int i = 0; i < count; i++)
                {
                    // The loop stops at the first member that fails, and values already added stay
                    // in results.
                    result = ValidateSetFromString(textMembers[i], memberDescriptions[i].Description, out newData);
                    if (result != ParameterResult.Success)
                        break;
                    else
                        results.Add(newData);
                }
            }
            return result;
        }

        /// <summary>
        /// Check that the data conforms to how the data is defined in the parameter description.
        /// </summary>
        /// <param name="description"></param>
        /// <param name="bytes"></param>
        /// <returns></returns>
        public static ParameterResult ValidateByteLength(ParameterDescriptor description, byte[] bytes)
        {
            ParameterResult result = ParameterResult.Success;
            // Primitive, PrimitiveDouble and UserDefinedByteArray data must have exactly the
            // estimated size, such as 4 bytes for an Int32. String, ProtoBuf and other types are
            // not length-checked and return Success.
            switch (description.ParameterType)
            {
                case ParameterType.Primitive:
                    if (bytes.Length != GetEstimateObjectSize(description))
                        result = ParameterResult.ParameterTypeMismatch;
                    break;
                case ParameterType.PrimitiveDouble:
                    if (bytes.Length != GetEstimateObjectSize(description))
                        result = ParameterResult.ParameterTypeMismatch;
                    break;
                case ParameterType.UserDefinedByteArray:
                    if (bytes.Length != GetEstimateObjectSize(description))
                        result = ParameterResult.ParameterTypeMismatch;
                    break;
            }
            return result;
        }
        #endregion Validation Functions

        #region Device Functions

        /// <summary>
        /// Special function to help system limit requests that are too large for the packet.
        /// Iterates through a list of parameters and sends a packet for a read blocks when it cannot fit all the 
        /// objects into the packet.
        /// </summary>
        /// <param name="device"></param>
        /// <param name="parameters"></param>
        /// <param name="formatter"></param>
        /// <param name="sendLock"></param>
        /// <param name="log"></param>
        public static void CreateAndSendReadPacket(Communication.IDeviceConnection device,List<IParameter> parameters, Protocol.ParameterReadFormatter formatter, object sendLock, ILog log)
        {
          
            // The running size starts at 6 and is reset to that same base for each new packet.
            uint totalSize = 6;

            formatter.Initialize(device.Address);
           
            foreach (IParameter parameter in parameters)
            {
                // Each parameter is budgeted as the 4-byte read overhead plus its estimated size,
                // for example 8 for an Int32 and 259 for a String.
                uint objectSize = PARAMETER_READ_RESPONSE_OVERHEAD + (GetEstimateObjectSize(parameter.Description));

                //Add the amount
                totalSize += objectSize;

                //Write packet on current formatter and send if over the limit.
                if (totalSize > MAX_READ_WRITE_PAYLOAD_SIZE)
                {
                    // When this parameter would push the total over 1700, the packet built so far
                    // is sent without it and a new one is started. For example, six String
                    // parameters total 6 + 6 × 259 = 1560, and a seventh makes 1819, so six are
                    // sent and the seventh opens the next packet.
                    log.Trace("Splitting up read parameter packets, too large to send in one packet, at parameter id " + parameter.Description.ParameterId.Id);
                    formatter.CompletePacket();


                    // Sends happen under sendLock, so code that locks the same object never sends
                    // at the same time.
                    lock (sendLock)
                    {
                        device.Send(formatter.Packet);
                        if (log.IsTraceEnabled) log.TraceFormat("Send Read request device {0}", device.DeviceInformation.SerialNumber);
                    }

                    // The formatter is reused, so it must be re-initialized with the device
                    // address before the next parameter is added.
                    formatter.Initialize(device.Address);

                    // The new packet's total already counts the current parameter, which is added
                    // right after.
                    totalSize = 6 + objectSize;

                }

                try
                {
                    
                    // Only the low 16 bits of the 32-bit id are written to the packet.
                    formatter.Add((ushort)parameter.Description.ParameterId.Id);
                    
                }
                catch (InvalidOperationException ex)
                {
                    // If the formatter rejects the id, the packet state is logged for diagnosis
                    // and the exception is rethrown, so nothing more is sent for this list.
                    log.Error($"Packet failed to add parameter! Parameter Id = {parameter.Description.ParameterId.Id}, Parameter count = {parameters.Count}");
                    log.Info($"Remaining space: {formatter.Packet.RemainingSpace}");
                    log.Info("All Packet Bytes " + String.Join(",", formatter.Packet.GetAllPacketBytes()));
                    log.Info("All Payload Bytes " + String.Join(",", formatter.Packet.GetAllPayloadBytes()));
                    throw ex;
                }
            }

            // The last packet is always completed and sent, even when the parameter list is empty.
            formatter.CompletePacket();

            lock (sendLock)
            {
                device.Send(formatter.Packet);

                if (log.IsTraceEnabled) log.TraceFormat("Send Read request device {0} ", device.DeviceInformation.SerialNumber);
            }

        }
        /// <summary>
        /// Converts a parameter byte array to a corresponding basic type
        /// </summary>
        /// <returns></returns>
        public static object ConvertBytesToBasicTypes(ParameterDescriptor description, byte[] data)
        {

            // For an ObjectType not listed below, a plain new object is returned.
            object objectData = new object();


            if (description.ObjectType == typeof(Boolean))
            {
                // BitConverter reads from index 0 in the machine's byte order. Bytes past the
                // type's width are ignored, and too few bytes throw.
                objectData = BitConverter.ToBoolean(data, 0);
            }
            else if (description.ObjectType == typeof(Byte))
            {
                // Byte and SByte take only the first byte, and the SByte cast reinterprets it, so
                // 0xFF becomes -1.
                objectData = data[0];

            }
            else if (description.ObjectType == typeof(SByte))
            {
                objectData = (SByte)data[0];
            }

            else if (description.ObjectType == typeof(UInt16))
            {

                objectData = BitConverter.ToUInt16(data, 0);
            }
            else if (description.ObjectType == typeof(Int16))
            {

                objectData = BitConverter.ToInt16(data, 0);
            }
            else if (description.ObjectType == typeof(UInt32))
            {

                objectData = BitConverter.ToUInt32(data, 0);
            }
            else if (description.ObjectType == typeof(Int32))
            {

                objectData = BitConverter.ToInt32(data, 0);
            }
            else if (description.ObjectType == typeof(UInt64))
            {

                objectData = BitConverter.ToUInt64(data, 0);
            }
            else if (description.ObjectType == typeof(Int64))
            {

                objectData = BitConverter.ToInt64(data, 0);
            }
            else if (description.ObjectType == typeof(string))
            {
                // Strings are UTF-8 decoded and cut at the first null character, so the bytes of
                // "AB" followed by zeros give "AB".
                string tempString = System.Text.Encoding.UTF8.GetString(data, 0, data.Length);
                int endIndex = tempString.IndexOf('\0');
                if (endIndex > -1)
                    tempString = tempString.Substring(0, endIndex);
                objectData = tempString;
            }

            else if (description.ObjectType == typeof(Single))
            {

                objectData = BitConverter.ToSingle(data, 0);
            }
            else if (description.ObjectType == typeof(Double))
            {

                objectData = BitConverter.ToDouble(data, 0);
            }

            if (description.ParameterType == ParameterType.PrimitiveDouble)
            {
                // For PrimitiveDouble the raw integer is scaled back down, so a raw Int16 of 1234
                // with DecimalPlaces 2 gives 12.34. This reverses the scaling in
                // ObjectListToByteArray.
                objectData = Convert.ToDouble(objectData) / Math.Pow(10d, ((double)description.DecimalPlaces));
            }

            return objectData;
        }
        #endregion

        ////////////////////Begin ByteArray Helpers
        public static ParameterResult ByteArrayToObjectList(byte[] bytes, UserDefinedParameterDescriptor descriptor, out List<object> members)
        {
            // Splits a user-defined byte array into one object per member descriptor, in order.
            // The total length must equal NumberOfBytes, or ParameterTypeMismatch is returned with
            // an empty list.
            ParameterResult result = ParameterResult.Success;
            members = new List<object>();

            if ((uint)bytes.Count()!=descriptor.NumberOfBytes)
                return ParameterResult.ParameterTypeMismatch;

            int memberCount = descriptor.MemberDescriptions.Count;
            //i is the index in the member decription list descriptor
            for (int i = 0; i < memberCount; i++)
            {
                ParameterDescriptor memberDescription = descriptor.MemberDescriptions[i].Description;
                switch (memberDescription.ParameterType)
                {
                    case ParameterType.Primitive:
                    case ParameterType.PrimitiveDouble:
                    case ParameterType.String:

                        uint startIndex = descriptor.MemberDescriptions[i].ByteIndex;
                        // A member spans from its ByteIndex to the next member's ByteIndex, or to
                        // NumberOfBytes for the last member, so ByteIndex values must rise in
                        // order. For example, NumberOfBytes 8 with indexes 0, 2 and 6 gives
                        // segments of 2, 4 and 2 bytes.
                        uint endIndex = ((i < memberCount - 1) ? descriptor.MemberDescriptions[i + 1].ByteIndex : descriptor.NumberOfBytes);
                        uint segmentLength = endIndex - startIndex;

                        byte[] segment = new byte[segmentLength];
                        Array.Copy(bytes, (int)startIndex, segment, 0, (int)segmentLength);
                        object parsedData = ConvertBytesToBasicTypes(descriptor.MemberDescriptions[i].Description, segment);
                        members.Add(parsedData);

                        break;

                    default:
                        // Any other member type stops parsing, and members parsed before it remain
                        // in the list.
                        result = ParameterResult.ParameterDescriptionNotSupported;
                        break;
                }
                if (result != ParameterResult.Success)
                    break;
            }
            return result;
        }

        /// <summary>
        /// Builds the inverse of ByteArrayToObjectList: each member is converted to bytes and
        /// copied into its ByteIndex slot of a zero-filled array of NumberOfBytes bytes.
        /// </summary>
        public static ParameterResult ObjectListToByteArray(UserDefinedParameterDescriptor descriptor, List<object> members, out byte[] bytes)
        {
            ParameterResult result = ParameterResult.Success;
            // The array is allocated before any check, so on failure the caller gets a zeroed or
            // partly filled array.
            bytes = new byte[descriptor.NumberOfBytes];

            int memberCount = descriptor.MemberDescriptions.Count;
            if (members.Count() != memberCount)
                return ParameterResult.ParameterTypeMismatch;

            for (int i = 0; i < memberCount; i++)
            {
                ParameterDescriptor memberDescription = descriptor.MemberDescriptions[i].Description;

                uint startIndex = descriptor.MemberDescriptions[i].ByteIndex;
                uint endIndex = ((i < memberCount - 1) ? descriptor.MemberDescriptions[i + 1].ByteIndex : descriptor.NumberOfBytes);
                uint segmentLength = endIndex - startIndex;

                byte[] segment = null;

                switch (memberDescription.ParameterType)
                {
                    case ParameterType.Primitive:
                        // Primitive members must already be boxed as exactly their ObjectType,
                        // because ConvertDataObjectToBytes unboxes them.
                        segment = ConvertDataObjectToBytes(members[i], memberDescription);
                        break;
                    case ParameterType.String:
                        segment = ConvertDataObjectToBytes(members[i], memberDescription);
                        // The UTF-8 bytes are padded or cut to MaxLength + 1 bytes, and the last
                        // byte is forced to 0. For example, "abc" with MaxLength 10 gives 3 text
                        // bytes and 8 zeros, and only the slot's segment length is copied
                        // afterwards.
                        System.Array.Resize(ref segment, (int)(memberDescription.MaxLength.Value + 1));//make room for while string
                        segment[memberDescription.MaxLength.Value] = 0;//put in null
                        break;
                    case ParameterType.PrimitiveDouble:
                        // The member must be a boxed double, because it is unboxed with a (double)
                        // cast.
                        object membersobject = members[i];
                        // The value is multiplied by 10 to the DecimalPlaces and rounded to the
                        // nearest integer before the cast; for example 0.29 with 2 places becomes
                        // 28.999999999999996 and then 29.
                        double scale = Math.Pow(10d, ((double)memberDescription.DecimalPlaces));
                        double scaledValue = Math.Round(((double)membersobject) * scale);
                        // The rounded value is cast to the member's ObjectType, for example 29.0
                        // to an Int16 of 29, before it is turned into bytes.
                        segment = ConvertDataObjectToBytes(CastFromDouble(scaledValue, memberDescription), memberDescription);
                        break;
                    default:
                        result = ParameterResult.ParameterDescriptionNotSupported;
                        break;
                }
                if (result != ParameterResult.Success)
                    break;
                // Exactly segmentLength bytes are copied, so a segment shorter than its slot
                // throws and a longer one is truncated. For example, an Int32 in a 2-byte slot
                // keeps only its first 2 bytes.
                Array.Copy(segment, 0, bytes, (int)startIndex, (int)segmentLength);
            }
            return result;
        }

        #region Basic Types Helpers

        /// <summary>
        /// Converts double represenation of any valid ParameterType of integer to the specific type.
        /// </summary>
        /// <param name="objectData"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        public static object CastFromDouble(double objectData, ParameterDescriptor description)
        {
            // Boolean, string and any other unlisted ObjectType return a plain new object.
            object newObject = new object();

            // Casts to integer types drop the fraction toward zero, so 28.9 becomes 28; callers
            // that need the nearest value round first, as ObjectListToByteArray does.
            if (description.ObjectType == typeof(Byte))
                newObject = (Byte)objectData;
            else if (description.ObjectType == typeof(SByte))
                newObject = (SByte)objectData;
            else if (description.ObjectType == typeof(UInt16))
                newObject = (UInt16)objectData;
            else if (description.ObjectType == typeof(Int16))
                newObject = (Int16)objectData;
            else if (description.ObjectType == typeof(UInt32))
                newObject = (UInt32)objectData;
            else if (description.ObjectType == typeof(Int32))
                newObject = (Int32)objectData;
            else if (description.ObjectType == typeof(UInt64))
                newObject = (UInt64)objectData;
            else if (description.ObjectType == typeof(Int64))
                newObject = (Int64)objectData;
            else if (description.ObjectType == typeof(Single))
                newObject = (Single)objectData;
            else if (description.ObjectType == typeof(Double))
                newObject = (Double)objectData;

            return newObject;
        }
        /// <summary>
        /// Converts a data object to a byte array
        /// </summary>
        /// <returns></returns>
        public static byte[] ConvertDataObjectToBytes(object objectData, ParameterDescriptor description)
        {
            // Returns null for an ObjectType that is not listed.
            byte[] data = null;

            if (description.ObjectType == typeof(Boolean))
            {
                // Each cast unboxes, so objectData must be boxed as exactly ObjectType; a boxed
                // Int32 for a UInt32 descriptor throws InvalidCastException. BitConverter writes
                // in the machine's byte order and uses one byte for a Boolean.
                data = BitConverter.GetBytes((Boolean)objectData);
            }
            else if (description.ObjectType == typeof(Byte))
            {
                data = new byte[] { (Byte)objectData };
            }
            else if (description.ObjectType == typeof(SByte))
            {
                data = new byte[] { (byte)((SByte)objectData) };
            }

            else if (description.ObjectType == typeof(UInt16))
            {

                data = BitConverter.GetBytes((UInt16)objectData);
            }
            else if (description.ObjectType == typeof(Int16))
            {

                data = BitConverter.GetBytes((Int16)objectData);
            }
            else if (description.ObjectType == typeof(UInt32))
            {

                data = BitConverter.GetBytes((UInt32)objectData);
            }
            else if (description.ObjectType == typeof(Int32))
            {

                data = BitConverter.GetBytes((Int32)objectData);
            }
            else if (description.ObjectType == typeof(UInt64))
            {

                data = BitConverter.GetBytes((UInt64)objectData);
            }
            else if (description.ObjectType == typeof(Int64))
            {

                data = BitConverter.GetBytes((Int64)objectData);
            }
            else if (description.ObjectType == typeof(string))
            {
                // Strings are written as UTF-8 with no terminator, and ObjectListToByteArray adds
                // the padding and the null.
                data = System.Text.Encoding.UTF8.GetBytes((string)objectData);
            }

            else if (description.ObjectType == typeof(Single))
            {

                data = BitConverter.GetBytes((Single)objectData);
            }
            else if (description.ObjectType == typeof(Double))
            {

                data = BitConverter.GetBytes((Double)objectData);
            }

            return data;
        }

        #endregion
        //////////////////////End ByteArray Helpers


        #region Parameter Size Functions

        /// <summary>
        /// Gets the length of the param object in bytes
        /// </summary>
        /// <param name="param"></param>
        /// <returns></returns>
        public static uint GetObjectSize(IParameter param)
        {
            // Uses the actual raw bytes, unlike GetEstimateObjectSize, which works from the
            // descriptor alone.
            return (uint)param.RawBytes.Length;
        }

        /// <summary>
        /// Gets the estimated length of the param object in bytes
        /// </summary>
        /// <param name="description"></param>
        /// <returns></returns>
        public static uint GetEstimateObjectSize(ParameterDescriptor description)
        {
            // Parameter types not handled below leave the size at 0.
            uint size = 0;

            switch (description.ParameterType)
            {
                case ParameterType.Primitive:
                    // Marshal.SizeOf reports 4 for Boolean, its unmanaged size, so the size is
                    // forced to 1 to match the single byte BitConverter uses.
                    size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(description.ObjectType);
                    if (description.ObjectType == typeof(Boolean))
                        size = 1;
                    break;
                case ParameterType.PrimitiveDouble:
                    size = (uint)System.Runtime.InteropServices.Marshal.SizeOf(description.ObjectType);
                    if (description.ObjectType == typeof(Boolean))
                        size = 1;
                    break;
                case ParameterType.String:
                    // String and ProtoBuf sizes are not known from the descriptor, so the 255-byte
                    // maximum is used as an upper estimate.
                    size = MAX_PARAMETER_LENGTH;
                    break;
                case ParameterType.ProtoBuf:
                    size = MAX_PARAMETER_LENGTH;
                    break;
                case ParameterType.UserDefinedByteArray:
                    // A user-defined array uses its declared total length.
                    size = description.ByteArrayDescriptor.NumberOfBytes;
                    break;
            }

            return size;
        }

        /// <summary>
        /// Upper size budget for String and ProtoBuf parameters in GetEstimateObjectSize.
        /// </summary>
        public const uint MAX_PARAMETER_LENGTH = 255;

        /// <summary>
        /// Default read overhead is 4 bytes.  Header: 2bytes Id + 2bytes size
        /// </summary>
        /// 
        public const uint PARAMETER_READ_RESPONSE_OVERHEAD = 4;

        /// <summary>
        /// Write overhead is 3 bytes because the size is not used (There is no option to not have an id in a write)
        /// </summary>
        public const uint PARAMETER_WRITE_REQUEST_OVERHEAD = 3;

        /// <summary>
        /// Per-packet budget that CreateAndSendReadPacket compares its running total against.
        /// </summary>
        public const uint MAX_READ_WRITE_PAYLOAD_SIZE = 1700;

        #endregion Parameter Size
    }
}
