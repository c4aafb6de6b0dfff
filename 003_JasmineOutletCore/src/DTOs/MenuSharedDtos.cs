/*
 * Defines the menu catalogue shapes: menus, categories, items with pricing, media, origin and
 * nutrition data, and the link rows that place items in categories.
 */
namespace Jasmine.Outlet.Core.DTOs;

/// <summary>
/// A menu with a flag marking the default one.
/// </summary>
public class MenuDto
{
    public long Menu_ID { get; set; }
    public string Display_Name { get; set; } = string.Empty;
    public bool IsDefault { get; set; }
}

public class MenuCategoryDto
{
    public long Category_ID { get; set; }
    public string Category_Name_PL { get; set; } = string.Empty;
    public string Category_Name_SL { get; set; } = string.Empty;
    public long Display_Order { get; set; }
    public bool IsActive { get; set; }
    public bool Show_Image { get; set; }
    public string? Image_URL { get; set; }
    public string? Image_FileName { get; set; }
}

/// <summary>
/// Full catalogue record for one item, with account links, pricing, promotion, media, origin and
/// nutrition fields.
/// </summary>
public class MenuItemCatalogDto
{
    public long Item_ID { get; set; }
    public string Category_Kind { get; set; } = string.Empty;
    public string Item_Name_PL { get; set; } = string.Empty;
    public string Item_Name_SL { get; set; } = string.Empty;
    public long Revenue_Account { get; set; }
    public long Cost_Account { get; set; }
    /// <summary>
    /// Nullable, so an item can exist with no kitchen station assigned.
    /// </summary>
    public long? Station_ID { get; set; }
    public bool IsActive { get; set; }
    public bool Show_New_Meal { get; set; }
    public bool Show_Special { get; set; }
    public string? Item_Desc_PL { get; set; }
    public string? Item_Desc_SL { get; set; }
    public int Preparation_Period { get; set; }
    public decimal Price { get; set; }
    public decimal Cost { get; set; }
    /// <summary>
    /// The two promotion prices mirror Price and Taxed_Price, and Under_Promotion flags the item as
    /// promoted.
    /// </summary>
    public decimal Taxed_Price { get; set; }
    public bool Under_Promotion { get; set; }
    public decimal Promotion_Price { get; set; }
    public decimal Promotion_Taxed_Price { get; set; }
    /// <summary>
    /// Each media kind pairs a show flag with an optional file name and URL.
    /// </summary>
    public bool Show_Image { get; set; }
    public string? Image_FileName { get; set; }
    public string? Image_URL { get; set; }
    public bool Show_Video { get; set; }
    public string? Video_FileName { get; set; }
    public string? Video_URL { get; set; }
    public bool Dinein_Only { get; set; }
    public bool Show_Meat_Origin { get; set; }
    public string? Meat_Origin_PL { get; set; }
    public string? Meat_Origin_SL { get; set; }
    /// <summary>
    /// The nutrition values below are plain decimals paired with this flag.
    /// </summary>
    public bool Show_Nutrition_Values { get; set; }
    public decimal Calories { get; set; }
    public decimal Total_Fat { get; set; }
    public decimal Saturated_Fat { get; set; }
    public decimal Cholesterol { get; set; }
    public decimal Sodium { get; set; }
    public decimal Carbonhydrates { get; set; }
    public decimal Sugars { get; set; }
    public decimal Fiber { get; set; }
    public decimal Protein { get; set; }
    public bool Allow_Open_Price { get; set; }
}

/// <summary>
/// Link row for the many-to-many relation between categories and items; Display_Order ranks the
/// item within its category.
/// </summary>
public class MenuItemInCategoryDto
{
    public long Category_ID { get; set; }
    public long Item_ID { get; set; }
    public long Display_Order { get; set; }
}
