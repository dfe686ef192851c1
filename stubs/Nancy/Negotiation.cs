// Stand-in for the Nancy web framework (no registry serves it): negotiated responses and turning route results into responses.
using System.IO;
using System.Text;
using Nancy.Json;
using Newtonsoft.Json;

namespace Nancy.Responses.Negotiation
{
    /// <summary>
    /// A response still to be made from a model, a status code and a content type.
    /// </summary>
    public class Negotiator
    {
        /// <summary>
        /// Starts a negotiated response for a request.
        /// </summary>
        public Negotiator(NancyContext context)
        {
            Context = context;
        }

        internal NancyContext Context { get; }

        internal object Model { get; private set; }

        internal HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        internal string ContentType { get; private set; } = "application/json; charset=utf-8";

        /// <summary>
        /// Sets the model sent as the JSON body.
        /// </summary>
        public Negotiator WithModel(object model)
        {
            Model = model;
            return this;
        }

        /// <summary>
        /// Sets the status code.
        /// </summary>
        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        /// <summary>
        /// Sets the Content-Type header.
        /// </summary>
        public Negotiator WithContentType(string contentType)
        {
            ContentType = contentType;
            return this;
        }
    }

    /// <summary>
    /// Turns what a route returned into a response.
    /// </summary>
    public interface IResponseNegotiator
    {
        /// <summary>
        /// The response for a route result (a Response, a Negotiator, a status code, a string or any model).
        /// </summary>
        Response NegotiateResponse(object routeResult, NancyContext context);
    }

    /// <summary>
    /// The negotiator used unless another is registered: models go out as JSON through the container's <see cref="JsonSerializer"/>.
    /// </summary>
    public class DefaultResponseNegotiator : IResponseNegotiator
    {
        private readonly JsonSerializer _serializer;

        /// <summary>
        /// Creates the negotiator with the serializer for models.
        /// </summary>
        public DefaultResponseNegotiator(JsonSerializer serializer)
        {
            _serializer = serializer;
        }

        /// <inheritdoc />
        public Response NegotiateResponse(object routeResult, NancyContext context)
        {
            switch (routeResult)
            {
                case Response response:
                    return response;
                case Negotiator negotiator:
                    var negotiated = JsonResponses.Create(_serializer, negotiator.Model, negotiator.StatusCode);
                    negotiated.ContentType = negotiator.ContentType;
                    return negotiated;
                case HttpStatusCode statusCode:
                    return new Response { StatusCode = statusCode };
                case string text:
                    byte[] bytes = Encoding.UTF8.GetBytes(text);
                    return new Response { ContentType = "text/html; charset=utf-8", Contents = stream => stream.Write(bytes, 0, bytes.Length) };
                default:
                    return JsonResponses.Create(_serializer, routeResult, HttpStatusCode.OK);
            }
        }
    }
}

namespace Nancy.Json
{
    /// <summary>
    /// Builds JSON responses.
    /// </summary>
    internal static class JsonResponses
    {
        /// <summary>
        /// A JSON response with the serialized model, or with no body when the model is null.
        /// </summary>
        internal static Response Create(JsonSerializer serializer, object model, HttpStatusCode statusCode)
        {
            var response = new Response { StatusCode = statusCode, ContentType = "application/json; charset=utf-8" };
            if (model != null)
            {
                var buffer = new MemoryStream();
                using (var writer = new StreamWriter(buffer, new UTF8Encoding(false), 4096, true))
                {
                    serializer.Serialize(writer, model);
                }
                byte[] json = buffer.ToArray();
                response.Contents = stream => stream.Write(json, 0, json.Length);
            }
            return response;
        }
    }
}
