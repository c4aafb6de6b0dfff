/*
 * Contract for checking a provided API key and returning an ApiKeyValidationResult.
 */
using Microsoft.Extensions.Options;

namespace JasmineLocalAPI.Helpers;

public interface IApiKeyValidationService
{
    ApiKeyValidationResult Validate(string providedKey);
}
