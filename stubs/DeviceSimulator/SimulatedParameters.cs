// Stand-in for an embedded controller (none on these machines): the controller's parameter table.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using RenviRio.Parameters;
using RenviRio.Protocol;
using ParameterType = RenviRio.Parameters.ParameterType;

namespace RenviRio.DeviceSimulation
{
    /// <summary>
    /// The parameters one controller knows, with their values as last written. They are taken from the application
    /// configuration: those of the controller's own index when the configuration's DeviceMaps map the controller, every
    /// id once otherwise. Sizes are the configured ones (ParameterHelper.GetEstimateObjectSize); a value starts at zero, or
    /// at the configured bound or first allowed value nearest to it.
    /// </summary>
    internal class SimulatedParameters
    {
        private readonly Dictionary<ushort, Slot> _slots = new Dictionary<ushort, Slot>();

        public SimulatedParameters(ApplicationConfiguration config, uint? controllerIndex)
        {
            IEnumerable<Parameter> parameters = config?.Parameters ?? new List<Parameter>();
            parameters = controllerIndex.HasValue
                ? parameters.Where(p => p.Description.ParameterId.ControllerIndex == controllerIndex.Value)
                : parameters.OrderBy(p => p.Description.ParameterId.ControllerIndex);

            foreach (var parameter in parameters)
            {
                var id = (ushort)parameter.Description.ParameterId.Id;
                if (!_slots.ContainsKey(id))
                {
                    _slots[id] = new Slot { Descriptor = parameter.Description, Value = InitialValue(parameter.Description) };
                }
            }
        }

        public int Count => _slots.Count;

        /// <summary>
        /// The value as last written, or null for an id this controller does not know.
        /// </summary>
        public byte[] Get(ushort id)
        {
            return _slots.TryGetValue(id, out var slot) ? (byte[])slot.Value.Clone() : null;
        }

        /// <summary>
        /// Replaces a value without the checks a set makes; false for an id this controller does not know.
        /// </summary>
        public bool Change(ushort id, byte[] value)
        {
            if (!_slots.TryGetValue(id, out var slot))
            {
                return false;
            }
            slot.Value = (byte[])value.Clone();
            return true;
        }

        /// <summary>
        /// Answers a read (0x1E, N x id u16) with one or more 0x1F payloads: per id <c>id u16 | result | len | value</c>.
        /// </summary>
        public List<byte[]> Read(ArraySegment<byte> request)
        {
            var replies = new List<byte[]>();
            var reply = new MemoryStream();
            for (int i = 0; i + 1 < request.Count; i += 2)
            {
                var id = BitConverter.ToUInt16(request.Array, request.Offset + i);
                var fragment = new MemoryStream();
                fragment.Write(BitConverter.GetBytes(id), 0, 2);
                if (_slots.TryGetValue(id, out var slot))
                {
                    fragment.WriteByte((byte)ParameterResultCode.Okay);
                    fragment.WriteByte((byte)slot.Value.Length);
                    fragment.Write(slot.Value, 0, slot.Value.Length);
                }
                else
                {
                    fragment.WriteByte((byte)ParameterResultCode.InvalidParameter);
                    fragment.WriteByte(0);
                }

                if (reply.Length + fragment.Length > Packet.MaxPayloadLength)
                {
                    replies.Add(reply.ToArray());
                    reply = new MemoryStream();
                }
                fragment.WriteTo(reply);
            }
            replies.Add(reply.ToArray());
            return replies;
        }

        /// <summary>
        /// Applies a set (0x20, entries <c>id u16 | len | data</c>) and returns the 0x21 payload, per entry
        /// <c>id u16 | result</c>. Each value stored is reported through setEvent.
        /// </summary>
        public byte[] Set(ArraySegment<byte> request, Action<string> setEvent)
        {
            var reply = new MemoryStream();
            int i = 0;
            while (i + 3 <= request.Count)
            {
                var id = BitConverter.ToUInt16(request.Array, request.Offset + i);
                int length = request.Array[request.Offset + i + 2];
                if (i + 3 + length > request.Count)
                {
                    break;
                }
                var data = new byte[length];
                Array.Copy(request.Array, request.Offset + i + 3, data, 0, length);
                i += 3 + length;

                var result = Store(id, data);
                reply.Write(BitConverter.GetBytes(id), 0, 2);
                reply.WriteByte((byte)result);
                if (result == ParameterResultCode.Okay)
                {
                    setEvent($"Parameter {id} set to {Format(_slots[id].Descriptor, data)}");
                }
            }
            return reply.ToArray();
        }

