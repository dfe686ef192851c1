using System;
using System.Collections.Generic;
using RenviRio.Protocol;

namespace PriraRen.Parameters
{
	/// <summary>
	/// A parameter made of ordered elements, each described by its own descriptor whose id is its
	/// position in the struct.
	/// </summary>
	public class StructParameterDescriptor : ControllerParameterDescriptor
	{
		public StructParameterDescriptor(uint id, string name)
			: base(ParameterType.Struct, id, name)
		{
			Elements = new List<ControllerParameterDescriptor>();
		}

		public IList<ControllerParameterDescriptor> Elements { get; private set; }

		/// <summary>
		/// No controller parameter holds a whole struct, so any parameter is the wrong type.
		/// </summary>
		public override string Validate(ControllerParameter parameter)
		{
			throw new ArgumentException("Incorrect parameter type for validation.");
		}

		/// <summary>
		/// Returns the first element's error, or null when every element is consistent.
		/// </summary>
		public override string Validate()
		{
			foreach (var element in Elements)
			{
				var result = element.Validate();
				if (result != null)
					return $"{element.Name}: {result}";
			}

			return null;
		}

		public override ControllerParameter CreateStoreInstance()
		{
			throw new NotSupportedException("Struct parameters have no store instance");
		}
	}
}
