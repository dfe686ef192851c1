/*
 * Rejects an empty list of FileOperationsModel items by requiring that Count is not zero, with a
 * message asking the user to select files.
 */
using FluentValidation;
using System.Collections.Generic;
using WindToolsWebService.Models;

namespace WindToolsWebService.Validators
{
    public class FileOperationsModelListValidator : AbstractValidator<List<FileOperationsModel>>
    {
        public FileOperationsModelListValidator()
        {
            RuleFor(request => request.Count)
                .NotEqual(0)
                .WithMessage("You must select one or more files.");
        }
    }
}
