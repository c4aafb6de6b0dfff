/*
 * Holds a licence status check's result code and its description.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class LicenceStatusResultDto
{
    public string Code { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
}
