/*
 * Wraps a single order count returned for the kitchen display.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class KdsOrderCountDto
{
    public int Qty { get; set; }
}
