using System;
using System.Collections.Generic;
using RenviRio.Parameters;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The set validation that every parameter write passes before anything is sent.
    /// </summary>
    public class ParameterHelperTests
    {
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
            Assert.Equal(expected, ParameterHelper.ValidateSetFromString(text, Numeric(typeof(ushort), 0, 100), out _));
        }

        [Fact]
        public void WrongTypeAndDisallowedValuesAreRefused()
        {
            Assert.Equal(ParameterResult.ParameterTypeMismatch, ParameterHelper.ValidateSet(5, Numeric(typeof(ushort))));

            var listed = Numeric(typeof(byte));
            listed.AllowedValues = new List<ParameterEnumerationOption> { new ParameterEnumerationOption { Name = "Off", Value = 0 }, new ParameterEnumerationOption { Name = "On", Value = 1 } };
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("1", listed, out _));
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("2", listed, out _));
        }

        [Fact]
        public void ScaledDoubleIsValidatedAsDoubleAgainstItsRange()
        {
            var scaled = Numeric(typeof(short), -10, 10, 2);
            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("9.75", scaled, out var value));
            Assert.Equal(9.75, value);
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("10.5", scaled, out _));
            Assert.Equal(ParameterResult.ParameterTypeMismatch, ParameterHelper.ValidateSet((short)5, scaled));
        }

        [Fact]
        public void UserDefinedByteArrayChecksFieldCountAndEachField()
        {
            var descriptor = new ParameterDescriptor { ParameterType = ParameterType.UserDefinedByteArray };
            descriptor.ObjectType = typeof(byte[]);
            descriptor.ByteArrayDescriptor = new UserDefinedParameterDescriptor
            {
                NumberOfBytes = 3,
                MemberDescriptions = new List<UserDefinedMemberDescriptor>
                {
                    new UserDefinedMemberDescriptor { ByteIndex = 0, Description = Numeric(typeof(byte), 0, 9) },
                    new UserDefinedMemberDescriptor { ByteIndex = 1, Description = Numeric(typeof(ushort)) }
                }
            };

            Assert.Equal(ParameterResult.Success, ParameterHelper.ValidateSetFromString("3,500", descriptor, out var members));
            Assert.Equal(new List<object> { (byte)3, (ushort)500 }, (List<object>)members);
            Assert.Equal(ParameterResult.ParameterSetIncorrectNumberOfFields, ParameterHelper.ValidateSetFromString("3,500,", descriptor, out _));
            Assert.Equal(ParameterResult.ParameterSetInvalidValue, ParameterHelper.ValidateSetFromString("12,500", descriptor, out _));
        }
    }
}
