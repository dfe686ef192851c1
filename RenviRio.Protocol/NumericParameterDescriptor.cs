using System;
using PriraRen.Parser;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Describes an integer parameter. MinValue and MaxValue are stored as UInt64, so signed bounds
    /// are kept as their two's-complement bit patterns.
    /// </summary>
    public class NumericParameterDescriptor : ControllerParameterDescriptor
    {
        public const String ReverseRangeMessage = "MinValue greater than MaxValue";
        public const String ScaleOutOfRange = "Scale out of range";

        public NumericParameterDescriptor(ParameterType type, UInt32 id, string name, bool signed, int size)
            : base(type, id, name)
        {
            UseUpDownControl = true;
            Signed = signed;

            if ((size != 1) && (size != 2) && (size != 4) && (size != 8))
                throw new ArgumentOutOfRangeException(nameof(size));

            // These setters read Signed, so it must be assigned before they run.
            SetDefaultMaxValue(size);
            SetDefaultMinValue(size);
            Size = size;
        }

        /// <summary>
        /// Sizes and sign follow the numeric type: the NumericParameterType values equal the integer
        /// members of ParameterType, so each group of four runs 1, 2, 4 and 8 bytes, unsigned first.
        /// </summary>
        public NumericParameterDescriptor(NumericParameterType type, UInt32 id, string name)
            : this((ParameterType)type, id, name, type >= NumericParameterType.Int8, 1 << ((int)type % 4))
        {
        }

        /// <summary>
        /// Stores a signed minimum as its two's-complement bit pattern. Narrower signed values widen
        /// to this overload.
        /// </summary>
        public void SetMinValue(Int64 value)
        {
            MinValue = unchecked((UInt64) value);
        }

        public void SetMinValue(UInt64 value)
        {
            MinValue = value;
        }

        /// <summary>
        /// Stores a signed maximum as its two's-complement bit pattern. Narrower signed values widen
        /// to this overload.
        /// </summary>
        public void SetMaxValue(Int64 value)
        {
            MaxValue = unchecked((UInt64) value);
        }

        public void SetMaxValue(UInt64 value)
        {
            MaxValue = value;
        }

        private void SetDefaultMaxValue(int size)
        {
            switch (size)
            {
                case 1:
                    MaxValue = Signed ? (UInt64) SByte.MaxValue : Byte.MaxValue;
                    break;
                case 2:
                    MaxValue = Signed ? (UInt64) Int16.MaxValue : UInt16.MaxValue;
                    break;
                case 4:
                    MaxValue = Signed ? (UInt64) Int32.MaxValue : UInt32.MaxValue;
                    break;
                case 8:
                    MaxValue = Signed ? (UInt64) Int64.MaxValue : UInt64.MaxValue;
                    break;
            }
        }

        private void SetDefaultMinValue(int size)
        {
            switch (size)
            {
                case 1:
                    // SByte.MinValue becomes 0xFFFFFFFFFFFFFF80 through the unchecked cast.
                    MinValue = Signed ? unchecked((UInt64) SByte.MinValue) : 0;
                    break;
                case 2:
                    MinValue = Signed ? unchecked((UInt64) Int16.MinValue) : 0;
                    break;
                case 4:
                    MinValue = Signed ? unchecked((UInt64) Int32.MinValue) : 0;
                    break;
                case 8:
                    MinValue = Signed ? unchecked((UInt64) Int64.MinValue) : 0;
                    break;
            }
        }

        public UInt64 MaxValue { get; set; }
        public UInt64 MinValue { get; set; }
        public Boolean Signed { get; protected set; }
        public Boolean UseUpDownControl { get; set; }

        /// <summary>
        /// Addional scale factor for the numerice control (i.e. If the value should be showns as percent volue)
        /// </summary>
        public virtual int Scale { get; set; }

        /// <summary>
        /// The factor is 10 to the power of Scale. Scale 3 gives 1000. The result overflows an int
        /// from Scale 10 upward.
        /// </summary>
        public int ScaleFactor => (int)Math.Floor(Math.Pow(10, Scale));

        public decimal GetMinValue()
        {
            // A signed minimum is read back from its two's-complement bit pattern.
            return (Signed ? unchecked((Int64) MinValue) : Convert.ToDecimal(MinValue))/ScaleFactor;
        }

        public decimal GetMaxValue()
        {
            return (Signed ? unchecked((Int64) MaxValue) : Convert.ToDecimal(MaxValue))/ScaleFactor;
        }

        public Int32 Size { get; set; }

        #region Overrides of ControllerParameterDescriptor

        public override ControllerParameter CreateStoreInstance()
        {
            return new NumericParameter(this);
        }

        public override string Validate()
        {
            return null;
        }

        protected string Validate(NumericParameter parameter)
        {
            // Compares the scaled value against the scaled bounds, and returns null when the value
            // is in range.
            return (parameter.GetDecimalValue() > GetMaxValue()) ||
                   (parameter.GetDecimalValue() < GetMinValue())
                ? "Out of range"
                : null;
        }

        public override string Validate(ControllerParameter parameter)
        {
            if (parameter is NumericParameter numericParameter)
                return Validate(numericParameter);

            throw new ArgumentException("Cannot process parameter type, only NumericParameter", nameof(parameter));
        }

        #endregion
    }
}
