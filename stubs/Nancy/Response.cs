// Stand-in for the Nancy web framework (no registry serves it): responses, status codes, MIME types and stream responses.
using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Net.Http.Headers;

namespace Nancy
{
    /// <summary>
    /// HTTP status codes a route or a status code handler can answer with; any other code can be cast from its number.
    /// </summary>
    public enum HttpStatusCode
    {
        OK = 200,
        BadRequest = 400,
        NotFound = 404,
        InternalServerError = 500
    }

    /// <summary>
    /// A response to send: status code, content type, headers and a writer for the body.
    /// </summary>
    public class Response
    {
        /// <summary>
        /// The status code sent; 200 unless set.
        /// </summary>
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;

        /// <summary>
        /// The Content-Type header, or null for none.
        /// </summary>
        public string ContentType { get; set; }

        /// <summary>
        /// Extra response headers (names are case-insensitive).
        /// </summary>
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Writes the body to the response stream; writes nothing unless set.
        /// </summary>
        public Action<Stream> Contents { get; set; } = stream => { };
    }

    /// <summary>
    /// Fluent helpers that change a response and return it.
    /// </summary>
    public static class ResponseExtensions
    {
        /// <summary>
        /// Sets (or replaces) a response header.
        /// </summary>
        public static Response WithHeader(this Response response, string header, string value)
        {
            response.Headers[header] = value;
            return response;
        }

        /// <summary>
        /// Marks the response as a download named <paramref name="fileName"/> (Content-Disposition: attachment).
        /// </summary>
        public static Response AsAttachment(this Response response, string fileName)
        {
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(fileName);
            return response.WithHeader(HeaderNames.ContentDisposition, disposition.ToString());
        }
    }

    /// <summary>
    /// Maps file names to MIME types.
    /// </summary>
    public static class MimeTypes
    {
        private static readonly FileExtensionContentTypeProvider _provider = new FileExtensionContentTypeProvider();

        /// <summary>
        /// The MIME type for the file's extension, or application/octet-stream when it is unknown.
        /// </summary>
        public static string GetMimeType(string fileName)
        {
            return _provider.TryGetContentType(fileName ?? string.Empty, out string type) ? type : "application/octet-stream";
        }
    }
}

namespace Nancy.Responses
{
    /// <summary>
    /// A response whose body is copied from a stream opened only when the response is written; the stream is disposed afterwards.
    /// </summary>
    public class StreamResponse : Response
    {
        /// <summary>
        /// Creates the response from a stream factory and a content type.
        /// </summary>
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = output =>
            {
                using (Stream input = source())
                {
                    input.CopyTo(output);
                }
            };
        }
    }
}
