/*
 * Checks the path that legacy XML configuration files take through the service.
 * XmlConfigurationParser reads a file into ParsedConfiguration, AppConfigConverter.FromLegacy
 * turns that into an ApplicationConfiguration, AppConfigFactory validates it, and the result is
 * written as JSON and loaded again by file name. The first test follows this whole path from the
 * sample.jcf data file and compares the reloaded window title, feature flags, category tree and
 * parameter descriptions. The other tests cover the exact messages of
 * InvalidConfigurationException for malformed XML, struct parameters and a commented data-logging
 * section, and the refusal of a configuration that has no name. Each test builds its own parser,
 * so the tests share no state.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using PriraRen.Converter;
using PriraRen.Parameters;
using PriraRen.Parser;
using RenviRio.Parameters;
using WindToolsService.Common;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// Legacy .jcf files parsed and converted as ConfigurationController.ConvertConfigFromLegacy does.
    /// </summary>
    public class LegacyConfigurationTests
    {
        [Fact]
        public void SampleConvertsToConfigurationThatValidatesAndLoadsAgain()
        {
            var parser = new XmlConfigurationParser();
            // The sample is read from a Data folder under the test output directory, so it must be
            // copied there at build. The stream is closed before any assertion, and the parser
            // keeps its result in ParsedConfiguration.
            using (var stream = File.OpenRead(Path.Combine(AppContext.BaseDirectory, "Data", "sample.jcf")))
            {
                parser.Parse(stream);
            }
            Assert.NotNull(parser.ParsedConfiguration.Logo);
            // The colours are compared by ToArgb because System.Drawing.Color equality also
            // compares the colour's name and kind, not just its channels.
            Assert.Equal(Color.FromArgb(10, 20, 30).ToArgb(), parser.ParsedConfiguration.LogoBackColor.ToArgb());

            var converted = new ApplicationConfiguration();
            // FromLegacy reports success as its return value and fills converted through the ref
            // argument. Validation only means something once this returns true.
            Assert.True(AppConfigConverter.FromLegacy(parser.ParsedConfiguration, ref converted));
            Assert.Equal(AppConfigResultCode.Success, AppConfigFactory.ValidateConfig(converted).ResultCode);

            // Saved as the controller saves it, then loaded and validated by the factory.
            var folder = Directory.CreateTempSubdirectory("legacy").FullName;
            try
            {
                var path = Path.Combine(folder, "Turbine_V1.2.3.json");
                // The JSON is written indented and with null properties left out. The factory must
                // therefore load a file in which absent properties stand for null.
                File.WriteAllText(path, JsonConvert.SerializeObject(converted, new JsonSerializerSettings { Formatting = Formatting.Indented, NullValueHandling = NullValueHandling.Ignore }));
                var loadResult = AppConfigFactory.GetAppConfigByFileName(path, out var loaded);
                Assert.Equal(AppConfigResultCode.Success, loadResult.ResultCode);

                // A single tuple comparison checks four fields at once and shows all of them if
                // the assertion fails.
                Assert.Equal(("Turbine Tool", false, false, true), (loaded.WindowTitle, loaded.Features.Reprogramming, loaded.DisableJ1939, loaded.Features.LiveData));
                // Each config is rendered as "Category/ParentCategory:ids". "LiveData/:" is a
                // category with no parent and no parameters. The comparison is ordered, so the
                // configs must keep this order through conversion, save and load.
                Assert.Equal(new[] { "Parameters/:1", "Motor/Parameters:2,3", "Protection/Motor:4,5", "LiveData/:", "Overview/LiveData:2,3" },
                    loaded.Configs.Select(c => $"{c.Category}/{c.ParentCategory}:{string.Join(",", c.Parameters.Select(p => p.Id))}"));

                // ToDictionary throws on a repeated key, so building it also proves that every
                // parameter id in the loaded file is unique.
                var byId = loaded.Parameters.ToDictionary(p => p.Description.ParameterId.Id, p => p.Description);
                Assert.Equal((ParameterType.String, typeof(string), 16u, "Serial number"), (byId[1].ParameterType, byId[1].ObjectType, byId[1].MaxLength.Value, byId[1].Description));
                Assert.Equal((ParameterType.Primitive, typeof(ushort), 10m, 3000m, "rpm"), (byId[2].ParameterType, byId[2].ObjectType, byId[2].MinValue.Value, byId[2].MaxValue.Value, byId[2].Units));
                // Parameter 3 is a scaled value: a short shown with one decimal place, limited to
                // -40 through 125.
                Assert.Equal((ParameterType.PrimitiveDouble, typeof(short), 1u, -40m, 125m), (byId[3].ParameterType, byId[3].ObjectType, byId[3].DecimalPlaces.Value, byId[3].MinValue.Value, byId[3].MaxValue.Value));
                Assert.Equal((typeof(bool), "Engaged", "Released"), (byId[4].ObjectType, byId[4].OnLabel, byId[4].OffLabel));
                // The allowed values are joined as Name=Value in their stored order, so
                // "Off=0,Auto=1" also checks the order.
                Assert.Equal((typeof(byte), "Off=0,Auto=1"), (byId[5].ObjectType, string.Join(",", byId[5].AllowedValues.Select(o => $"{o.Name}={o.Value}"))));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        [Theory]
        [InlineData("<other id=\"1\" />", "Missing root configuration node")]
        [InlineData("<controllerToolsConfiguration id=\"1\"><parameters><parameter name=\"X\" id=\"9\" type=\"Float\" /></parameters></controllerToolsConfiguration>", "Could not parse type value Float")]
        [InlineData("<controllerToolsConfiguration id=\"1\"><parameters><parameter name=\"X\" id=\"9\" type=\"Struct\"><element name=\"Y\" type=\"Struct\" /></parameter></parameters></controllerToolsConfiguration>", "Unsupported parameter type Struct")]
        [InlineData("<controllerToolsConfiguration id=\"1\"><parameters><parameter name=\"E\" id=\"9\" type=\"Enumeration\" baseType=\"Uint8\"><value name=\"A\" value=\"-1\" /></parameter></parameters></controllerToolsConfiguration>", "Failed to parse a numeric parameter when extracting the enumeration parameter value")]
        [InlineData("<controllerToolsConfiguration id=\"1\"><parameters><category name=\"C\"><parameter name=\"S\" id=\"9\" type=\"String\" minLength=\"5\" maxLength=\"2\" /></category></parameters></controllerToolsConfiguration>", "Invalid definition of parameter 9/S: MinimumLength cannot be greater than MaximumLength")]
        public void InvalidFileRaisesInvalidConfigurationExceptionWithItsMessage(string xml, string message)
        {
            var parser = new XmlConfigurationParser();

            // ThrowsAny also accepts types derived from InvalidConfigurationException. The message
            // must match exactly. The cases are a wrong root node, an unknown type, a struct
            // nested in a struct, a negative value for an unsigned 8-bit enumeration, and
            // minLength 5 above maxLength 2.
            var ex = Assert.ThrowsAny<InvalidConfigurationException>(() => parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml))));

            Assert.Equal(message, ex.Message);
        }

        [Fact]
        public void StructParameterAndCommentedDataLoggingSectionParse()
        {
            var xml = "<controllerToolsConfiguration id=\"1\"><parameters><parameter name=\"Gps\" id=\"9\" type=\"Struct\"><element name=\"Lat\" type=\"Int32\" /><element name=\"Fix\" type=\"Boolean\" /></parameter></parameters>"
                + "<dataLogging><!-- position --><log option=\"gps\" latitude=\"9\" /></dataLogging></controllerToolsConfiguration>";
            var parser = new XmlConfigurationParser();

            parser.Parse(new MemoryStream(Encoding.UTF8.GetBytes(xml)));

            // The struct parameter sits outside any category, yet it still ends up as the only
            // descriptor in the first group of ParsedConfiguration.Parameters.
            var gps = Assert.IsType<StructParameterDescriptor>(parser.ParsedConfiguration.Parameters[0].Parameters.Single());
            // Struct elements are numbered from 0 in document order, not by any attribute.
            Assert.Equal(new[] { "0:Lat", "1:Fix" }, gps.Elements.Select(e => $"{e.Id}:{e.Name}"));
            // The XML comment inside dataLogging produces no entry. Only the log element does, and
            // its latitude attribute becomes latitudeId.
            Assert.Equal("gps/9", string.Join(",", parser.ParsedConfiguration.DataLogging.Select(d => $"{d.Option}/{d.latitudeId}")));
        }

        [Fact]
        public void ConfigurationWithoutNameDoesNotConvert()
        {
            var appConfig = new ApplicationConfiguration();

            // A default LegacyApplicationConfiguration has no name. Conversion fails and leaves
            // the target's Name null rather than partly filled.
            Assert.False(AppConfigConverter.FromLegacy(new LegacyApplicationConfiguration(), ref appConfig));
            Assert.Null(appConfig.Name);
        }
    }
}
