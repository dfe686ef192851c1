/*
 * Holds a boolean parameter value behind a lock and converts it to and from a single byte. Update
 * and SetValue read byte 0, GetBytes writes it back, and the Value setter accepts a bool or any
 * other convertible value.
 */
using System;
using System.Globalization;
using System.Text;

namespace RenviRio.Protocol
{
    public class BooleanParameter : ControllerParameter
    {
        private bool _currentValue = false;
        /// <summary>
        /// Guards _currentValue so that reads and writes of Value from different threads happen one
        /// at a time.
        /// </summary>
        private readonly object _lock = new object();

        public BooleanParameter(BooleanParameterDescriptor descriptor) : base(descriptor) 
        {
            
        }

        public override object Value
        {
            get
            {
                lock (_lock)
                {
                    return _currentValue;
                }
            }

            set
            {
                if (value is bool boolVal)
                {
                    lock (_lock)
                    {
                        _currentValue = boolVal;
                    }
                }
                else if (value is IConvertible convertible)
                {
                    lock (_lock)
                    {
                        _currentValue = convertible.ToBoolean(CultureInfo.InvariantCulture);
                    }

                }
                else
                {
                    throw new ArgumentException("Expected a valid boolean for value");
                }
            }
        }

        public override void Update(byte[] source)
        {
            // Any nonzero first byte gives true, and an empty array throws.
            Value = BitConverter.ToBoolean(source, 0);
        }


        public override byte[] GetBytes()
        {
            return BitConverter.GetBytes((bool)Value);
        }

        public override void SetValue(byte[] bytes)
        {
            // The bytes are read as Update reads them, so the single byte from GetBytes sets the
            // value back.
            Update(bytes);
        }
    }
}