        private ParameterResultCode Store(ushort id, byte[] data)
        {
            if (!_slots.TryGetValue(id, out var slot))
            {
                return ParameterResultCode.InvalidParameter;
            }
            var descriptor = slot.Descriptor;
            if (descriptor.ReadOnly)
            {
                return ParameterResultCode.AccessDenied;
            }

            switch (descriptor.ParameterType)
            {
                case ParameterType.Primitive:
                case ParameterType.PrimitiveDouble:
                    if (data.Length != ParameterHelper.GetEstimateObjectSize(descriptor))
                    {
                        return ParameterResultCode.IncorrectFormat;
                    }
                    decimal value;
                    try
                    {
                        value = Convert.ToDecimal(ParameterHelper.ConvertBytesToBasicTypes(descriptor, data), CultureInfo.InvariantCulture);
                    }
                    catch (OverflowException)
                    {
                        return ParameterResultCode.IncorrectFormat;
                    }
                    if ((descriptor.MinValue.HasValue && value < descriptor.MinValue.Value) ||
                        (descriptor.MaxValue.HasValue && value > descriptor.MaxValue.Value))
                    {
                        return ParameterResultCode.OutOfRange;
                    }
                    if (descriptor.ParameterType == ParameterType.Primitive && descriptor.AllowedValues != null && descriptor.AllowedValues.Count > 0 &&
                        !descriptor.AllowedValues.Any(a => Convert.ToString(a.Value, CultureInfo.InvariantCulture) == Convert.ToString(ParameterHelper.ConvertBytesToBasicTypes(descriptor, data), CultureInfo.InvariantCulture)))
                    {
                        return ParameterResultCode.OutOfRange;
                    }
                    break;
                case ParameterType.UserDefinedByteArray:
                    if (data.Length != ParameterHelper.GetEstimateObjectSize(descriptor))
                    {
                        return ParameterResultCode.IncorrectFormat;
                    }
                    break;
            }

            slot.Value = data;
            return ParameterResultCode.Okay;
        }

        private static string Format(ParameterDescriptor descriptor, byte[] data)
        {
            switch (descriptor.ParameterType)
            {
                case ParameterType.Primitive:
                case ParameterType.PrimitiveDouble:
                case ParameterType.String:
                    return Convert.ToString(ParameterHelper.ConvertBytesToBasicTypes(descriptor, data), CultureInfo.InvariantCulture);
                default:
                    return BitConverter.ToString(data);
            }
        }

        private static byte[] InitialValue(ParameterDescriptor descriptor)
        {
            switch (descriptor.ParameterType)
            {
                case ParameterType.Primitive:
                case ParameterType.PrimitiveDouble:
                    decimal value = 0;
                    if (descriptor.MinValue.HasValue && value < descriptor.MinValue.Value)
                    {
                        value = descriptor.MinValue.Value;
                    }
                    if (descriptor.MaxValue.HasValue && value > descriptor.MaxValue.Value)
                    {
                        value = descriptor.MaxValue.Value;
                    }
                    if (descriptor.ParameterType == ParameterType.PrimitiveDouble)
                    {
                        value *= (decimal)Math.Pow(10, descriptor.DecimalPlaces ?? 0);
                    }
                    object typed = Convert.ChangeType(value, descriptor.ObjectType, CultureInfo.InvariantCulture);
                    if (descriptor.ParameterType == ParameterType.Primitive && descriptor.AllowedValues != null && descriptor.AllowedValues.Count > 0 &&
                        !descriptor.AllowedValues.Any(a => Convert.ToString(a.Value, CultureInfo.InvariantCulture) == Convert.ToString(typed, CultureInfo.InvariantCulture)))
                    {
                        typed = Convert.ChangeType(descriptor.AllowedValues[0].Value, descriptor.ObjectType, CultureInfo.InvariantCulture);
                    }
                    return ParameterHelper.ConvertDataObjectToBytes(typed, descriptor);
                case ParameterType.UserDefinedByteArray:
                    return new byte[descriptor.ByteArrayDescriptor?.NumberOfBytes ?? 0];
                default:
                    // Strings and protobuf values start empty (an empty protobuf message is the default object).
                    return new byte[0];
            }
        }

        private class Slot
        {
            public ParameterDescriptor Descriptor;
            public byte[] Value;
        }
    }
}
