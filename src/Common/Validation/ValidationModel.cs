/*
 * Collects validation errors for a 400 response. From model state it keeps only entries marked
 * Invalid and turns each into a ValidationItemModel, and the other constructor wraps a single
 * property error.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Obnonia.ApiConnector.Optimizely.Common.Validation;

public sealed class ValidationModel
{
    public ValidationModel(ModelStateDictionary modelState)
    {
        Errors = modelState
            .Where(x => x.Value != null && x.Value.ValidationState == ModelValidationState.Invalid)
            .Select(x => new ValidationItemModel(x.Key, x.Value))
            .ToList();
    }

    public ValidationModel(string propertyName, string errorMessage)
    {
        Errors = new List<ValidationItemModel> { new ValidationItemModel(propertyName, errorMessage) };
    }

    public List<ValidationItemModel> Errors { get; set; }
}
