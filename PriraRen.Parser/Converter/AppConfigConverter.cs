using System;
using System.Collections.Generic;
using System.Linq;
using PriraRen.Parameters;
using PriraRen.Parser;
using RenviRio.Parameters;
using BooleanParameterDescriptor = RenviRio.Protocol.BooleanParameterDescriptor;
using ControllerParameterDescriptor = RenviRio.Protocol.ControllerParameterDescriptor;
using NumericParameterDescriptor = RenviRio.Protocol.NumericParameterDescriptor;
using ParameterCategory = RenviRio.Protocol.ParameterCategory;
using ParameterType = RenviRio.Parameters.ParameterType;
using StringParameterDescriptor = RenviRio.Protocol.StringParameterDescriptor;

namespace PriraRen.Converter
{
	/// <summary>
	/// Turns a parsed legacy configuration into an application configuration: one root parameters
	/// page with a page per nested category below it, one root live data page with a page per data
	/// page below it, and one Parameter per legacy parameter id.
	/// </summary>
	public static class AppConfigConverter
	{
		private const string ParametersRootCategory = "Parameters";
		private const string LiveDataRootCategory = "LiveData";
		private const string DefaultVersion = "1.0.0";

		/// <summary>
		/// Fills appConfig from legacy and returns true. Returns false, leaving appConfig untouched,
		/// when the configuration has no name (metadata name, else window title) or holds a
		/// parameter that has no application counterpart (a struct, a negative scale or a scale
		/// above 28 decimal places).
		/// </summary>
		public static bool FromLegacy(LegacyApplicationConfiguration legacy, ref ApplicationConfiguration appConfig)
		{
			if (legacy == null || appConfig == null)
				return false;

			string name = legacy.MetaData?.Name ?? legacy.WindowTitle;
			if (string.IsNullOrWhiteSpace(name))
				return false;

			var configs = new List<ApplicationParameterConfig>();
			var parameters = new List<Parameter>();

			var parametersRoot = NewPageConfig(PageType.ParametersPage, ParameterGetSetType.Set, ParametersRootCategory, null);
			configs.Add(parametersRoot);

			// The parser wraps the whole parameters section in one category: its parameters go on
			// the root page and its categories below it.
			foreach (var category in legacy.Parameters)
			{
				if (!AddParameters(category, parametersRoot, parameters))
					return false;

				foreach (var child in category.Categories)
				{
					if (!AddCategory(child, ParametersRootCategory, configs, parameters))
						return false;
				}
			}

			configs.Add(NewPageConfig(PageType.LiveDataPage, ParameterGetSetType.Get, LiveDataRootCategory, null));
			foreach (var page in legacy.DataPages)
			{
				var pageConfig = NewPageConfig(PageType.LiveDataPage, ParameterGetSetType.Get, page.Title, LiveDataRootCategory);
				pageConfig.Parameters.AddRange(page.Parameters.Select(point => new ParameterId { Id = point.Id }));
				configs.Add(pageConfig);
			}

			appConfig.Name = name;
			appConfig.Version = legacy.MetaData?.Version ?? DefaultVersion;
			appConfig.WindowTitle = legacy.WindowTitle;
			appConfig.LastModified = DateTime.Now;
			appConfig.DisableJ1939 = !legacy.ConnectionSettings.EnableJ1939;
			appConfig.Features = new FeatureConfig()
			{
				Reprogramming = legacy.EnableReprogramming,
				Parameters = legacy.EnableParameters,
				DateTime = legacy.EnableDateTime,
				LiveData = legacy.EnableLiveData,
				Messages = legacy.EnableMessagesWindow,
				Files = legacy.EnableFiles,
				DataLogging = legacy.EnableDataLogging,
			};
			appConfig.Configs = configs;
			appConfig.Parameters = parameters;

			return true;
		}

		private static ApplicationParameterConfig NewPageConfig(PageType pageType, ParameterGetSetType getSetType, string category, string parentCategory)
		{
			return new ApplicationParameterConfig()
			{
				PageType = pageType,
				ParameterGetSetType = getSetType,
				Category = category,
				ParentCategory = parentCategory,
				Parameters = new List<ParameterId>()
			};
		}

		private static bool AddCategory(ParameterCategory category, string parentCategory, List<ApplicationParameterConfig> configs, List<Parameter> parameters)
		{
			var config = NewPageConfig(PageType.ParametersPage, ParameterGetSetType.Set, category.Name, parentCategory);
			configs.Add(config);

			return AddParameters(category, config, parameters)
				&& category.Categories.All(child => AddCategory(child, category.Name, configs, parameters));
		}

