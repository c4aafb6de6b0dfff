/*
 * Carries a driver's numeric identifier and the name shown for them.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class DriverDto
{
    public long Driver_ID { get; set; }
    public string Displayed_Name { get; set; } = string.Empty;
}
