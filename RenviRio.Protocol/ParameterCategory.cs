using System.Collections.Generic;

namespace RenviRio.Protocol
{
    /// <summary>
    /// A tree node that groups parameter descriptors under a name and holds child categories. Both
    /// lists start empty. The parameterless constructor leaves Name and the privately held parent
    /// null.
    /// </summary>
    public class ParameterCategory
    {
        private ParameterCategory parent;

        public ParameterCategory()
        {
            Parameters = new List<ControllerParameterDescriptor>();

            Categories = new List<ParameterCategory>();
        }

        public ParameterCategory(ParameterCategory parent, string name)
        {
            this.parent = parent;
            Name = name;
            Parameters = new List<ControllerParameterDescriptor>();

            Categories = new List<ParameterCategory>();
        }

        public string Name { get; set; }

        public IList<ControllerParameterDescriptor> Parameters { get; private set; }

        public IList<ParameterCategory> Categories { get; private set; }
    }
}
