/*
 * Describes a string parameter with length limits, checks a StringParameter's value against them,
 * and creates StringParameter instances for the store. The Validate methods report success as null
 * and failure as a non-null string.
 */
using System;

namespace RenviRio.Protocol
{
    public class StringParameterDescriptor : ControllerParameterDescriptor
    {
        public StringParameterDescriptor(uint id, string name)
            : base(ParameterType.String, id, name)
        {
            MinimumLength = 0;
            MaximumLength = Int32.MaxValue;
        }

        /// <summary>
        /// Minimum length of string required (NOT including the terminating null however this setting can still be zero at genesis)
        /// </summary>
        public int MinimumLength
        {
            get; set;
        }

        /// <summary>
        /// Maximum length of string permitted (NOT including the terminating null)
        /// </summary>
        public int MaximumLength
        {
            get; set;
        }

        public string Validate(StringParameter parameter)
        {
            var value = parameter.Value as string;

            // A parameter that holds no string makes this throw rather than return a failure
            // string.
            if (value == null)
            {
                throw new NullReferenceException();
            }

            // Both bounds are inclusive and count UTF-16 chars, not encoded bytes: with minimum 1
            // and maximum 4, "abcd" passes while "" and "abcde" fail. Failure returns an empty
            // string, not a message.
            if (value.Length >= MinimumLength && value.Length <= MaximumLength)
            {
                return null;
            }

            return string.Empty;
        }

        public override string Validate(ControllerParameter parameter)
        {
            if (parameter is StringParameter)
            {
                return Validate((StringParameter)parameter);
            }

            throw new ArgumentException("Incorrect parameter type for validation.");
        }

        /// <summary>
        /// Checks the descriptor's own limits rather than a value; equal bounds are allowed.
        /// </summary>
        public override string Validate()
        {
            if (MinimumLength > MaximumLength)
                return "MinimumLength cannot be greater than MaximumLength";

            return null;
        }


        public override ControllerParameter CreateStoreInstance()
        {
            return new StringParameter(this);
        }
    }
}
