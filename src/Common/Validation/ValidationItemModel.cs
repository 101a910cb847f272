/*
 * Holds one property name and its error text for a validation response, either given directly or
 * joined from all model-state errors of that property.
 */
using Microsoft.AspNetCore.Mvc.ModelBinding;

namespace Obnonia.ApiConnector.Optimizely.Common.Validation;

public sealed class ValidationItemModel
{
    public ValidationItemModel(string propertyName, string errorMessage)
    {
        PropertyName = propertyName;
        ErrorMessage = errorMessage;
    }

    public ValidationItemModel(string propertyName, ModelStateEntry modelStateEntry)
    {
        PropertyName = propertyName;

        // A null entry gives an empty list, so ErrorMessage becomes an empty string.
        IEnumerable<string> messages = modelStateEntry?.Errors.Select(x => x.ErrorMessage) ?? new List<string>(0);
        ErrorMessage = string.Join(". ", messages); // eg "This field is required. Input string is not a valid time"
    }

    public string PropertyName { get; set; }

    public string ErrorMessage { get; set; }
}
