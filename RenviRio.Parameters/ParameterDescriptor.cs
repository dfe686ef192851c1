/*
 * Describes one parameter: its identity, display text, value type, limits and, for byte-array
 * types, a member layout, all as protobuf and JSON serializable properties. The ObjectType setter
 * checks each type against ValidateType for the current ParameterType. So ParameterType, and
 * DecimalPlaces for PrimitiveDouble, must be set before ObjectType, or a valid type is refused.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using ProtoBuf;
using System;
using System.Collections.Generic;

namespace RenviRio.Parameters
{
    [ProtoContract]
    public class ParameterDescriptor
    {
        [ProtoMember(1)]
        public ParameterId ParameterId { get; set; }

        [ProtoMember(2)]
        public string Name { get; set; }

        [ProtoMember(3)]
        public string Description { get; set; }

        [ProtoMember(4)]
        public string Units { get; set; }

        [ProtoMember(5)]
        [JsonConverter(typeof(StringEnumConverter))]
        public ParameterType ParameterType { get; set; }

        [ProtoMember(6)]
        public bool ReadOnly { get; set; }

        /// <summary>
        /// Required for PrimitiveDouble, where Parameter.SetObject scales values by ten to this
        /// power; for example, 3 sends 1.5 as 1500.
        /// </summary>
        [ProtoMember(7)]
        public uint? DecimalPlaces { get; set; }

        [ProtoMember(8)]
        public Type ObjectType
        {
            get { return _objectType; }
            set
            {
                if (!ValidateType(value))
                {
                    throw new InvalidOperationException("Cannot use type");
                }
                _objectType = value;
            }
        }

        [ProtoMember(9)]
        public decimal? MinValue { get; set; }

        [ProtoMember(10)]
        public decimal? MaxValue { get; set; }

        [ProtoMember(11)]
        public IList<ParameterEnumerationOption> AllowedValues { get; set; }

        [ProtoMember(12)]
        public UserDefinedParameterDescriptor ByteArrayDescriptor { get; set; }

        [ProtoMember(13)]
        public double? Step { get; set; }

        /// <summary>
        /// Defaults to true when not set.
        /// </summary>
        [ProtoMember(14)]
        public bool IncludeInList { get; set; } = true;

        [ProtoMember(15)]
        public uint? MinLength { get; set; }

        [ProtoMember(16)]
        public uint? MaxLength { get; set; }
        [ProtoMember(17)]
        public string OnLabel { get; set; }
        [ProtoMember(18)]
        public string OffLabel { get; set; }

        private Type _objectType;

        /// <summary>
        /// Example: with PrimitiveDouble, typeof(int) passes only if DecimalPlaces has a value,
        /// while float and double are refused. A ParameterType not listed returns false.
        /// </summary>
        public bool ValidateType(Type type)
        {
            bool result = false;

            switch (ParameterType)
            {
                case ParameterType.Primitive:
                    result = type == typeof(bool) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(ushort) || type == typeof(short)
                        || type == typeof(uint) || type == typeof(int) || type == typeof(ulong) || type == typeof(long) || type == typeof(float)
                        || type == typeof(double);
                    break;
                case ParameterType.PrimitiveDouble:
                    result = (type == typeof(bool) || type == typeof(byte) || type == typeof(sbyte) || type == typeof(ushort) || type == typeof(short)
                        || type == typeof(uint) || type == typeof(int) || type == typeof(ulong) || type == typeof(long)) && DecimalPlaces.HasValue;
                    break;
                case ParameterType.String:
                    result = type == typeof(string);
                    break;
                case ParameterType.UserDefinedByteArray:
                    result = type == typeof(Byte[]);
                    break;
                case ParameterType.ProtoBuf:
                    // Leaves the decision to protobuf-net, which accepts only types it can
                    // serialize.
                    result = Serializer.NonGeneric.CanSerialize(type);
                    break;
            }

            return result;
        }
    }
}
