/*
 * Turns a 400 response caused by failed model validation into a JSON ErrorModel with the request
 * URL, the status, the validation result's text and all messages joined. Nancy calls Handle only
 * after HandlesStatusCode returns true, which here happens only for BadRequest.
 */
using Nancy;
using Nancy.ErrorHandling;
using Nancy.Responses.Negotiation;
using Nancy.Validation;
using System;
using System.Collections.Generic;
using WindToolsWebService.Models;

namespace WindToolsWebService
{
    public class StatusCode400Handler : IStatusCodeHandler
    {
        private readonly IResponseNegotiator _responseNegotiator;

        public StatusCode400Handler(IResponseNegotiator responseNegotiator)
        {
            _responseNegotiator = responseNegotiator;
        }

        public bool HandlesStatusCode(HttpStatusCode statusCode, NancyContext context)
        {
            return statusCode == HttpStatusCode.BadRequest;
        }

        public void Handle(HttpStatusCode statusCode, NancyContext context)
        {
            // Other 400 responses, such as ones a module sets directly, keep their original
            // response.
            if (!context.ModelValidationResult.IsValid)
            {
                var negotiator = new Negotiator(context);

                ErrorModel error = new ErrorModel();
                error.Url = context.Request.Url;
                error.StatusCode = statusCode;
                error.FullException = context.ModelValidationResult.ToString();

                foreach (KeyValuePair<string, IList<ModelValidationError>> keyValuePair in context.ModelValidationResult.Errors)
                {
                    foreach (ModelValidationError message in keyValuePair.Value)
                    {
                        // Each message is appended with a trailing space, so two errors "A" and
                        // "B" give "A B ".
                        error.ErrorMessage += string.Format(String.Format("{0} ", message));
                    }
                }

                // If negotiation throws ViewNotFoundException, context.Response is left as it was.
                try
                {
                    negotiator.WithModel(error).WithStatusCode(statusCode).WithContentType("application/json");
                    context.Response = _responseNegotiator.NegotiateResponse(negotiator, context);
                }
                catch (Nancy.ViewEngines.ViewNotFoundException) { }
            }
        }
    }
}
