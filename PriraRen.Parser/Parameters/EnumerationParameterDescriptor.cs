using System;
using System.Collections.Generic;
using System.Linq;
using RenviRio.Protocol;

namespace PriraRen.Parameters
{
	/// <summary>
	/// A parameter whose value is one of a list of named options. The value itself is stored and
	/// checked as the base type describes it.
	/// </summary>
	public class EnumerationParameterDescriptor : ControllerParameterDescriptor
	{
		public EnumerationParameterDescriptor(uint id, string name)
			: base(ParameterType.Enumeration, id, name)
		{
			AllowedValues = new List<EnumerationParameterOption>();
		}

		/// <summary>
		/// Describes the stored value: a string, boolean or numeric descriptor with the same id and
		/// name as the enumeration.
		/// </summary>
		public ControllerParameterDescriptor BaseTypeDescriptor { get; set; }

		public IList<EnumerationParameterOption> AllowedValues { get; private set; }

		/// <summary>
		/// Returns null when the value's text matches one of the allowed values' text, and an
		/// error message otherwise.
		/// </summary>
		public override string Validate(ControllerParameter parameter)
		{
			var valueString = parameter.GetValueString();

			if (AllowedValues.Any(option => Convert.ToString(option.Value) == valueString))
				return null;

			return $"Value {valueString} is not one of the allowed values";
		}

		/// <summary>
		/// An enumeration needs its base type; the base type's own limits must agree as well.
		/// </summary>
		public override string Validate()
		{
			if (BaseTypeDescriptor == null)
				return "Enumeration base type missing";

			return BaseTypeDescriptor.Validate();
		}

		/// <summary>
		/// The value is stored as the base type stores it.
		/// </summary>
		public override ControllerParameter CreateStoreInstance()
		{
			return BaseTypeDescriptor.CreateStoreInstance();
		}
	}
}
