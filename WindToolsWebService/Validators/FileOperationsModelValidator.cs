/*
 * Requires a non-empty FileName and returns FluentValidation's own result, with no conversion to
 * Nancy's format.
 */
using FluentValidation;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class FileOperationsModelValidator : AbstractValidator<FileOperationsModel>
    {
        public FileOperationsModelValidator()
        {
            RuleFor(request => request.FileName)
                .NotEmpty().WithMessage("You must include the 'FileName' as a parameter");
        }
    }
}
