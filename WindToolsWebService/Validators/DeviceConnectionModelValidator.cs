/*
 * Requires a SerialNumber and a ConnectionType, and returns any failures as a Nancy
 * ModelValidationResult.
 */
using FluentValidation;
using RenviRio.Communication;
using Nancy.Validation;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class DeviceConnectionModelValidator : AbstractValidator<DeviceConnectionModel>
    {
        public DeviceConnectionModelValidator()
        {
            RuleFor(request => request.SerialNumber)
                .NotEmpty()
                .WithMessage("You must include the 'SerialNumber' as a parameter");

            // On an enum, NotEmpty fails only on the default value, while the next rule fails on
            // numbers that match no member, so the two rules cover different bad values.
            RuleFor(request => request.ConnectionType)
                .NotEmpty()
                .WithMessage("You must include 'ConnectionType' as a parameter");

            RuleFor(request => request.ConnectionType)
                .IsInEnum()
                .WithMessage("Invalid 'ConnectionType'");
        }

        public ModelValidationResult Validate(DeviceConnectionModel instance)
        {
            return ValidationConverter.ConvertValidation(base.Validate(instance));
        }
    }
}
