/*
 * Abstract base for a parameter's value, bound to the descriptor passed at construction.
 * Subclasses define how Value is read from bytes and written to bytes, while Include and
 * SetPending are plain flags.
 */
namespace RenviRio.Protocol
{
    public abstract class ControllerParameter
    {
        public abstract object Value { get; set; }

        public abstract void Update(byte[] source);

        public abstract void SetValue(byte[] bytes);

        public abstract byte[] GetBytes();

        protected ControllerParameter(ControllerParameterDescriptor descriptor)
        {
            DescriptorInstance = descriptor;
        }

        public ControllerParameterDescriptor Descriptor
        {
            get
            {
                return DescriptorInstance;
            }
        }

        public bool Include { get; set; }

        protected ControllerParameterDescriptor DescriptorInstance { get; set; }

        public virtual string GetValueString()
        {
            // A null Value yields an empty string rather than throwing.
            if (Value != null)
            {
                return Value.ToString();
            }
            return string.Empty;
        }

        public bool SetPending { get; set; }
    }
}
