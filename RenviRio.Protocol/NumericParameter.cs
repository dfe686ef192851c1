/*
 * Holds an integer controller parameter whose width (1, 2, 4 or 8 bytes) and sign come from a
 * NumericParameterDescriptor. The value is kept in _valueSigned or _value, chosen by Signed, and
 * _bytes keeps the raw form. Update decodes incoming bytes into the value, and SetValue(decimal)
 * scales a number into the value and re-encodes _bytes. Reads and writes take _lock, and
 * ValueUpdated fires with the descriptor id once the lock has been released.
 */
using System;
using System.Linq;
using Common.Tools;

namespace RenviRio.Protocol
{
    public class NumericParameter : ControllerParameter
    {
        /// <summary>
        /// Guards the value fields, _bytes and the scratch buffer across readers and writers.
        /// </summary>
        private readonly object _lock = new object();
        private readonly NumericParameterDescriptor descriptor;
        /// <summary>
        /// Eight bytes, so that an input shorter than Size is zero-filled at the high end. On a
        /// little-endian machine, a single byte 0x05 with Size 4 reads as 5.
        /// </summary>
        private readonly byte[] sized;
        protected byte[] _bytes;
        /// <summary>
        /// Only the field that matches descriptor.Signed is read. The other field keeps whatever it
        /// last held.
        /// </summary>
        protected ulong _value;

        protected Int64 _valueSigned;

        public NumericParameter(ControllerParameterDescriptor descriptor) : base(descriptor)
        {
            if (!(descriptor is NumericParameterDescriptor))
                throw new Exception("Invalid type of descriptor - requires NumericParameterDescriptor instance");
            
            this.descriptor = (NumericParameterDescriptor) descriptor;
            sized = new byte[8];
        }

        public decimal GetDecimalValue()
        {
            lock (_lock)
            {
                // ScaleFactor is 10 to the power Scale. A signed raw value of -250 with Scale 1
                // gives -25.
                var result = descriptor.Signed ? new decimal(_valueSigned) : new decimal(_value);
                if (descriptor.Scale == 0)
                    return result;
                return result / descriptor.ScaleFactor;
            }
        }

        /// <summary>
        /// Shows the scaled value, so Scale 2 and a raw value of 1234 give "12.34". With Scale 0
        /// the text shows the raw value.
        /// </summary>
        public override string GetValueString()
        {
            // ScaleFactor floors 10^Scale, so a negative Scale such as -1 gives 0. The text is
            // then empty.
            var scaleFactor = (decimal)((NumericParameterDescriptor) Descriptor).ScaleFactor;
            if (scaleFactor == decimal.Zero)
                return string.Empty;

            var actualValue = GetDecimalValue();

            return string.Format("{0}", actualValue);
        }

        public override void Update(byte[] bytes)
        {
            if (bytes == null)
                throw new ArgumentNullException(nameof(bytes));
                        
            // The scratch buffer and the stored bytes are shared, so the whole update runs under
            // the lock.
            lock (_lock)
            {
                // Identical bytes return early, so no event fires for a value that has not
                // changed.
                if ((_bytes != null) && (_bytes.SequenceEqual(bytes)))
                    return;

                // The buffer is cleared first so that bytes from an earlier, longer input do not
                // leak into the high bytes. Input past 8 bytes is ignored.
                Array.Clear(sized, 0, sized.Length);
                Array.Copy(bytes, sized, Math.Min(bytes.Length, sized.Length));
                object newValue = null;
                // Size picks the width, and bytes in sized past that width are ignored. With Size
                // 1, the byte 0xFF gives -1 when signed and 255 when unsigned.
                switch (descriptor.Size)
                {
                    case 1:
                        if (descriptor.Signed)
                        {
                            newValue = (SByte) sized[0];
                        }
                        else
                            newValue = sized[0];
                        break;
                    case 2:
                        newValue = descriptor.Signed ? BitConverter.ToInt16(sized, 0) : (object) BitConverter.ToUInt16(sized, 0);
                        break;
                    case 4:
                        newValue = descriptor.Signed ? BitConverter.ToInt32(sized, 0) : (object) BitConverter.ToUInt32(sized, 0);
                        break;
                    case 8:
                        newValue = descriptor.Signed ? BitConverter.ToInt64(sized, 0) : (object) BitConverter.ToUInt64(sized, 0);
                        break;
                    default:
                        // This throws before _bytes or the value fields change, so the stored
                        // state stays as it was.
                        throw new InvalidOperationException("Unknown integer size");
                }

                // A copy is stored, so a caller that refills the same array still counts as a change.
                _bytes = (byte[])bytes.Clone();
                // Every width is widened to 64 bits, so Value always returns a long or a ulong.
                if (descriptor.Signed)
                    _valueSigned = Convert.ToInt64(newValue);
                else
                    _value = Convert.ToUInt64(newValue);
            }

            // Handlers run after the lock is released.
            EventsHelper.Fire(ValueUpdated, this, descriptor.Id);
        }

