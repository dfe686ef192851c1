/*
 * Exercises the shared running service over HTTP: its page and version, a log-level round trip,
 * and the error body it returns for an unknown device and for an exception thrown inside a route.
 */
using System.Collections.Generic;
using System.Net;
using System.Text;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WindToolsService.Tests
{
    /// <summary>
    /// The running service: its page, version, log level and error answers.
    /// </summary>
    [Collection(WebCollection.Name)]
    public class ServiceTests
    {
        private readonly WebFixture _web;

        public ServiceTests(WebFixture web)
        {
            _web = web;
        }

        [Fact]
        public void PageAndVersionAnswer()
        {
            var page = _web.Get("");
            Assert.Equal(HttpStatusCode.OK, page.Status);
            Assert.Contains("<html", page.Body);
            Assert.Equal("WindTools Service", (string)JObject.Parse(_web.Get("api-v1/version").Body)["Title"]);
        }

        [Fact]
        public void LogLevelIsReadAndChanged()
        {
            // The new level is posted and then read back from the same route.
            Assert.Equal(HttpStatusCode.OK, _web.Post("api-v1/log-level", new { LogLevel = "Error" }).Status);
            Assert.Equal("Error", (string)JObject.Parse(_web.Get("api-v1/log-level").Body)["LogLevel"]);
            // The level is put back to Warning, which the fixture started with, so later tests on
            // the shared service log as before.
            _web.Post("api-v1/log-level", new { LogLevel = "Warning" });
        }

        [Fact]
        public void UnknownDeviceAndThrownExceptionAnswerWithAnErrorModel()
        {
            // None of this device's fields match a connected device, so the route answers 400 with
            // the message below.
            var unknown = _web.Post("api-v1/terminal", new { SerialNumber = "NO-SUCH", DeviceName = "None", ConnectionType = "TCP" });
            Assert.Equal(HttpStatusCode.BadRequest, unknown.Status);
            Assert.Equal("Device can not be found", (string)JObject.Parse(unknown.Body)["errorMessage"]);

            // An import whose content is JSON null reaches the controller unchecked and throws.
            var thrown = _web.PostFiles("api-v1/parameters/import", new Dictionary<string, byte[]> { ["values.json"] = Encoding.UTF8.GetBytes("null") });
            Assert.Equal(HttpStatusCode.InternalServerError, thrown.Status);
            // The body's statusCode repeats the HTTP status, so a client can read the failure from
            // the JSON alone.
            Assert.Equal(500, (int)JObject.Parse(thrown.Body)["statusCode"]);
        }
    }
}
