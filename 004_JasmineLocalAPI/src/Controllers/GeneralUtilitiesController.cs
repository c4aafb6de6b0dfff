using Microsoft.AspNetCore.Mvc;

using Microsoft.Data.SqlClient;
using JasmineLocalAPI.Helpers;
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// GeneralUtilitiesController
    /// 
    /// Endpoints : /api/GetApiStatus, /api/GetServerTime, /api/GetServerHealth
    /// Purpose   : Side App to Troubleshoot the API
    ///             Location that has Basic Server Information that can be used if the server is application is not built to handle it.
    ///             Timestamps in UTC. Always
    /// </summary>
    public class GeneralUtilitiesController : BaseApiController
    {
        /// <summary>Returns status of the API</summary>
        /// <response code="200">API Status + Timestamp</response>
        /// <response code="500">Server error</response>
        [HttpGet("GetApiStatus")]
        [ProducesResponseType(typeof(object), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public IActionResult GetApiStatus()
        {
            try
            {
                return Ok(new
                {
                    status    = "Healthy",
                    timestamp = DateTime.UtcNow
                });
            }
            catch (Exception ex)
            {
                // Logs the full exception, including the stack trace, before it is turned into a
                // 500 response.
                DebugHelper.Print($"CRITICAL ERROR in GetApiStatus: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>Returns current server time in UTC</summary>
        /// <response code="200">Server Time (ISO 8601 + Unix Timestamp)</response>
        /// <response code="500">Server error</response>
        [HttpGet("GetServerTime")]
        [ProducesResponseType(typeof(ServerTimeDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public IActionResult GetServerTime()
        {
            try
            {
                // UtcNow has Kind Utc, so "o" formatting ends in Z and the DateTimeOffset gets a
                // zero offset; for example, 1970-01-01T00:00:10Z gives Unix seconds 10.
                DateTime timestampUtc = DateTime.UtcNow;

                // Both fields come from the one reading taken above, so the ISO text and the Unix
                // seconds always describe the same instant.
                ServerTimeDto response = new ServerTimeDto
                {
                    Server_Time_UTC  = timestampUtc.ToString("o"),
                    Server_Time_Unix = new DateTimeOffset(timestampUtc).ToUnixTimeSeconds()
                };

                return Ok(response);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetServerTime: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>Validates API server and database connectivity</summary>
        /// <response code="200">API and Database reachable</response>
        /// <response code="500">Server error with diagnostic detail</response>
        [HttpGet("GetServerHealth")]
        [ProducesResponseType(typeof(ServerHealthDto), StatusCodes.Status200OK)]
        [ProducesResponseType(typeof(ProblemDetails), StatusCodes.Status500InternalServerError)]
        public IActionResult GetServerHealth()
        {
            try
            {
                // The status fields are filled in before the check runs; they are only returned if
                // every database step below succeeds.
                ServerHealthDto health = new ServerHealthDto
                {
                    Status     = "Healthy",
                    ServerTime = DateTime.UtcNow,
                    Database   = "Connected"
                };

                // Database connectivity check
                using (SqlConnection conn = DatabaseHelper.CreateConnection())
                {
                    // Open throws if the database cannot be reached, so control jumps to the catch
                    // and the caller gets a server error instead of the "Connected" status set
                    // above.
                    conn.Open();
                    using (SqlCommand cmd = new SqlCommand("SELECT DB_NAME()", conn))
                    {
                        object? dbName = cmd.ExecuteScalar();
                        // ExecuteScalar can return null or DBNull, so DatabaseName may come back
                        // null or empty rather than throwing.
                        health.DatabaseName = dbName?.ToString();
                    }
                    // The using block would close the connection anyway; closing here just ends it
                    // before the response is built.
                    conn.Close();
                }

                return Ok(health);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetServerHealth: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }
    }
}