        public override void SetValue(byte[] bytes)
        {
            // SetPending stays true even when Update returns early for unchanged bytes.
            SetPending = true;
            Update(bytes);
        }

        public void SetValue(decimal newValue)
        {
            lock (_lock)
            {
                var oldValue = _value;
                var oldValueSigned = _valueSigned;
                // The cast truncates: with Scale 1, 12.34 becomes 123.4 and is stored as 123. A
                // decimal out of the range of the target type throws in the cast itself, before
                // the field changes.
                if (descriptor.Signed)
                    _valueSigned = (Int64)(newValue * descriptor.ScaleFactor);
                else
                    _value = (UInt64)(newValue * descriptor.ScaleFactor);
                // This re-encodes _bytes at the descriptor size. Convert throws OverflowException
                // when the value does not fit; the old value is then put back, so it still matches
                // the bytes.
                try
                {
                    // Called to rebuild _bytes at the descriptor width. Its return value is not
                    // needed here.
                    GetSizedValue();
                }
                catch (OverflowException)
                {
                    _value = oldValue;
                    _valueSigned = oldValueSigned;
                    throw;
                }
            }

            SetPending = true;

            EventsHelper.Fire(ValueUpdated, this, descriptor.Id);
        }

        /// <summary>
        /// Runs under the caller's lock. Convert throws OverflowException when the value does not
        /// fit the width, for example 300 with an unsigned Size 1, and _bytes is replaced only
        /// after a conversion succeeds. A Size other than 1, 2, 4 or 8 leaves _bytes unchanged and
        /// returns null.
        /// </summary>
        private object GetSizedValue()
        {
            object newValue = null;


            switch (descriptor.Size)
            {
                case 1:
                    if (descriptor.Signed)
                        newValue = Convert.ToSByte(_valueSigned);
                    else
                        newValue = Convert.ToByte(_value);
                    _bytes = new[] {(Byte) newValue};
                    break;
                case 2:
                    if (descriptor.Signed)
                    {
                        newValue = Convert.ToInt16(_valueSigned);
                        _bytes = BitConverter.GetBytes((Int16) newValue);
                    }
                    else
                    {
                        newValue = Convert.ToUInt16(_value);
                        _bytes = BitConverter.GetBytes((UInt16) newValue);
                    }
                    break;
                case 4:
                    if (descriptor.Signed)
                    {
                        newValue = Convert.ToInt32(_valueSigned);
                        _bytes = BitConverter.GetBytes((Int32) newValue);
                    }
                    else
                    {
                        newValue = Convert.ToUInt32(_value);
                        _bytes = BitConverter.GetBytes((UInt32) newValue);
                    }
                    break;
                case 8:
                    if (descriptor.Signed)
                    {
                        newValue = Convert.ToInt64(_valueSigned);
                        _bytes = BitConverter.GetBytes((Int64) newValue);
                    }
                    else
                    {
                        // _value is already a ulong, so an unsigned 8-byte value needs no range
                        // conversion.
                        newValue = _value;
                        _bytes = BitConverter.GetBytes((UInt64) newValue);
                    }
                    break;
            }

            return newValue;
        }

        #region Overrides of ControllerParameter

        public override byte[] GetBytes()
        {
            lock (_lock)
            {
                // Returns the stored array itself, which is null until the first Update or
                // SetValue.
                return _bytes;
            }
        }

        public override object Value
        {
            get
            {
                lock (_lock)
                {
                    // Boxes whichever field the sign selects.
                    if (descriptor.Signed)
                        return _valueSigned;
                    return _value;
                }
            }
            // The value can only change through Update or the SetValue overloads.
            set { throw new NotSupportedException(); }
        }

        public event EventHandler<UInt32> ValueUpdated;

        public void SetValue(byte[] bytes, bool transmitParameter)
        {
                // Unlike SetValue(byte[]), this sets SetPending to the given flag instead of
                // always true, then decodes the bytes as Update does.
                SetPending = transmitParameter;
                Update(bytes);
        }

        #endregion
    }
}
