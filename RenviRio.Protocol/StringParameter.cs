using System;
using System.Linq;
using System.Text;
using Common.Tools;

namespace RenviRio.Protocol
{
    /// <summary>
    /// Value is read and written under a lock because other threads can access it.
    /// </summary>
    public class StringParameter : ControllerParameter
    {
        // Value can be accessed from other threads, and so we use a lock to manage access
        private readonly object _lock = new object();

        // Value is protected by the lock 'lock'
        private string _value;

        public event EventHandler<uint> ValueUpdated;


        public StringParameter(ControllerParameterDescriptor descriptor)
            : base(descriptor)
        {
            MaximumLength = Int32.MaxValue;
            MinimumLength = 0;
        }

        /// <summary>
        /// Maximum length of string permitted (NOT including the terminating null)
        /// </summary>
        public int MaximumLength { get; set; }

        /// <summary>
        /// Minimum length of string permitted (NOT including the terminating null, so zero indicates null string is permitted)
        /// </summary>
        public int MinimumLength { get; set; }

        public override object Value
        {
            get
            {
                lock (_lock)
                {
                    return _value;
                }
            }
            // Anything that is not a string, null included, throws. A successful set marks the
            // value pending and raises ValueUpdated after the lock is released.
            set
            {
                var v = value as string;

                if (null != v)
                {
                    lock (_lock)
                    {
                        _value = v;
                    }

                    SetPending = true;
                    ValueUpdated.Fire(this, Descriptor.Id);
                }
                else
                {
                    throw new ArgumentException("unexpected type for value setter, expected string");
                }
            }
        }

        public override void Update(byte[] source)
        {
            // check if string has actually changed
            if (_value != null && source.SequenceEqual(GetBytes()))
            {
                return;
            }

            // The Value setter raises ValueUpdated.
            Value = Encoding.UTF8.GetString(source, 0, source.Length);
        }

        /// <summary>
        /// Make the provided bytes into the actual value
        /// </summary>
        public override void SetValue(byte[] bytes)
        {
            SetPending = true;
            Update(bytes);
        }

        /// <summary>
        /// Requires a value to have been set, because encoding a null string throws.
        /// </summary>
        public override byte[] GetBytes()
        {
            return Encoding.UTF8.GetBytes(_value);
        }

    }
}
