/*
 * Base description of a parameter: its type, id, name and display metadata, plus abstract hooks
 * that validate the descriptor or a value and create the matching ControllerParameter store. Two
 * protected constructors take the same arguments in different orders, and only the type-first one
 * rejects a null name. IncludeInList starts true in both.
 */
using System;

namespace RenviRio.Protocol
{
    public abstract class ControllerParameterDescriptor
    {
        private string description;
        private uint id;
        private string name;
        private ParameterType parameterType;

        /// <summary>
        /// Subclasses return a string from a value check; the boolean descriptor returns null.
        /// </summary>
        public abstract string Validate(ControllerParameter parameter);

        public abstract string Validate();

        public abstract ControllerParameter CreateStoreInstance();

        protected ControllerParameterDescriptor(ParameterType type, uint id, string name)
        {
            parameterType = type;
            this.id = id;
            this.name = name;
            IncludeInList = true;

            // The fields are assigned before this check, but the exception still stops
            // construction, so this overload never yields a descriptor with a null name.
            if (name == null)
            {
                throw new ArgumentNullException("Invalid parameter specification - name required");
            }
        }

        /// <summary>
        /// Same as the (type, id, name) overload, without the name check.
        /// </summary>
        protected ControllerParameterDescriptor(uint id, ParameterType type, string name)
        {
            parameterType = type;
            this.id = id;
            this.name = name;
            IncludeInList = true;
        }

        public string Description
        {
            get
            {
                return description;
            }
            set
            {
                description = value;
            }
        }

        public uint Id
        {
            get
            {
                return id;
            }
            set
            {
                id = value;
            }
        }

        public string Name
        {
            get
            {
                return name;
            }
            set
            {
                name = value;
            }
        }

        public string Units { get; set; }

        public bool IncludeInList { get; set; }

        public string TargetDevice { get; set; }

        public bool IsRoutedParameter
        {
            get
            {
                // A TargetDevice that is null, empty or only whitespace means the parameter is not
                // routed.
                return !string.IsNullOrWhiteSpace(TargetDevice);
            }
        }

        public ParameterType ParameterType
        {
            get
            {
                return parameterType;
            }

            set
            {
                parameterType = value;
            }
        }

        public bool ReadOnly { get; set; }
    }
}
