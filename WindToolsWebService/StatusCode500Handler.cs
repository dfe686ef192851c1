/*
 * Builds a JSON ErrorModel for 500 responses from the exception that the bootstrapper's OnError
 * item stored in context.Items, and puts the negotiated result in place of the response.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Responses.Negotiation;
using System;
using WindToolsWebService.Models;

namespace WindToolsWebService
{
    public class StatusCode500Handler : IStatusCodeHandler
    {
        private readonly IResponseNegotiator _responseNegotiator;

        public StatusCode500Handler(IResponseNegotiator responseNegotiator)
        {
            _responseNegotiator = responseNegotiator;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.InternalServerError;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // Negotiate your response
            Negotiator negotiator = new Negotiator(context);
            // Stays null when no exception was stored, and the response is then negotiated with a
            // null model.
            ErrorModel error = null;
            if (context.Items.ContainsKey("OnErrorException"))
            {
                Exception ex = context.Items["OnErrorException"] as Exception;
                // Only an exact FluentValidation.ValidationException, not a subclass, changes the
                // status to BadRequest, which then goes into both the model and the response.
                if (ex.GetType() == typeof(FluentValidation.ValidationException))
                {
                    statusCode = HttpStatusCode.BadRequest;
                }
                error = new ErrorModel()
                {
                    ErrorMessage = ex.Message,
                    FullException = ex.ToString(),
                    Url = context.Request.Url,
                    StatusCode = statusCode
                };
            }
            // A ViewNotFoundException during negotiation leaves context.Response unchanged.
            try
            {
                negotiator.WithModel(error).WithStatusCode(statusCode).WithContentType("application/json");
                context.Response = _responseNegotiator.NegotiateResponse(negotiator, context);
            }
            catch (Nancy.ViewEngines.ViewNotFoundException) { }
        }
    }
}
