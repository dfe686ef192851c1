/*
 * Requires a non-empty ConfigName and reports failures in Nancy's format.
 */
using FluentValidation;
using Nancy.Validation;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class ConfigurationModelValidator : AbstractValidator<ConfigurationModel>
    {
        public ConfigurationModelValidator()
        {
            RuleFor(request => request.ConfigName)
                .NotEmpty().WithMessage("You must include the 'ConfigName' as a parameter");
        }

        /// <summary>
        /// This has the same parameter as the base Validate and so hides it; callers typed as this
        /// class get Nancy's result.
        /// </summary>
        public ModelValidationResult Validate(ConfigurationModel instance)
        {
            return ValidationConverter.ConvertValidation(base.Validate(instance));
        }
    }
}
