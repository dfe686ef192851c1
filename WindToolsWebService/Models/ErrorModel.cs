/*
 * Body returned for failed requests, pairing the request URL and HTTP status with a readable
 * message and a field for full exception text.
 */
using Nancy;

namespace WindToolsWebService.Models
{
    public class ErrorModel
    {
        public string Url { get; set; }
        public HttpStatusCode StatusCode { get; set; }
        public string ErrorMessage { get; set; }
        public string FullException { get; set; }
    }
}
