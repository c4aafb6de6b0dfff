/*
 * Defines tags by code and kind with two descriptions, and a per-item tag row that repeats those
 * tag fields next to the item identifier.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class AppTagDto
{
    public string Tag_Code { get; set; } = string.Empty;
    public string Tag_Kind { get; set; } = string.Empty;
    public string Tag_Description_PL { get; set; } = string.Empty;
    public string Tag_Description_SL { get; set; } = string.Empty;
}

public class MenuItemTagDto
{
    public long Item_ID { get; set; }
    public string Tag_Code { get; set; } = string.Empty;
    public string Tag_Kind { get; set; } = string.Empty;
    public string Tag_Description_PL { get; set; } = string.Empty;
    public string Tag_Description_SL { get; set; } = string.Empty;
}
