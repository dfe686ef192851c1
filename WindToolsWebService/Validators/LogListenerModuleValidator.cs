/*
 * Checks a GetEventLogsModel: the device serial number must be present, the timestamp present and
 * parseable, and the connection type a defined, non-default enum value. Failures are returned in
 * Nancy's format.
 */
using FluentValidation;
using Nancy.Validation;
using System;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class LogListenerModuleValidator : AbstractValidator<GetEventLogsModel>
    {
        public LogListenerModuleValidator()
        {
            RuleFor(request => request.DeviceId.SerialNumber)
                .NotEmpty()
                .WithMessage("You must include the 'SerialNumber' as a parameter");

            RuleFor(request => request.TimeStamp)
                .NotEmpty()
                .WithMessage("You must include the 'TimeStamp' as a parameter");

            // TryParse uses the current culture and accepts many formats, not only the one named
            // in the message; an empty timestamp fails both this rule and the one above.
            RuleFor(request => request.TimeStamp)
                .Must(x => TimeStampValidator(x))
                .WithMessage("Timestamp must be in valid format yyyy-MM-ddTHH:mm:ss.fffffffZ");

            RuleFor(request => request.DeviceId.ConnectionType)
                .IsInEnum()
                .WithMessage("Invalid 'ConnectionType'");

            // IsInEnum accepts the default value when it is a defined member, so this rule is the
            // one that rejects it.
            RuleFor(request => request.DeviceId.ConnectionType)
                .Must(x => x != default(RenviRio.Communication.DeviceConnectionType))
                .WithMessage("Invalid 'ConnectionType'");
        }

        private bool TimeStampValidator(string timeStamp)
        {
            DateTime dateTimeResult;
            return DateTime.TryParse(timeStamp, out dateTimeResult);
        }

        public ModelValidationResult Validate(GetEventLogsModel instance)
        {
            return ValidationConverter.ConvertValidation(base.Validate(instance));
        }
    }
}
