/*
 * When ManuallyManageDevices is true, at least one of SerialDevices, TcpDevices or J1939Devices
 * must be given; when it is false, nothing is checked.
 */
using FluentValidation;
using Nancy.Validation;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class DeviceManagementModelValidator : AbstractValidator<DeviceManagementModel>
    {
        public DeviceManagementModelValidator()
        {
            // Each rule fires only when its own list and both other lists are null. With the flag
            // set and all three null, the result has three errors, one per property, and a single
            // non-null list clears all three.
            RuleFor(request => request.SerialDevices)
                .NotNull()
                .When(request => request.TcpDevices == null && request.J1939Devices == null && request.ManuallyManageDevices)
                .WithMessage("You must include the 'SerialDevices', 'TcpDevices' or 'J1939Devices' as a parameter");

            RuleFor(request => request.TcpDevices)
                .NotNull()
                .When(request => request.SerialDevices == null && request.J1939Devices == null && request.ManuallyManageDevices)
                .WithMessage("You must include the 'SerialDevices', 'TcpDevices' or 'J1939Devices'  as a parameter");

            RuleFor(request => request.J1939Devices)
                .NotNull()
                .When(request => request.SerialDevices == null && request.TcpDevices == null && request.ManuallyManageDevices)
                .WithMessage("You must include the 'SerialDevices', 'TcpDevices' or 'J1939Devices' as a parameter");
        }

        /// <summary>
        /// Hides the base Validate so callers of this class get Nancy's result.
        /// </summary>
        public ModelValidationResult Validate(DeviceManagementModel instance)
        {
            return ValidationConverter.ConvertValidation(base.Validate(instance));
        }
    }
}
