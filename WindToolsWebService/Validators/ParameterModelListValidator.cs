/*
 * Rejects an empty list of ParameterModel items: a Count of zero fails with a message asking the
 * user to select parameters.
 */
using FluentValidation;
using System.Collections.Generic;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class ParameterModelListValidator : AbstractValidator<List<ParameterModel>>
    {
        public ParameterModelListValidator()
        {
            RuleFor(request => request.Count)
                .NotEqual(0)
                .WithMessage("You must select one or more parameters.");
        }
    }
}
