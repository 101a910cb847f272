/*
 * Gives controllers two helpers that serialize a value to JSON by hand and wrap it in a
 * ContentResult: status 200 for any success payload and 400 for a ValidationModel. Both go through
 * CreateActionResult, which builds new serializer options on each call.
 */
using System.Net;
using System.Text.Json;

using Microsoft.AspNetCore.Mvc;

using Obnonia.ApiConnector.Optimizely.Common.Validation;

namespace Obnonia.ApiConnector.Optimizely.Common;

public class BaseController : Controller
{
    protected static IActionResult CreateSuccessJson<T>(T objectToSerialize)
    {
        return CreateActionResult(HttpStatusCode.OK, objectToSerialize);
    }

    protected static IActionResult CreateValidationErrorJson(ValidationModel validationModel)
    {
        return CreateActionResult(HttpStatusCode.BadRequest, validationModel);
    }

    private static IActionResult CreateActionResult<T>(HttpStatusCode statusCode, T objectToSerialize)
    {
        // Web defaults already use camel case; setting the policy again keeps the naming explicit
        // here.
        JsonSerializerOptions settings = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        string serializedData = JsonSerializer.Serialize(objectToSerialize, settings);

        return new ContentResult
        {
            StatusCode = (int)statusCode,
            ContentType = "application/json",
            Content = serializedData
        };
    }
}
