/*
 * Builds ProblemDetails bodies with a fixed status and title, the given detail and the request
 * path as Instance, wrapped in the matching MVC result type. All three BadRequest overloads funnel
 * into BuildProblem, which differs from NotFound and ServerError only by the optional errors
 * extension.
 */
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using System.Collections.Generic;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Centralized helper to return standardized HTTP errors (ProblemDetails)
    /// across the entire codebase.
    /// </summary>
    public static class ApiResultHelper
    {
        public static IActionResult BadRequest(HttpContext context, string detail)
            => BuildProblem(context, detail, null);

        /// <summary>
        /// Wraps one field and its message in a dictionary, so the errors extension serializes as
        /// an object such as {"email": "Required"}.
        /// </summary>
        public static IActionResult BadRequest(HttpContext context, string detail, string fieldName, string error)
        {
            var errors = new Dictionary<string, string> { { fieldName, error } };
            return BuildProblem(context, detail, errors);
        }

        public static IActionResult BadRequest(HttpContext context, string detail, object errorData)
            => BuildProblem(context, detail, errorData);

        private static IActionResult BuildProblem(HttpContext context, string detail, object? errorData)
        {
            var problem = new ProblemDetails
            {
                Status = 400,
                Title = "Validation Error",
                Detail = detail,
                Instance = context.Request.Path
            };

            // When errorData is null, no errors key is written at all, rather than an empty or
            // null one.
            if (errorData != null)
            {
                problem.Extensions.Add("errors", errorData);
            }

            return new BadRequestObjectResult(problem);
        }

        public static IActionResult NotFound(HttpContext context, string detail)
        {
            var problem = new ProblemDetails
            {
                Status = 404,
                Title = "Resource Not Found",
                Detail = detail,
                Instance = context.Request.Path
            };
            return new NotFoundObjectResult(problem);
        }

        public static IActionResult ServerError(HttpContext context, System.Exception ex)
        {
            var problem = new ProblemDetails
            {
                Status = 500,
                Title = "Internal Server Error",
                Detail = ex.Message,
                Instance = context.Request.Path
            };
            // ObjectResult does not imply a status, so 500 is set explicitly to match the body;
            // Detail carries the exception's Message.
            return new ObjectResult(problem) { StatusCode = 500 };
        }
    }
}
