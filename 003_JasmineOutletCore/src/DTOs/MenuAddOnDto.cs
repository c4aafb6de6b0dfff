/*
 * Models menu add-ons, the sets they belong to, and each item's link to a modifier set with its
 * choice limits and messages.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class MenuAddOnDto
{
    public long AddOn_ID { get; set; }
    public string AddOn_Name_PL { get; set; } = string.Empty;
    public string AddOn_Name_SL { get; set; } = string.Empty;
    public long Display_Order { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
    public bool IsActive { get; set; }
}

/// <summary>
/// Pairs a set with an add-on by identifiers, one row per membership.
/// </summary>
public class MenuModifierInSetDto
{
    public long Set_ID { get; set; }
    public long AddOn_ID { get; set; }
}

/// <summary>
/// Joins an item to a modifier set; Display_Order ranks the set among that item's sets.
/// </summary>
public class MenuItemModifierSetDto
{
    public long Item_ID { get; set; }
    public long Set_ID { get; set; }
    public long Display_Order { get; set; }
    public string Set_Title { get; set; } = string.Empty;
    public int Min_Choice { get; set; }
    public int Max_Choice { get; set; }
    public string? Message_Waiter { get; set; }
    public string? Message_Customer_PL { get; set; }
    public string? Message_Customer_SL { get; set; }
}
