/*
 * Fetches OpenAPI schema documents from a web address through the REST schema service and checks
 * pasted schema content. Because of [ApiController], the body DTOs bind from JSON and invalid
 * models are rejected automatically. Both load actions convert YAML to JSON when the address ends
 * in .yaml or .yml. One returns the document as a JSON body, and the other returns it as escaped
 * plain text. Every exception in the actions is logged and turned into a 500 response carrying the
 * message and the exception text.
 */
using System.Text;
using System.Text.Json;
using Microsoft.AspNetCore.Authorization;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Extensions.Logging;
using Obnonia.ApiConnector.Optimizely.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common;
using Obnonia.ApiConnector.Optimizely.Core.Common.Utility;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Data;
using Obnonia.ApiConnector.Optimizely.Core.Features.RestSchema.Service;

namespace Obnonia.ApiConnector.Optimizely.Features.RestSchema;

[ApiController]
[Authorize(Policy = ApiConnectorUIConstants.AuthorizationPolicy)]
[Route("/obnonia.apiconnector.optimizely/api/v2/[controller]/[action]")]
public class RestSchemaController : BaseController
{
    private readonly IRestSchemaService _restSchemaService;
    private readonly ILogger<RestSchemaController> _logger;

    public RestSchemaController(IRestSchemaService restSchemaService, ILogger<RestSchemaController> logger)
    {
        _restSchemaService = restSchemaService;
        _logger = logger;
    }

    [HttpPost]
    public async Task<IActionResult> LoadFromUrl([FromBody] LoadRestSchemaFromUrlRequestDto requestDto)
    {
        try
        {
            // A blank address is rejected with a 400 before any remote request is made.
            if (string.IsNullOrWhiteSpace(requestDto.SchemaUrl))
            {
                return BadRequest("Schema URL is required");
            }

            var jsonContent = await _restSchemaService.LoadFromUrlAsync(requestDto.SchemaUrl,
                requestDto.AuthMethod, requestDto.AuthToken
            );

            // Check if URL ends with .yaml or .yml
            if (requestDto.SchemaUrl.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
                requestDto.SchemaUrl.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
            {
                jsonContent = jsonContent.ToJson();
            }

            // Content that is not valid JSON throws here, and the catch below turns it into a 500.
            var jsonDoc = JsonSerializer.Deserialize<JsonElement>(jsonContent);

            return Ok(jsonDoc);
        }
        catch (Exception ex)
        {
            return HandleException(ex, "Failed to import schema from URL");
        }
    }

    [HttpPost]
    public async Task<IActionResult> LoadFromUrlString([FromBody] LoadRestSchemaFromUrlRequestDto requestDto)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(requestDto.SchemaUrl))
            {
                return BadRequest("Schema URL is required");
            }

            var jsonContent = await _restSchemaService.LoadFromUrlAsync(requestDto.SchemaUrl,
                requestDto.AuthMethod, requestDto.AuthToken
            );

            // Check if URL ends with .yaml or .yml
            if (requestDto.SchemaUrl.EndsWith(".yaml", StringComparison.OrdinalIgnoreCase) ||
                requestDto.SchemaUrl.EndsWith(".yml", StringComparison.OrdinalIgnoreCase))
            {
                jsonContent = jsonContent.ToJson();
            }

            // JsonDocument holds pooled buffers, so the using statement releases them when the
            // method ends.
            using var jsonDoc = JsonDocument.Parse(jsonContent);
            // Backslashes are doubled first, because otherwise the backslashes added by the later
            // replacements would be doubled again. A newline becomes the two characters \n and a
            // quote becomes \", which gives the body of a JSON string literal without its
            // enclosing quotes.
            var jsonString = JsonSerializer.Serialize(jsonDoc, new JsonSerializerOptions { WriteIndented = true })
                .Replace("\\", "\\\\")
                .Replace("\r", "\\r")
                .Replace("\n", "\\n")
                .Replace("\t", "\\t")
                .Replace("\"", "\\\"");

            // The escaped text is sent as UTF-8 bytes with a text/plain content type, not as JSON.
            return new FileContentResult(Encoding.UTF8.GetBytes(jsonString), "text/plain");
        }
        catch (Exception ex)
        {
            return HandleException(ex, "Failed to import schema from URL");
        }
    }

    [HttpPost]
    public async Task<IActionResult> Validate([FromBody] ValidateSchemaRequestDto request)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(request.SchemaContent))
            {
                return BadRequest("Schema content is required");
            }

            // The service returns a tuple, which is passed on as IsValid and Errors in a 200 body
            // even when the schema is invalid.
            var (isValid, errorMessages) = await _restSchemaService.ValidateSchemaAsync(request.SchemaContent);

            return Ok(new { IsValid = isValid, Errors = errorMessages });
        }
        catch (Exception ex)
        {
            return HandleException(ex, "Failed to validate schema");
        }
    }

    private IActionResult HandleException(Exception ex, string message)
    {
        _logger.LogError(ex, message);
        // The client receives the exception's own message alongside the fixed message.
        return StatusCode(500, new { Message = message, Error = ex.Message });
    }

    private string GetCurrentUser()
    {
        return HttpContext?.User?.Identity?.Name ?? "System";
    }
}