		/// <summary>
		/// A parameter listed in several categories is described once and shown on each page.
		/// </summary>
		private static bool AddParameters(ParameterCategory category, ApplicationParameterConfig config, List<Parameter> parameters)
		{
			foreach (var legacyParameter in category.Parameters)
			{
				if (!parameters.Any(parameter => parameter.Description.ParameterId.Id == legacyParameter.Id))
				{
					var descriptor = ToDescriptor(legacyParameter);
					if (descriptor == null)
						return false;

					parameters.Add(new Parameter() { Description = descriptor });
				}

				config.Parameters.Add(new ParameterId { Id = legacyParameter.Id });
			}

			return true;
		}

		/// <summary>
		/// An enumeration takes its value type from its base type and its options as allowed
		/// values. Returns null for a parameter that cannot be described.
		/// </summary>
		private static ParameterDescriptor ToDescriptor(ControllerParameterDescriptor legacyParameter)
		{
			var descriptor = new ParameterDescriptor()
			{
				ParameterId = new ParameterId { Id = legacyParameter.Id },
				Name = legacyParameter.Name,
				Description = legacyParameter.Description,
				Units = legacyParameter.Units,
				ReadOnly = legacyParameter.ReadOnly,
				IncludeInList = legacyParameter.IncludeInList
			};

			var enumeration = legacyParameter as EnumerationParameterDescriptor;
			if (!SetValueType(descriptor, enumeration != null ? enumeration.BaseTypeDescriptor : legacyParameter))
				return null;

			if (enumeration != null)
				descriptor.AllowedValues = enumeration.AllowedValues.Select(option => new ParameterEnumerationOption { Name = option.Name, Value = option.Value }).ToList();

			return descriptor;
		}

		/// <summary>
		/// Sets the parameter type, object type and limits. A scaled numeric becomes PrimitiveDouble
		/// with the scale as decimal places and limits in scaled units; for example a raw maximum of
		/// 1000 with scale 1 is 100.0.
		/// </summary>
		private static bool SetValueType(ParameterDescriptor descriptor, ControllerParameterDescriptor legacyParameter)
		{
			switch (legacyParameter)
			{
				case NumericParameterDescriptor numeric:
					var objectType = IntegerType(numeric.Size, numeric.Signed);
					if (objectType == null || numeric.Scale < 0 || numeric.Scale > 28)
						return false;

					decimal divisor = 1;
					for (int i = 0; i < numeric.Scale; i++)
						divisor *= 10;

					// Signed limits are held as two's-complement bit patterns.
					decimal minValue = numeric.Signed ? unchecked((long)numeric.MinValue) : (decimal)numeric.MinValue;
					decimal maxValue = numeric.Signed ? unchecked((long)numeric.MaxValue) : (decimal)numeric.MaxValue;

					descriptor.ParameterType = numeric.Scale > 0 ? ParameterType.PrimitiveDouble : ParameterType.Primitive;
					descriptor.DecimalPlaces = numeric.Scale > 0 ? (uint?)numeric.Scale : null;
					descriptor.ObjectType = objectType;
					descriptor.MinValue = minValue / divisor;
					descriptor.MaxValue = maxValue / divisor;
					return true;

				case BooleanParameterDescriptor boolean:
					descriptor.ParameterType = ParameterType.Primitive;
					descriptor.ObjectType = typeof(bool);
					descriptor.OnLabel = boolean.OnLabel;
					descriptor.OffLabel = boolean.OffLabel;
					return true;

				case StringParameterDescriptor text:
					descriptor.ParameterType = ParameterType.String;
					descriptor.ObjectType = typeof(string);
					descriptor.MinLength = (uint)Math.Max(0, text.MinimumLength);
					descriptor.MaxLength = (uint)Math.Max(0, text.MaximumLength);
					return true;

				default:
					return false;
			}
		}

		private static Type IntegerType(int size, bool signed)
		{
			switch (size)
			{
				case 1:
					return signed ? typeof(sbyte) : typeof(byte);
				case 2:
					return signed ? typeof(short) : typeof(ushort);
				case 4:
					return signed ? typeof(int) : typeof(uint);
				case 8:
					return signed ? typeof(long) : typeof(ulong);
				default:
					return null;
			}
		}
	}
}
