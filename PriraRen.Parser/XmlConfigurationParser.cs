/*
 * Reads an XML controller configuration and builds the LegacyApplicationConfiguration returned by
 * ParsedConfiguration. Parse loads the document from a file path or stream and requires exactly
 * one root element. It reads metadata from that element, then hands each top-level section
 * (parameters, application, dataPages, dataLogging) to its own parser and rejects a second copy of
 * any of them. Parameter parsing recurses through nested categories. Each parameter or struct
 * element gets a descriptor from CreateDescriptorForType, which a type-specific
 * ParseParameterSpecifics overload then fills from the attributes left over. All parsers write
 * into the one _configuration object made by the constructor, so a second Parse on the same
 * instance appends categories and pages to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;
using Common.Logging;
using PriraRen.Parameters;
using PriraRen.Parser.LiveData;
using DataPoint = PriraRen.Parser.LiveData.DataPoint;
using BooleanParameterDescriptor = RenviRio.Protocol.BooleanParameterDescriptor;
using ControllerParameterDescriptor = RenviRio.Protocol.ControllerParameterDescriptor;
using DataPage = PriraRen.Parser.LiveData.DataPage;
using EnumerationParameterDescriptor = PriraRen.Parameters.EnumerationParameterDescriptor;
using EnumerationParameterOption = PriraRen.Parameters.EnumerationParameterOption;
using NumericParameterDescriptor = RenviRio.Protocol.NumericParameterDescriptor;
using NumericStringParser = PriraRen.Common.NumericStringParser;
using ParameterCategory = RenviRio.Protocol.ParameterCategory;
using ParameterType = RenviRio.Protocol.ParameterType;
using StringParameterDescriptor = RenviRio.Protocol.StringParameterDescriptor;
using StructParameterDescriptor = PriraRen.Parameters.StructParameterDescriptor;

namespace PriraRen.Parser
{
	/// <summary>
	/// One instance accumulates one configuration; errors are reported by throwing configuration
	/// exceptions rather than by Parse returning false.
	/// </summary>
	public class XmlConfigurationParser : IConfigurationParser
	{
		/// <summary>
		/// Looked up with GetElementsByTagName, which searches the whole document, so this element
		/// must occur exactly once but need not be the document element.
		/// </summary>
		private const string RootNode = "controllerToolsConfiguration";

		private const string ApplicationNode = "application";
		private const string ParameterRootNode = "parameters";
		private const string CategoryNode = "category";
		private const string ParameterNode = "parameter";
		/// <summary>
		/// XmlNode.LocalName of a comment node is this literal text, which lets the parameters
		/// switch skip comments as if they were an element name.
		/// </summary>
		private const string CommentNode = "#comment";
		private const string ParameterDescriptionNode = "description";
		private const string StructParameterElementNode = "element";
		/// <summary>
		/// This attribute, device and readOnly are consumed directly by ParseParameterNode; any
		/// attribute name not handled there goes into the leftover dictionary for the type-specific
		/// parsers.
		/// </summary>
		private const string ParamIncludeInList = "includeInList";
		private const string ParamTargetDevice = "device";
		private const string ParamReadOnly = "readOnly";

		private const string PARAM_ATTRIBUTE_NAME = "name";
		private const string PARAM_ATTRIBUTE_TYPE = "type";
		private const string PARAM_ATTRIBUTE_ID = "id";
		/// <summary>
		/// This attribute, scale and units are read only by the numeric ParseParameterSpecifics; on
		/// a string or boolean parameter they reach that parser's default branch and throw.
		/// </summary>
		private const string ParamAttrUseUpDown = "useUpDownControl";
		private const string ParameterScaleAttribute = "scale";
		private const string ParameterUnitsAttribute = "units";

		private const string PARAM_CATEGORY_NAME = "name";

		//manual devices
		private const string DevicesRootNode = "devices";

	    private static readonly ILog Log = LogManager.GetLogger("ConfigurationLog");

		// live data
		private const string DataPagesRootNode = "dataPages";
		private const string DataPointNode = "dataPoint";

		private const string DataPageTitleAttribute = "title";
		private const string DataPageNode = "page";
		private const string DataLoggingNode = "dataLogging";

		/// <summary>
		/// Shared output of every section parser; ParsedConfiguration returns this same object.
		/// </summary>
		private LegacyApplicationConfiguration _configuration;

		private delegate void ParseMinValueDelegate(NumericParameterDescriptor descriptor, string value);
		private delegate void ParseMaxValueDelegate(NumericParameterDescriptor descriptor, string value);

		public XmlConfigurationParser()
		{
			_configuration = new LegacyApplicationConfiguration();
		}

		/// <summary>
		/// A string source is passed to XmlDocument.Load as a file path or URI, and a Stream is
		/// read directly. Any other type, including null, throws
		/// InvalidConfigurationSourceException. Every failure surfaces as an exception, so the
		/// method only ever returns true.
		/// </summary>
		public bool Parse(Object source)
		{
			Log.Debug(GetType().Name + " - Parse()");

			var configDocument = new XmlDocument();
			if (source is String)
			{
				configDocument.Load(source as string);
			}
			else if (source is Stream)
			{
				configDocument.Load((Stream)source);
			}
			else
			{
				throw new InvalidConfigurationSourceException("string - Filename of XML file to parse", GetType().FullName);
			}

			// Zero or several matching elements both abort before any section is read.
			var configNodes = configDocument.GetElementsByTagName(RootNode);
			if (configNodes.Count == 0)
				throw new InvalidConfigurationException("Missing root configuration node", GetType().FullName);

			if (configNodes.Count > 1)
				throw new InvalidConfigurationException("Too many root nodes", GetType().FullName);

			var configRoot = configNodes[0];
			// Metadata is read first so that a configuration without an id stops before any
			// section is parsed.
			ParseConfigurationRoot(configRoot);

			// These flags allow each section at most once. Children whose names match no case,
			// such as the devices section, comments or unknown elements, fall through the switch
			// without error.
			var encounteredParameterSet = false;
			var encounteredApplicationSet = false;
			var encounteredDataPagesSet = false;
		    bool encounteredDataLogging = false;


			foreach (XmlNode node in configRoot.ChildNodes)
			{
				switch (node.Name)
				{
					case DevicesRootNode:
						break;

						// parameters definition section
					case ParameterRootNode:
						if (encounteredParameterSet)
							throw new InvalidConfigurationException("Duplicate parameters section", GetType().FullName);

						ParseParametersSection(node);

						encounteredParameterSet = true;
						break;

						// miscellaneous specifications for this controller, optional.
					case ApplicationNode:
						if (encounteredApplicationSet)
							throw new InvalidConfigurationException("Duplicate application section", GetType().FullName);

						ParseApplicationSection(node);

						encounteredApplicationSet = true;
						break;

						// data pages (grids) descriptor
					case DataPagesRootNode:
						if (encounteredDataPagesSet)
							throw new InvalidConfigurationException("Duplicate dataPages section", GetType().FullName);

						ParseDataPagesSection(node);
						encounteredDataPagesSet = true;
						break;

						// data logging parameter id's
					case DataLoggingNode:
						if (encounteredDataLogging)
							throw new InvalidConfigurationException("Duplicate dataLogging section", GetType().FullName);

					    ParseDataLoggingSection(node);
					    encounteredDataLogging = true;

						break;
				}
			}

			Log.Debug(GetType().Name + " - Parse() completed");
			return true;
		}

		/// <summary>
		/// Delegates extraction to XmlConfigurationMetaDataParser. Null metadata is accepted, but
		/// metadata that exists without an Id throws.
		/// </summary>
		private void ParseConfigurationRoot(XmlNode element)
		{
			var metaDataParser = new XmlConfigurationMetaDataParser(element);
			_configuration.MetaData = metaDataParser.ExtractMetaData();

			if (_configuration.MetaData != null)
			{
				if (!_configuration.MetaData.Id.HasValue)
					throw new InvalidConfigurationException("id attribute of the configuration is missing, aborting the parsing", GetType().FullName);
			}
		}

		/// <summary>
		/// Top-level parameters and categories hang under a synthetic root category named
		/// "Parameters", which is appended to _configuration.Parameters once per section. Any child
		/// other than a comment, category or parameter throws, naming the unexpected node.
		/// </summary>
		private void ParseParametersSection(XmlNode child)
		{
            Log.Debug("ParseParametersSection");

			var rootCategory = new ParameterCategory()
			{
				Name = "Parameters"
			};

			foreach (XmlNode parameterNode in child.ChildNodes)
			{
				switch (parameterNode.LocalName)
				{
					case CommentNode:
						continue;

					case CategoryNode:
						// The two-argument overload attaches the new category to rootCategory
						// itself, so its return value is not needed here.
						ParseParameterCategory(parameterNode, rootCategory);
						break;

					case ParameterNode:
						// Parameters placed directly in the section are added as returned; the
						// Validate call is applied only to parameters inside a category.
						var parameter = ParseParameterNode(parameterNode, rootCategory);
						if (parameter != null)
						{
							rootCategory.Parameters.Add(parameter);
						}

						break;

					default:
						throw new InvalidConfigurationException($"Unexpected node of type {parameterNode.LocalName} in parameters section", GetType().FullName);
				}
			}

			_configuration.Parameters.Add(rootCategory);
		}

		/// <summary>
		/// Builds a category with no parent from its name attribute. Any other attribute throws
		/// UnknownAttributeException. Without a name attribute it returns null and its children are
		/// not visited.
		/// </summary>
		private ParameterCategory ParseParameterCategory(XmlNode categoryNode)
		{
			ParameterCategory thisCategory = null;

			foreach (XmlAttribute attr in categoryNode.Attributes)
			{
				switch (attr.LocalName)
				{
					case PARAM_CATEGORY_NAME:
						thisCategory = new ParameterCategory(null, attr.Value);
						Log.Debug("ParseParameterCategory - name " + attr.Value);
						break;
					default:
						throw new UnknownAttributeException(CategoryNode, attr.LocalName, GetType().FullName);
				}
			}

			if (thisCategory != null && categoryNode.HasChildNodes)
			{
				foreach (XmlNode node in categoryNode.ChildNodes)
				{
					switch (node.LocalName)
					{
						case ParameterNode:
							Log.Debug("ParseParameterCategory - starting to parse parameter");
							var parameter = ParseParameterNode(categoryNode, thisCategory);
							if (parameter != null)
								thisCategory.Parameters.Add(parameter);
							break;

						case CategoryNode:
							Log.Debug($"ParseParameterCategory {thisCategory.Name}, nested category parsing beginning");
							ParseParameterCategory(node, thisCategory);
							break;
					}
				}
			}

			return thisCategory;
		}

		/// <summary>
		/// Builds a category from its required, non-blank name, parses child parameters and nested
		/// categories recursively, then attaches it to parentCategory. Any attribute other than
		/// name throws. A category with no attributes yields null, is not attached, and its
		/// children are skipped. Children other than parameter or category are ignored here, unlike
		/// at section level.
		/// </summary>
		private ParameterCategory ParseParameterCategory(XmlNode categoryNode, ParameterCategory parentCategory)
		{
			ParameterCategory thisCategory = null;
			Log.Debug("ParseParameterCategory, nested case starting");

			foreach (XmlAttribute attr in categoryNode.Attributes)
			{
				switch (attr.LocalName)
				{
					case PARAM_CATEGORY_NAME:
						var categoryName = attr.Value;

						if (string.IsNullOrWhiteSpace(categoryName))
							throw new InvalidConfigurationException("ParseParameterCategory - invalid attribute value (null/empty/whitespace) for category name", GetType().FullName);

						thisCategory = new ParameterCategory(parentCategory, categoryName);
						Log.Debug($"Found category name {categoryName}");
						break;

					default:
						throw new InvalidConfigurationException("ParseParameterCategory", GetType().FullName);
				}
			}

			if (thisCategory != null && categoryNode.HasChildNodes)
			{
				foreach (XmlNode node in categoryNode.ChildNodes)
				{
					switch (node.LocalName)
					{
						case ParameterNode:
							Log.Debug("ParseParameterCategory - starting to parse parameter");
							var parameter = ParseParameterNode(node, thisCategory);
							if (parameter != null)
							{
								// Validate returns null for an acceptable descriptor. Otherwise
								// its message aborts parsing, reported with the parameter's name
								// and id.
								string validationResult = parameter.Validate();
								if (validationResult != null)
									throw new InvalidParameterDefinitionException(validationResult, typeof(XmlConfigurationParser).Name, parameter.Name, parameter.Id);

								thisCategory.Parameters.Add(parameter);
							}

							break;

						case CategoryNode:
							Log.Debug("ParseParameterCategory {category.Name}, nested category parsing beginning");
							ParseParameterCategory(node, thisCategory);
							break;
					}
				}
			}

			// Attaching happens only after all children parsed, so an exception in any child
			// leaves the parent without this partly built category.
			if (thisCategory != null)
				parentCategory.Categories.Add(thisCategory);

			return thisCategory;
		}

		/// <summary>
		/// Works in three passes: attributes, then child nodes, then descriptor creation plus
		/// type-specific attributes. Name, id and type are required. Unrecognised attributes are
		/// collected for the specifics parser. For example, name="Speed" id="12" units="rpm"
		/// consumes name and id and stores attributes["units"]="rpm", which becomes Units on a
		/// numeric parameter but makes a string parameter throw.
		/// </summary>
		private ControllerParameterDescriptor ParseParameterNode(XmlNode node, ParameterCategory category)
		{
			ControllerParameterDescriptor descriptor = null;

			string parameterName = null;
			Dictionary<string, string> attributes = new Dictionary<string, string>();
			ParameterType? parameterType = new ParameterType?();
		    NumericParameterType? numericParameterType = null;
			uint? parameterId = null;
			string description = string.Empty;
			string targetDevice = null;

			bool readOnly = false;
			// A parameter is listed unless includeInList is present and parses as false.
			bool includeInList = true;

			foreach (XmlAttribute attr in node.Attributes)
			{
				switch (attr.LocalName)
				{
					// allowedParameterNodes
					case PARAM_ATTRIBUTE_NAME:
						parameterName = attr.Value;
						Log.Debug("Parameter name {name}");
						break;

					case PARAM_ATTRIBUTE_TYPE:
						// The type text may name a ParameterType member or a NumericParameterType
						// member; the latter also yields the numeric kind through the out
						// argument.
						parameterType = parseParameterType(attr.Value, out numericParameterType);
						break;

					case ParamIncludeInList:
						if (bool.TryParse(attr.Value, out includeInList) == false)
						{
							// Attributes are visited in document order, so the id may not have
							// been read yet and the message can show an empty id.
							Log.Error($"Failed to parse the includeInList node for parameter {parameterId?.ToString(CultureInfo.InvariantCulture) ?? string.Empty}");
							throw new InvalidConfigurationException($"Could not parse the includeInList attribute", GetType().FullName);
						}
						break;

					case ParamTargetDevice:
						if (string.IsNullOrWhiteSpace(attr.Value))
							throw new InvalidConfigurationException($"Target device name must be specified with device attribute.", GetType().FullName);

						targetDevice = attr.Value;
						break;

					case ParamReadOnly:
						if (bool.TryParse(attr.Value, out readOnly) == false)
							throw new InvalidConfigurationException($"Could not parse the readOnly attribute from {attr.Value}", GetType().FullName);

						break;

					// uint.TryParse rejects negative numbers and values above 4294967295, and both
					// cases throw.
					case PARAM_ATTRIBUTE_ID:
						if (uint.TryParse(attr.Value, out var id))
							parameterId = id;
						else
							throw new InvalidConfigurationException($"Invalid id for the parameter", GetType().FullName);

						break;

					default:
						// Keyed by local name, so two attributes that differ only by namespace
						// prefix make Dictionary.Add throw ArgumentException.
						attributes.Add(attr.LocalName, attr.Value);
						break;
				}
			}

			if (parameterName == null)
				throw new InvalidConfigurationException("parameter name missing", GetType().FullName);

			if (parameterId.HasValue == false)
				throw new InvalidConfigurationException($"parameter id missing for parameter {parameterName}", GetType().FullName);

			if (parameterType.HasValue == false)
				throw new InvalidConfigurationException($"parameter type missing for parameter {parameterId.Value}", GetType().FullName);

			// This pass only checks child names and keeps the description text. Enumeration values
			// and struct elements are read again later from the same node by the specifics
			// parsers.
			if (node.HasChildNodes)
			{
				foreach (XmlNode child in node.ChildNodes)
				{
					switch (child.LocalName)
					{
						case ParameterDescriptionNode:
							description = child.InnerText;
							break;

						default:
							// Only enumeration "value" children and struct "element" children
							// pass. Anything else throws, including comment nodes, whose LocalName
							// is "#comment".
							bool isEnumerationValue = parameterType.Value == ParameterType.Enumeration && child.LocalName == "value";
							bool isStructElement = parameterType.Value == ParameterType.Struct && child.LocalName == StructParameterElementNode;
							if (!isEnumerationValue && !isStructElement)
								throw new InvalidConfigurationException($"parameter {parameterId}/{parameterName} has unsupported child nodes {child.LocalName}", GetType().FullName);
							break;
                    }

                }
            }

			// For Numeric this reads numericType.Value, which is set only when the type attribute
			// named a NumericParameterType member. Other descriptor types ignore numericType.
			descriptor = CreateDescriptorForType(parameterType.Value, numericParameterType, parameterId.Value, parameterName);

			// Each case casts to the class CreateDescriptorForType chose for the same type.
			// Enumeration and Struct also receive the node so they can read their child elements.
			switch (parameterType)
			{
				case ParameterType.Boolean:
					descriptor = new BooleanParameterDescriptor(parameterId.Value, parameterName);

					ParseParameterSpecifics((BooleanParameterDescriptor)descriptor, attributes);
					break;

				case ParameterType.Numeric:
					ParseParameterSpecifics((NumericParameterDescriptor)descriptor, attributes);
					break;

				case ParameterType.String:
					ParseParameterSpecifics((StringParameterDescriptor)descriptor, attributes);
					break;

				case ParameterType.Enumeration:
					ParseParameterSpecifics((EnumerationParameterDescriptor)descriptor, attributes, node);
					break;

				case ParameterType.Struct:
					ParseParameterSpecifics((StructParameterDescriptor)descriptor, attributes, node);
					break;

				default:
					throw new InvalidConfigurationException($"Unsupported parameter type {parameterType.ToString()}", GetType().FullName);
			}


			// These apply to every descriptor type. The description is the text of the last
			// description child, or empty when there is none.
			descriptor.Description = description;
			descriptor.IncludeInList = includeInList;
			descriptor.TargetDevice = targetDevice;
			descriptor.ReadOnly = readOnly;

			return descriptor;
		}

		/// <summary>
		/// Both Enum.TryParse calls are case-sensitive and ParameterType names win over
		/// NumericParameterType names. Enum.TryParse also accepts integer text, so a digit string
		/// always succeeds in the first call as a ParameterType value. The method never returns
		/// null, because unrecognised text throws.
		/// </summary>
		private ParameterType? parseParameterType(string value, out NumericParameterType? numericParameterType)
		{
		    ParameterType? paramType = null;
			numericParameterType = null;

			// numeric parsing using the type attribute - either Uint or Int
			if (Enum.TryParse(value, false, out ParameterType parsedParameterType))
			{
				paramType = parsedParameterType;
				Log.Debug($"Parameter type = {paramType}");
			}

			else if (Enum.TryParse(value, false, out NumericParameterType numParamType))
			{
				paramType = ParameterType.Numeric;
				numericParameterType = numParamType;
				Log.Debug($"Numeric parameter type = {numParamType}");
			}
			else
			{
				Log.Debug($"{value} is not a recognized type string");
				throw new InvalidConfigurationException($"Could not parse type value {value}", GetType().FullName);
			}

			return paramType;
		}

        /// <summary>
        /// Shared by parameters, struct elements (whose id is their position) and enumeration base
        /// types (which reuse the enumeration's id and name). A ParameterType value with no case,
        /// such as an undefined number parsed from digit text, throws.
        /// </summary>
        private ControllerParameterDescriptor CreateDescriptorForType(ParameterType type, NumericParameterType? numericType, uint id, string name)
		{
            ControllerParameterDescriptor param = null;

            switch (type)
            {
                case ParameterType.Boolean: // Byte/bool
                    param = new BooleanParameterDescriptor(id, name);
                    break;

                case ParameterType.Numeric: // char, short, long - numbers
                    param = new NumericParameterDescriptor(numericType.Value, id, name);
                    break;

                case ParameterType.String: // string
                    param = new StringParameterDescriptor(id, name);
                    break;

                case ParameterType.Enumeration: // enum value selector
                    param = new EnumerationParameterDescriptor(id, name);
                    break;

                case ParameterType.Struct: // ordered elements
                    param = new StructParameterDescriptor(id, name);
                    break;

                default:
                    throw new InvalidConfigurationException($"Unsupported parameter type {type.ToString()}", GetType().FullName);

            }

            return param;
        }

		/// <summary>
		/// The baseType attribute is required and parsed with the same type rules as type. The
		/// resulting base descriptor decides how each value attribute is converted. Other leftover
		/// attributes are ignored, and value children lacking a name or value are dropped.
		/// </summary>
		private void ParseParameterSpecifics(EnumerationParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
		{
			if (attributes.ContainsKey("baseType"))
			{
				var baseTypeString = attributes["baseType"];
				var parameterType = parseParameterType(baseTypeString, out var numericBaseType);
				descriptor.BaseTypeDescriptor = CreateDescriptorForType(parameterType.Value, numericBaseType, descriptor.Id, descriptor.Name);

				if (descriptor.BaseTypeDescriptor == null)
					throw new InvalidConfigurationException($"Parameter {descriptor.Id} unrecognized baseType value {baseTypeString ?? string.Empty}", GetType().Name);
			}
			else
				throw new InvalidConfigurationException($"Parameter {descriptor.Id} missing baseType attribute", GetType().Name);


			// Only description and value children are handled here; ParseParameterNode has already
			// rejected every other child name.
			if (sourceNode.HasChildNodes)
			{
                foreach (XmlNode child in sourceNode.ChildNodes)
				{
					switch (child.LocalName)
					{
						case ParameterDescriptionNode:
							descriptor.Description = child.InnerText;
							break;

						case "value":
							EnumerationParameterOption option = ParseEnumerationValueNode(descriptor, child);
							if (option != null)
								descriptor.AllowedValues.Add(option);
                            break;
                    }

				}
			}
		}

		/// <summary>
		/// Matches attributes by qualified Name rather than LocalName, so prefixed attributes are
		/// ignored, as are unknown ones. For example, with a Boolean base type value="True" stores
		/// true, while value="yes" makes bool.Parse throw FormatException, reported as
		/// InvalidConfigurationException. For a base type other than String, Boolean or Numeric, no
		/// branch assigns option.Value.
		/// </summary>
		private EnumerationParameterOption ParseEnumerationValueNode(EnumerationParameterDescriptor descriptor, XmlNode valueNode)
		{
			EnumerationParameterOption option = new EnumerationParameterOption();

			if (valueNode.Attributes != null)
			{
				foreach (XmlAttribute attribute in valueNode.Attributes)
				{
					switch (attribute.Name)
					{
						case "label": // optional attribute, not used in parsing
							break;

						case "name":
							option.Name = attribute.Value;
							break;

						case "value":
							// supports StringParameterDescriptor, BooleanParameterDescriptor or NumericParameterDescriptor as baseType
							if (descriptor.BaseTypeDescriptor is StringParameterDescriptor)
							{
								option.Value = attribute.Value;
							}
							else if (descriptor.BaseTypeDescriptor is BooleanParameterDescriptor)
							{
								try
								{
									option.Value = bool.Parse(attribute.Value);
								}
								catch (FormatException)
								{
									throw new InvalidConfigurationException("Failed to parse a boolean when extracting the EnumerationParameter", GetType().Name);
								}
							}
							else if (descriptor.BaseTypeDescriptor is NumericParameterDescriptor)
							{
								try
								{
                                    var numericDescriptor = (NumericParameterDescriptor)descriptor.BaseTypeDescriptor;
                                    bool signed = numericDescriptor.Signed;
                                    // Parses into a 64-bit value whatever the base descriptor's
                                    // size, taking signedness from it. Only ArgumentException and
                                    // its subclasses are turned into a configuration error; other
                                    // exception types propagate unchanged.
                                    option.Value = NumericStringParser.Parse(attribute.Value, 64, signed);
                                }
                                catch (ArgumentException)
								{
									throw new InvalidConfigurationException("Failed to parse a numeric parameter when extracting the enumeration parameter value", GetType().Name);
								}
							}
							break;
					}
				}
			}

			// An option is kept only when both name and value were set; otherwise null tells the
			// caller to skip it.
			if (option.Value != null && option.Name != null)
				return option;

			return null;
		}

		/// <summary>
		/// Elements are numbered in document order starting at zero, and the number becomes each
		/// element's id. For example, three element children get ids 0, 1 and 2. Leftover
		/// attributes of the struct itself are not read.
		/// </summary>
		private void ParseParameterSpecifics(StructParameterDescriptor descriptor, Dictionary<string, string> attributes, XmlNode sourceNode)
		{
			uint elementCount = 0;
			if (sourceNode.HasChildNodes)
			{
				foreach (XmlNode child in sourceNode.ChildNodes)
				{
					if (child.LocalName == StructParameterElementNode)
					{
						var paramElement = ParseStructElementNode(child, elementCount);
						if (paramElement != null)
						{
							descriptor.Elements.Add(paramElement);
							elementCount++;
						}
					}
				}
			}
		}

		/// <summary>
		/// Mirrors ParseParameterNode, but the id comes from the element's position and there is no
		/// device attribute. Attributes are matched by qualified Name. Names other than name, type,
		/// includeInList and readOnly are ignored and never stored, so the specifics parsers
		/// receive an empty dictionary.
		/// </summary>
		private ControllerParameterDescriptor ParseStructElementNode(XmlNode elementNode, uint elementCount)
		{
			ControllerParameterDescriptor element = null;

			string parameterName = null;
			Dictionary<string, string> attributes = new Dictionary<string, string>();
			ParameterType? parameterType = new ParameterType?();
			NumericParameterType? numericParameterType = null;
			string description = string.Empty;
			bool readOnly = false;

			bool includeInList = true;

			if (elementNode.Attributes != null)
			{
				foreach (XmlAttribute attr in elementNode.Attributes)
				{
					switch (attr.Name)
					{
						// allowedElementNodes
						case PARAM_ATTRIBUTE_NAME:
							parameterName = attr.Value;
							Log.Debug("Parameter name " + parameterName);
							break;

						case PARAM_ATTRIBUTE_TYPE:
							parameterType = parseParameterType(attr.Value, out numericParameterType);
							break;

						case ParamIncludeInList:
							if (bool.TryParse(attr.Value, out includeInList) == false)
							{
								Log.Error("Failed to parse the " + attr.Name + " node for element " + parameterName);
								throw new InvalidConfigurationException("Could not parse the includeInList attribute", GetType().FullName);
							}

							break;

						case ParamReadOnly:
							if (bool.TryParse(attr.Value, out readOnly) == false)
								throw new InvalidConfigurationException($"Could not parse the readOnly attribute from {attr.Value}", GetType().FullName);

							break;
					}
				}
			}

			if (parameterName == null)
				throw new InvalidConfigurationException($"parameter name missing", GetType().FullName);

			if (parameterType.HasValue == false)
				throw new InvalidConfigurationException($"parameter type missing for element {parameterName}", GetType().FullName);

			if (elementNode.HasChildNodes)
			{
				foreach (XmlNode child in elementNode.ChildNodes)
				{
					switch (child.LocalName)
					{
						case ParameterDescriptionNode:
							description = child.InnerText;
							break;

						default:
							// Only description children and, for enumeration elements, value
							// children are allowed.
							if (parameterType.Value != ParameterType.Enumeration || child.LocalName != "value")
								throw new InvalidConfigurationException($"Element {parameterName} has unsupported child nodes {child.LocalName}", GetType().FullName);
							break;
					}

				}
			}


			// The element's position within the struct serves as its id.
			element = CreateDescriptorForType(parameterType.Value, numericParameterType, elementCount, parameterName);


			switch (parameterType)
			{
				case ParameterType.Boolean:
					element = new BooleanParameterDescriptor(elementCount, parameterName);

					ParseParameterSpecifics((BooleanParameterDescriptor)element, attributes);
					break;

				case ParameterType.Numeric:
					ParseParameterSpecifics((NumericParameterDescriptor)element, attributes);
					break;

				case ParameterType.String:
					ParseParameterSpecifics((StringParameterDescriptor)element, attributes);
					break;

				case ParameterType.Enumeration:
					ParseParameterSpecifics((EnumerationParameterDescriptor)element, attributes, elementNode);
					break;

				// Struct is not among the cases, so a struct element of Struct type throws and
				// structs cannot nest.
				default:
					throw new InvalidConfigurationException($"Unsupported parameter type {parameterType.ToString()}", GetType().FullName);
			}

			element.Description = description;
			element.IncludeInList = includeInList;
			element.ReadOnly = readOnly;

			return element;
		}

		/// <summary>
		/// minValue and maxValue are parsed with the .NET type matching descriptor.Size in bytes
		/// and Signed. Unknown keys are ignored here, unlike in the string and boolean parsers. A
		/// Size other than 1, 2, 4 or 8 leaves both limits unset.
		/// </summary>
		private void ParseParameterSpecifics(NumericParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach (var pair in attributes)
			{
				switch (pair.Key)
				{
					case ParamAttrUseUpDown:
						ParseUpDownAttribute(descriptor, pair.Value);
						break;

					case ParameterScaleAttribute:
						ParseScaleAttribute(descriptor, pair.Value);
						break;

					case ParameterUnitsAttribute:
						descriptor.Units = pair.Value;
						break;

					case "minValue":
						switch (descriptor.Size)
						{
							case 1: // 8-bit value
								if (descriptor.Signed)
									ParseMinValueSigned8(descriptor, pair.Value);
								else
									ParseMinValueUnsigned8(descriptor, pair.Value);
								break;

							case 2: // 16-bit value
								if (descriptor.Signed)
									ParseMinValueSigned16(descriptor, pair.Value);
								else
									ParseMinValueUnsigned16(descriptor, pair.Value);
								break;

							case 4: // 32-bit value
								if (descriptor.Signed)
								{
									ParseMinValueSigned32(descriptor, pair.Value);
								}
								else
								{
									ParseMinValueUnsigned32(descriptor, pair.Value);
								}

								break;

							case 8: // 64-bit value
								if (descriptor.Signed)
								{
									ParseMinValueSigned64(descriptor, pair.Value);
								}
								else
								{
									ParseMinValueUnsigned64(descriptor, pair.Value);
								}

								break;
						}

						break;

					case "maxValue":
						switch (descriptor.Size)
						{
							case 1: // 8-bit value
								if (descriptor.Signed)
									ParseMaxValueSigned8(descriptor, pair.Value);
								else
									ParseMaxValueUnsigned8(descriptor, pair.Value);
								break;

							case 2: // 16-bit value
								if (descriptor.Signed)
									ParseMaxValueSigned16(descriptor, pair.Value);
								else
									ParseMaxValueUnsigned16(descriptor, pair.Value);
								break;

							case 4: // 32-bit value
								if (descriptor.Signed)
								{
									ParseMaxValueSigned32(descriptor, pair.Value);
								}
								else
								{
									ParseMaxValueUnsigned32(descriptor, pair.Value);
								}

								break;

							case 8: // 64-bit value
								if (descriptor.Signed)
								{
									ParseMaxValueSigned64(descriptor, pair.Value);
								}
								else
								{
									ParseMaxValueUnsigned64(descriptor, pair.Value);
								}

								break;
						}

						break;
				}
			}
		}

		/// <summary>
		/// Each min/max helper parses at the exact width, and text that fails or overflows is
		/// dropped without error. For example, minValue="300" on a 1-byte unsigned parameter fails
		/// byte.TryParse and leaves the minimum unset.
		/// </summary>
		private void ParseMinValueSigned8(NumericParameterDescriptor descriptor, string value)
		{
			sbyte parsedValue;
			if (sbyte.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(parsedValue);
			}
		}

		private void ParseMaxValueSigned8(NumericParameterDescriptor descriptor, string value)
		{
			sbyte parsedValue;
			if (sbyte.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(parsedValue);
			}
		}

		private void ParseMinValueSigned16(NumericParameterDescriptor descriptor, string value)
		{
			short parsedValue;
			if (short.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(parsedValue);
			}
		}

		private void ParseMaxValueSigned16(NumericParameterDescriptor descriptor, string value)
		{
			short parsedValue;
			if (short.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(parsedValue);
			}
		}

		private void ParseMinValueSigned32(NumericParameterDescriptor descriptor, string value)
		{
			int parsedValue;
			if (int.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(parsedValue);
			}
		}

		private void ParseMaxValueSigned32(NumericParameterDescriptor descriptor, string value)
		{
			int parsedValue;
			if (int.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(parsedValue);
			}
		}

		private void ParseMinValueSigned64(NumericParameterDescriptor descriptor, string value)
		{
			long parsedValue;
			if (long.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(parsedValue);
			}
		}

		private void ParseMaxValueSigned64(NumericParameterDescriptor descriptor, string value)
		{
			long parsedValue;
			if (long.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(parsedValue);
			}
		}

		/// <summary>
		/// The unsigned helpers widen the parsed value with Convert.ToUInt64 before passing it on,
		/// so every unsigned limit arrives as a UInt64.
		/// </summary>
		private void ParseMinValueUnsigned8(NumericParameterDescriptor descriptor, string value)
		{
			byte parsedValue;
			if (byte.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMaxValueUnsigned8(NumericParameterDescriptor descriptor, string value)
		{
			byte parsedValue;
			if (byte.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMinValueUnsigned16(NumericParameterDescriptor descriptor, string value)
		{
			UInt16 parsedValue;
			if (UInt16.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMaxValueUnsigned16(NumericParameterDescriptor descriptor, string value)
		{
			UInt16 parsedValue;
			if (UInt16.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMinValueUnsigned32(NumericParameterDescriptor descriptor, string value)
		{
			UInt32 parsedValue;
			if (UInt32.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMaxValueUnsigned32(NumericParameterDescriptor descriptor, string value)
		{
			UInt32 parsedValue;
			if (UInt32.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(Convert.ToUInt64(parsedValue));
			}
		}

		private void ParseMinValueUnsigned64(NumericParameterDescriptor descriptor, string value)
		{
			UInt64 parsedValue;
			if (UInt64.TryParse(value, out parsedValue))
			{
				descriptor.SetMinValue(parsedValue);
			}
		}

		private void ParseMaxValueUnsigned64(NumericParameterDescriptor descriptor, string value)
		{
			UInt64 parsedValue;
			if (UInt64.TryParse(value, out parsedValue))
			{
				descriptor.SetMaxValue(parsedValue);
			}
		}

		/// <summary>
		/// Unlike the limits, a scale that is not Int32 text throws instead of being skipped.
		/// </summary>
		private void ParseScaleAttribute(NumericParameterDescriptor descriptor, string value)
		{
			int parsedValue;
			if (Int32.TryParse(value, out parsedValue))
			{
				descriptor.Scale = parsedValue;
				return;
			}

			throw new InvalidConfigurationException($"Could not parse {ParameterScaleAttribute}, expected int", GetType().FullName);
		}

		/// <summary>
		/// Boolean.TryParse accepts "true" or "false" in any letter case, with surrounding
		/// whitespace; anything else throws.
		/// </summary>
		private bool ParseUpDownAttribute(string value)
		{
			bool parsedValue;
			if (Boolean.TryParse(value, out parsedValue))
			{
				return parsedValue;
			}

			throw new InvalidConfigurationException($"Could not parse {ParamAttrUseUpDown}, expected bool", GetType().FullName);
		}

		private void ParseUpDownAttribute(NumericParameterDescriptor descriptor, string value)
		{
			descriptor.UseUpDownControl = ParseUpDownAttribute(value);
		}

		/// <summary>
		/// Only minLength and maxLength are allowed, both as Int32 text. Any other leftover
		/// attribute, such as units or scale, throws. The two lengths are not compared here.
		/// </summary>
		private void ParseParameterSpecifics(StringParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach (var pair in attributes)
			{
				switch (pair.Key)
				{
					case "minLength":
						int minimumLength;
						if (Int32.TryParse(pair.Value, out minimumLength))
						{
							descriptor.MinimumLength = minimumLength;
							// Leaves the switch after a successful parse, so the throw below runs
							// only on failure.
							break;
						}

						throw new InvalidConfigurationException($"Could not parse minLength, expected integer", GetType().FullName);

					case "maxLength":
						int maximumLength;
						if (Int32.TryParse(pair.Value, out maximumLength))
						{
							descriptor.MaximumLength = maximumLength;
							break;
						}

						throw new InvalidConfigurationException($"Could not parse maxLength, expected integer", GetType().FullName);

					default:
						throw new InvalidConfigurationException($"string parameter unexpected attribute {pair.Key}", GetType().FullName);
				}
			}
		}

		/// <summary>
		/// Labels are stored as given; any other leftover attribute throws.
		/// </summary>
		private void ParseParameterSpecifics(BooleanParameterDescriptor descriptor, Dictionary<string, string> attributes)
		{
			foreach (var pair in attributes)
			{
				switch (pair.Key)
				{
					case "onLabel":
						descriptor.OnLabel = pair.Value;
						break;

					case "offLabel":
						descriptor.OffLabel = pair.Value;
						break;

					default:
						throw new InvalidConfigurationException($"boolean parameter unexpected attribute {pair.Key}", GetType().FullName);
				}
			}
		}

		/// <summary>
		/// Only the windowTitle attribute is read and other attributes are ignored. Known children
		/// are dispatched, and unknown children are skipped.
		/// </summary>
		private void ParseApplicationSection(XmlNode child)
		{
			string windowTitle = null;

			foreach (XmlAttribute attr in child.Attributes)
			{
				switch (attr.LocalName)
				{
					case "windowTitle":
						windowTitle = attr.Value;
						break;
				}
			}


			if (child.HasChildNodes)
			{
				foreach (XmlNode node in child.ChildNodes)
				{
					switch (node.LocalName)
					{
						case "features": // allowed - features on or off
							ParseApplicationFeaturesSection(node);
							break;

						case "connections": // allowed - which types of connections should be used if available/enabled on controller
							ParseConnectionsSection(node);
							break;

						case "commDevice":
							ParseCommDeviceSection(node);
							break;

						// Sets the image first, then the optional background colour from the same
						// node's attributes.
						case "companyLogo": // allowed - logo displayed when starting
							_configuration.Logo = ParseLogoNode(node);
							ParseLogoColorAttribute(node);
							break;

						case "taskbarIconFile": // allowed - uses a icon from file on hard drive described by the path
							_configuration.TaskbarIconName = ParseTaskbarIconNameNode(node);
							break;

						case "taskbarIcon":
							_configuration.TaskbarIcon = ParseTaskbarIconNode(node); // allowed - a base-64 encoded icon file included
							break;
					}
				}
			}

			// Applied only when present, so an absent attribute leaves the existing WindowTitle
			// untouched.
			if (windowTitle != null)
				_configuration.WindowTitle = windowTitle;
		}

		/// <summary>
		/// The result of Int32.TryParse is ignored. Invalid text therefore stores 0, because
		/// TryParse sets its out value to 0 on failure, and an absent id also leaves 0. Any other
		/// attribute throws UnknownAttributeException.
		/// </summary>
		private void ParseCommDeviceSection(XmlNode featureNode)
		{
			int commDeviceID = 0;

			foreach (XmlAttribute attr in featureNode.Attributes)
			{
				switch (attr.LocalName)
				{
					case "id":
						Int32.TryParse(attr.Value, out commDeviceID);
						break;

					default:
						throw new UnknownAttributeException(featureNode.LocalName, attr.LocalName, GetType().FullName);
				}
			}

			_configuration.CommDeviceID = commDeviceID;
		}

		private string ParseTaskbarIconNameNode(XmlNode iconNode)
		{
			// Surrounding whitespace is removed so indented XML text still yields a bare path.
			return iconNode.InnerText.Trim();
		}

		private Icon ParseTaskbarIconNode(XmlNode iconNode)
		{
			// Convert.FromBase64String throws FormatException on invalid text, and the Icon is
			// read from the decoded bytes.
			var stream = new MemoryStream(Convert.FromBase64String(iconNode.InnerText.Trim()));
			return new Icon(stream);
		}

		private Image ParseLogoNode(XmlNode logoNode)
		{
			var logoStream = new MemoryStream(Convert.FromBase64String(logoNode.InnerText));
			// GDI+ expects the source stream to stay open for the image's lifetime, and logoStream
			// is not disposed here.
			var image = Image.FromStream(logoStream);

			var bitmapStream = new MemoryStream();
			image.Save(bitmapStream, ImageFormat.Bmp);

			return image;
		}

		/// <summary>
		/// Returns early when the logo node has no attributes at all. Otherwise the backColor value
		/// must contain an "r,g,b" triple of digits.
		/// </summary>
		private void ParseLogoColorAttribute(XmlNode logoNode)
		{
			if (logoNode.Attributes != null && logoNode.Attributes.Count == 0)
			{
				return;
			}

            Log.Debug("Parsing the backColor attribute");

            var colorString = logoNode.Attributes["backColor"].Value;
			// The pattern is unanchored and allows no spaces. For example, "rgb(10,20,30)" matches
			// with groups 10, 20 and 30, while "10, 20, 30" does not match and throws below.
			var rgbRegex = new System.Text.RegularExpressions.Regex(@"(\d+),(\d+),(\d+)");

			if (rgbRegex.IsMatch(colorString))
			{
				var matchResult = rgbRegex.Match(colorString);
				var red = matchResult.Groups[1].Value;
				var green = matchResult.Groups[2].Value;
				var blue = matchResult.Groups[3].Value;

				// The colour is opaque. A component above 255 makes Color.FromArgb throw
				// ArgumentException; for example, "300,0,0" fails there rather than in the regex
				// check.
				_configuration.LogoBackColor = Color.FromArgb(255, int.Parse(red), int.Parse(green), int.Parse(blue));
			}
			else
			{
				Log.Fatal($"Invalid Input for the backColor attribute:  {colorString}");
				throw new InvalidConfigurationException($"Invalid backColor attribute", typeof(XmlConfigurationParser).FullName);
			}



		}

		/// <summary>
		/// Each known child sets one feature flag, and only when its enabled attribute parses as a
		/// bool, so absent or invalid values keep the previous setting. Unknown child names are
		/// ignored.
		/// </summary>
		private void ParseApplicationFeaturesSection(XmlNode applicationNode)
		{
			foreach (XmlNode child in applicationNode.ChildNodes)
			{
				switch (child.LocalName)
				{
					case "reprogramming":
						Log.Debug("Parsing features/reprogramming");
						bool enable;
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableReprogramming = enable;
						}

						break;

					case "parameters":
						Log.Debug("Parsing features/parameters");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableParameters = enable;
						}

						break;

					case "dateTime":
						Log.Debug("Parsing features/dateTime");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableDateTime = enable;
						}

						break;

					case "liveData":
						Log.Debug("Parsing features/liveData");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableLiveData = enable;
						}

						break;

					case "messages":
						Log.Debug("Parsing features/messages");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableMessagesWindow = enable;
						}

						break;

					case "files":
						Log.Debug("Parsing features/files");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableFiles = enable;
						}

						break;

					case "dataLogging":
						Log.Debug("Parsing features/dataLogging");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableDataLogging = enable;
						}

						break;

					case "diagnostics":
						Log.Debug("Parsing features/diagnostics");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableControllerDiagnostics = enable;
						}

						break;

					case "multiConfig":
						Log.Debug("Parsing features/multiConfig");
						if (ParseApplicationFeatureNode(child, out enable))
						{
							_configuration.EnableMultipleConfigurations = enable;
						}

						break;
				}
			}
		}

		/// <summary>
		/// Returns true only when an enabled attribute parsed as bool. Without one it returns false
		/// with enabled left false. Any other attribute throws UnknownAttributeException.
		/// </summary>
		private bool ParseApplicationFeatureNode(XmlNode featureNode, out bool enabled)
		{
			enabled = false;
			bool enabledParsed = false;
			foreach (XmlAttribute attr in featureNode.Attributes)
			{
				switch (attr.LocalName)
				{
					case "enabled":
						enabledParsed = Boolean.TryParse(attr.Value, out enabled);
						break;

					default:
						throw new UnknownAttributeException(featureNode.LocalName, attr.LocalName, GetType().FullName);
				}
			}

			return enabledParsed;
		}

		/// <summary>
		/// wifi and usb are accepted without settings, and j1939 is read. Any other child throws,
		/// including comment nodes, since their LocalName is "#comment".
		/// </summary>
		private void ParseConnectionsSection(XmlNode connectionsRoot)
		{
			if (connectionsRoot.HasChildNodes)
			{
				foreach (XmlNode connectionTypeNode in connectionsRoot.ChildNodes)
				{
					switch (connectionTypeNode.LocalName)
					{
						case "wifi":
							break;

						case "usb":
							break;
						case "j1939":
							ParseJ1939ConnectionSettings(connectionTypeNode);
							break;

						default:
							throw new InvalidConfigurationException($"Unrecognized connection type: InvalidType", GetType().Name);
					}
				}
			}
		}

		/// <summary>
		/// ParsedConfiguration returns _configuration, so this writes into the same object. Other
		/// attributes, and enabled values that are not bool text, are ignored.
		/// </summary>
		private void ParseJ1939ConnectionSettings(XmlNode node)
		{
			if (node.Attributes != null)
			{
				foreach (XmlAttribute attribute in node.Attributes)
				{
					if (attribute.LocalName == "enabled" && Boolean.TryParse(attribute.Value, out var enableJ1939))
					{
						ParsedConfiguration.ConnectionSettings.EnableJ1939 = enableJ1939;
					}
				}
			}
		}

		/// <summary>
		/// Each page is appended in document order. Any child other than page throws.
		/// </summary>
		private void ParseDataPagesSection(XmlNode child)
		{
			DataPage definition = null;
			Log.Debug("ParseDataPagesSection");

			foreach (XmlNode dataPageNode in child.ChildNodes)
			{
				switch (dataPageNode.LocalName)
				{
					case DataPageNode:
						definition = ParseDataPage(dataPageNode);
						if (definition != null)
						{
							Log.Debug($"Successfully parsed live data page definition {definition.Title}");
							_configuration.DataPages.Add(definition);
						}

						break;

					default:
						throw new InvalidConfigurationException($"Unexpected node of type {dataPageNode.LocalName} in data pages section", GetType().FullName);
				}
			}
		}


		/// <summary>
		/// The title attribute is optional; any other attribute throws. A page without a title is
		/// numbered from the pages already added, so a third page after two earlier ones becomes
		/// "Data Page 3". Children other than dataPoint throw with the child's name.
		/// </summary>
		private DataPage ParseDataPage(XmlNode pageNode)
		{
			DataPage definition = null;

			foreach (XmlAttribute attr in pageNode.Attributes)
			{
				switch (attr.LocalName)
				{
					case DataPageTitleAttribute:
						definition = new DataPage()
						{
							Title = attr.Value
						};

						Log.Debug($"ParseDataPage - title {attr.Value}");
						break;

					default:
						throw new UnknownAttributeException(DataPageNode, attr.LocalName, GetType().FullName);
				}
			}

			if (definition == null)
			{
				definition = new DataPage()
				{
					Title = $"Data Page {_configuration.DataPages.Count + 1}"
				};
			}

			if (pageNode.HasChildNodes)
			{
				foreach (XmlNode gridChildNode in pageNode.ChildNodes)
				{
					switch (gridChildNode.LocalName)
					{
						case DataPointNode:
							var param = ParseDataPointNode(gridChildNode);
							if (param != null)
							{
								definition.Parameters.Add(param);
							}

							break;

						default:
							throw new UnknownAttributeException(DataPageNode, gridChildNode.LocalName, GetType().FullName);
					}
				}
			}

			return definition;
		}

		/// <summary>
		/// Reads the point's id from an attribute named "parameter" and an optional label, which
		/// may stay null. Any other attribute throws. For example, parameter="abc" makes uint.Parse
		/// fail, the id becomes null, and the missing-identifier exception follows.
		/// </summary>
		private DataPoint ParseDataPointNode(XmlNode dataPointNode)
		{
			uint? id = null;
			string label = null;

			foreach (XmlAttribute attr in dataPointNode.Attributes)
			{
				switch (attr.LocalName)
				{
					// Reuses the ParameterNode constant, whose text "parameter" is also this
					// attribute's name.
					case ParameterNode:
						try
						{
							id = uint.Parse(attr.Value);
						}
						catch (Exception)
						{
							id = null;
						}

						break;

					case "label":
						label = attr.Value;
						break;

					default:
						throw new InvalidConfigurationException($"Unexpected attribute of type {attr.LocalName} in dataPoint definition", GetType().FullName);
				}
			}

			if (!id.HasValue)
				throw new InvalidConfigurationException($"Missing parameter identifier in dataPoint definition", typeof(XmlConfigurationParser).FullName);

			return new DataPoint
			{
				Name = label,
				Id = id.Value
			};
		}

	    /// <summary>
	    /// Parses the data logging section and sets the ParsedConfiguration.DataLoggings to form the data logging ID's
	    /// </summary>
	    /// <param name="child"></param>
	    private void ParseDataLoggingSection(XmlNode child)
	    {
	        Log.Debug("ParseDataLoggingSection");

            List<DataLoggingId> dataLoggingIds = new List<DataLoggingId>();

            // Every child element becomes one entry; comments and text are skipped. Absent
            // attributes leave the matching field null. The finished list replaces any previous
            // data logging list.
            foreach (XmlNode childElement in child.ChildNodes)
		    {
                if (childElement.NodeType != XmlNodeType.Element)
                    continue;

                DataLoggingId dataLoggingId = new DataLoggingId();

                dataLoggingId.Option = childElement.Attributes["option"]?.InnerText;
                dataLoggingId.latitudeId = childElement.Attributes["latitude"]?.InnerText;
                dataLoggingId.longitudeId = childElement.Attributes["longitude"]?.InnerText;
                dataLoggingId.speedOverGroundId = childElement.Attributes["SOG"]?.InnerText;

                dataLoggingIds.Add(dataLoggingId);
            }

	        _configuration.DataLogging = dataLoggingIds;
		}

		/// <summary>
		/// Returns the configuration once it has been successfully parsed
		/// </summary>
		public LegacyApplicationConfiguration ParsedConfiguration
		{
			get
			{
				return _configuration;
			}
		}
	}
}
