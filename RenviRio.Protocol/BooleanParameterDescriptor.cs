/*
 * Describes a boolean parameter whose display labels default to On and Off, and creates
 * BooleanParameter instances to hold its value. Validation never reports an error for a boolean
 * parameter.
 */
using System;

namespace RenviRio.Protocol
{
    public class BooleanParameterDescriptor : ControllerParameterDescriptor
    {

        public const string DefaultOnLabel = "On";
        public const string DefaultOffLabel = "Off";

        public BooleanParameterDescriptor(uint id, string name) : base(ParameterType.Boolean, id, name)
        {
            OnLabel = DefaultOnLabel;
            OffLabel = DefaultOffLabel;
        }

        public string OnLabel { get; set; }

        public string OffLabel { get; set; }

        public string Validate(BooleanParameter parameter)
        {
            return null;
        }

        /// <summary>
        /// Hands a boolean parameter to the overload above, which always returns null. Any other
        /// parameter type throws an ArgumentException instead of returning a message.
        /// </summary>
        public override string Validate(ControllerParameter parameter)
        {
            if (parameter is BooleanParameter bParam)
            {
                return Validate(bParam);
            }
            throw new ArgumentException("Incorrect type of parameter");
        }

        public override ControllerParameter CreateStoreInstance()
        {
            return new BooleanParameter(this);
        }

        public override string Validate()
        {
            return null;
        }
    }
}
