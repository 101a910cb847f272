using System.Net;
using System.Text.Json;

using Microsoft.AspNetCore.Mvc;

using Obnonia.ApiConnector.Optimizely.Common.Validation;

namespace Obnonia.ApiConnector.Optimizely.Common;

public class BaseController : Controller
{
    protected static IActionResult CreateSuccessJson<T>(T objectToSerialize)
    {
        var result = CreateActionResult(HttpStatusCode.OK, objectToSerialize);

        return result;
    }

    protected static IActionResult CreateValidationErrorJson(ValidationModel validationModel)
    {
        var result = CreateActionResult(HttpStatusCode.BadRequest, validationModel);

        return result;
    }

    private static IActionResult CreateActionResult<T>(HttpStatusCode statusCode, T objectToSerialize)
    {
        JsonSerializerOptions settings = new JsonSerializerOptions(JsonSerializerDefaults.Web)
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase
        };

        string serializedData = JsonSerializer.Serialize(objectToSerialize, settings);

        var result = new ContentResult
        {
            StatusCode = (int)statusCode,
            ContentType = "application/json",
            Content = serializedData
        };

        return result;
    }
}
