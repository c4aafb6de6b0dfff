/*
 * Result of a kitchen action: a status that defaults to "OK", an affected count and a message.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class KdsActionResultDto
{
    public string Status { get; set; } = "OK";
    public int AffectedCount { get; set; }
    public string Message { get; set; } = string.Empty;
}
