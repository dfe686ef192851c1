/*
 * Converts a FluentValidation result into Nancy's ModelValidationResult by grouping the errors by
 * property name and keeping their order.
 */
using FluentValidation.Results;
using Nancy.Validation;
using System.Collections.Generic;

namespace WindToolsWebService.Validators
{
    public static class ValidationConverter
    {
        public static ModelValidationResult ConvertValidation(ValidationResult validationResult)
        {
            var results = new Dictionary<string, IList<ModelValidationError>>();
            // For example, two failures on ConnectionType and one on SerialNumber give two keys,
            // holding lists of two and one. No errors give an empty dictionary, which Nancy treats
            // as valid.
            foreach (var result in validationResult.Errors)
            {
                var key = result.PropertyName;

                var error = new ModelValidationError(key, result.ErrorMessage);

                if (results.ContainsKey(key))
                {
                    results[key].Add(error);
                }
                else
                {
                    results.Add(key, new List<ModelValidationError>() { error });
                }
            }
            return new ModelValidationResult(results);
        }
    }
}
