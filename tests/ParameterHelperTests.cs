/*
 * Checks ParameterHelper's set validation and packing and Parameter.SetObject. It uses descriptors
 * from two helpers: Numeric makes a plain or scaled numeric descriptor, and Record wraps members
 * into a user-defined byte array. The cases cover text that fails to parse, overflows or falls out
 * of range; a value of the wrong CLR type; allowed-value lists; scaled doubles and their rounding
 * when packed; a record that cannot convert and so leaves the parameter untouched; allowed values
 * that survive a protobuf round trip; null comparisons of ParameterId; and the field count of byte
 * arrays.
 */
using System;
using System.Collections.Generic;
using System.IO;
using ProtoBuf;
using RenviRio.Parameters;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The set validation that every parameter write passes before anything is sent.
    /// </summary>
    public class ParameterHelperTests
    {
        /// <summary>
        /// Passing decimals makes the descriptor PrimitiveDouble with that many decimal places;
        /// leaving it null makes it Primitive. A null min or max is stored as null.
        /// </summary>
        private static ParameterDescriptor Numeric(Type type, decimal? min = null, decimal? max = null, uint? decimals = null)
        {
            var descriptor = new ParameterDescriptor
            {
                ParameterType = decimals.HasValue ? ParameterType.PrimitiveDouble : ParameterType.Primitive,
                DecimalPlaces = decimals,
                MinValue = min,
                MaxValue = max
            };
            descriptor.ObjectType = type;
            return descriptor;
        }

        [Theory]
        [InlineData("abc", ParameterResult.ParameterFormatException)]
        [InlineData("70000", ParameterResult.ParameterOverflowException)]
        [InlineData("101", ParameterResult.ParameterSetInvalidValue)]
        [InlineData("100", ParameterResult.Success)]
        public void TextIsParsedAsTheTypeAndRangeChecked(string text, ParameterResult expected)
        {
            // The descriptor is a ushort from 0 to 100. "abc" fails to parse; "70000" is above
            // ushort's 65535 and so overflows; "101" parses but is above the maximum; "100"
            // passes, so the maximum is inclusive.
            Assert.Equal(expected, ParameterHelper.ValidateSetFromString(text, Numeric(typeof(ushort), 0, 100), out _));
        }

        [Fact]
        public void WrongTypeAndDisallowedValuesAreRefused()
        {
            // A boxed int 5 is refused for a ushort descriptor even though the value fits, so the
            // CLR type must match exactly.
            Assert.Equal(ParameterResult.ParameterTypeMismatch, ParameterHelper.ValidateSet(5, Numeric(typeof(ushort))));

            var listed = Numeric(typeof(byte));
            // With a list of allowed values, "2" parses as a byte but is refused because only 0
            // and 1 are listed.
            listed.AllowedValues = new List<ParameterEnumerationOption> { new ParameterEnumerationOption { Name = "Off", Value = 0 }, new ParameterEnumerationOption { Name = "On", Value = 1 } };
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("1", listed, out _));
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("2", listed, out _));
        }

        [Fact]
        public void ScaledDoubleIsValidatedAsDoubleAgainstItsRange()
        {
            // The descriptor is a short with two decimals and a range of -10 to 10. "9.75" is
            // returned as the double 9.75, and "10.5" is out of range. Passing a raw short is a
            // type mismatch, because a scaled descriptor takes a double.
            var scaled = Numeric(typeof(short), -10, 10, 2);
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("9.75", scaled, out var value));
            Assert.Equal(9.75, value);
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("10.5", scaled, out _));
            Assert.Equal(ParameterResult.ParameterTypeMismatch, ParameterHelper.ValidateSet((short)5, scaled));
        }

        private static ParameterDescriptor Record(uint bytes, params ParameterDescriptor[] members)
        {
            var descriptor = new ParameterDescriptor { ParameterType = ParameterType.UserDefinedByteArray };
            descriptor.ObjectType = typeof(byte[]);
            descriptor.ByteArrayDescriptor = new UserDefinedParameterDescriptor { NumberOfBytes = bytes, MemberDescriptions = new List<UserDefinedMemberDescriptor>() };
            // Member i is placed at byte i * 4, giving each member a four-byte slot. Record(4, x)
            // with one member therefore fits exactly one int.
            for (uint i = 0; i < members.Length; i++)
            {
                descriptor.ByteArrayDescriptor.MemberDescriptions.Add(new UserDefinedMemberDescriptor { ByteIndex = i * 4, Description = members[i] });
            }
            return descriptor;
        }

        [Fact]
        public void ScaledDoubleIsPackedToTheNearestUnit()
        {
            var scaled = Numeric(typeof(int), -10, 10, 2);
            var parameter = new Parameter { Description = scaled };
            // With two decimals, 0.29 * 100 is 28.999999999999996 in double arithmetic. Packing
            // rounds this to the nearest unit, 29; truncation would give 28. RawBytes holds the
            // little-endian int.
            Assert.Equal(ParameterResult.Success, parameter.SetObject(0.29));
            Assert.Equal(BitConverter.GetBytes(29), parameter.RawBytes);

            // ObjectListToByteArray packs a one-member record with the same rounding, so both
            // paths give the same four bytes.
            Assert.Equal(ParameterResult.Success, ParameterHelper.ObjectListToByteArray(Record(4, scaled).ByteArrayDescriptor, new List<object> { 0.29 }, out var bytes));
            Assert.Equal(BitConverter.GetBytes(29), bytes);
        }

        [Fact]
        public void RecordThatDoesNotConvertLeavesTheParameterAsItWas()
        {
            // A protobuf-typed member inside a user-defined record cannot be converted, so
            // SetObject returns ParameterDescriptionNotSupported.
            var member = new ParameterDescriptor { ParameterType = ParameterType.ProtoBuf };
            member.ObjectType = typeof(ParameterId);
            var parameter = new Parameter { Description = Record(4, member) };
            var updates = 0;
            // The handler counts UpdatedFromApplicationEvent, proving that the failed set raises
            // no update.
            parameter.UpdatedFromApplicationEvent += (sender, e) => updates++;

            Assert.Equal(ParameterResult.ParameterDescriptionNotSupported, parameter.SetObject(new List<object> { new ParameterId() }));
            // After the refusal, RawBytes stays null and no set is pending, so nothing is left to
            // send.
            Assert.Null(parameter.RawBytes);
            Assert.False(parameter.SetValuePending);
            Assert.Equal(0, updates);
        }

        [Fact]
        public void DescriptorWithARecordOfAllowedValuesRoundTripsThroughProtobuf()
        {
            var listed = Numeric(typeof(byte));
            listed.AllowedValues = new List<ParameterEnumerationOption> { new ParameterEnumerationOption { Name = "Off", Value = 0L }, new ParameterEnumerationOption { Name = "On", Value = 1L } };
            var stream = new MemoryStream();
            // The allowed values are given as longs. The list lives on the record's member
            // descriptor, so the round trip must keep nested descriptors.
            Serializer.Serialize(stream, Record(1, listed));
            // The stream is rewound first; otherwise deserialization would start at the end of the
            // written data.
            stream.Position = 0;

            var copy = Serializer.Deserialize<ParameterDescriptor>(stream);

            // The deserialized copy still accepts "1" and refuses "2", so the allowed-value list
            // survived protobuf serialization.
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("1", copy, out _));
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("2", copy, out _));
        }

        [Fact]
        public void ParameterIdComparedWithNull()
        {
            var id = new ParameterId { Id = 100 };
            // Null must be accepted on either side of == and !=, and null compared with null must
            // be true. An operator that read a member of a null operand would throw here.
            Assert.False(id == null);
            Assert.True(null != id);
            Assert.True((ParameterId)null == null);
        }

        [Fact]
        public void UserDefinedByteArrayChecksFieldCountAndEachField()
        {
            var descriptor = new ParameterDescriptor { ParameterType = ParameterType.UserDefinedByteArray };
            descriptor.ObjectType = typeof(byte[]);
            // The record is three bytes: a byte at index 0, limited to 0 through 9, and an
            // unbounded ushort at indexes 1 and 2.
            descriptor.ByteArrayDescriptor = new UserDefinedParameterDescriptor
            {
                NumberOfBytes = 3,
                MemberDescriptions = new List<UserDefinedMemberDescriptor>
                {
                    new UserDefinedMemberDescriptor { ByteIndex = 0, Description = Numeric(typeof(byte), 0, 9) },
                    new UserDefinedMemberDescriptor { ByteIndex = 1, Description = Numeric(typeof(ushort)) }
                }
            };

            // The text is split on commas into one typed value per member, so "3,500" becomes a
            // byte 3 and a ushort 500, returned as a List<object>.
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("3,500", descriptor, out var members));
            Assert.Equal(new List<object> { (byte)3, (ushort)500 }, (List<object>)members);
            // A trailing comma adds an empty third field, which gives three fields against two
            // members.
            Assert.Equal(ParameterResult.ParameterSetIncorrectNumberOfFields, ParameterHelper.ValidateSetFromString("3,500,", descriptor, out _));
            // 12 parses as a byte but breaks the first member's 0 through 9 range.
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("12,500", descriptor, out _));
        }
    }
}
