/*
 * Read shapes for menu data: menus, categories, item summaries, full item catalog records, and two
 * link rows. One link row places an item in a category at a display position, and the other pairs
 * a set ID with an add-on ID. Names and descriptions come in _PL/_SL pairs. Image and video
 * references are nullable file names and URLs, each next to a Show_ flag. None of the types has
 * attributes or behaviour.
 */
namespace JasmineLocalAPI.DTOs
{
    public class MenuDto
    {
        public long Menu_ID { get; set; }
        public string Display_Name { get; set; } = string.Empty;
        public bool IsDefault { get; set; }
    }

    /// <summary>
    /// Display_Order is a long, unlike the int used in RestaurantFeeDto. Image_URL and
    /// Image_FileName are null when no image is set.
    /// </summary>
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

    public class MenuItemSummaryDto
    {
        public long Item_ID { get; set; }
        public string Item_Name_PL { get; set; } = string.Empty;
        public string Item_Name_SL { get; set; } = string.Empty;
        public string Category_Kind { get; set; } = string.Empty;
        public bool IsActive { get; set; }
        public bool Allow_Open_Price { get; set; }
        public decimal Price { get; set; }
        public bool Show_Image { get; set; }
        public string? Image_FileName { get; set; }
        public string? Image_URL { get; set; }
    }

    /// <summary>
    /// The item record holds several separate price figures: base and taxed price, cost, and
    /// promotion and taxed promotion price. Under_Promotion is stored as its own flag, and nothing
    /// here derives one price value from another. The nutrition values are decimals that default to
    /// 0.
    /// </summary>
    public class MenuItemCatalogDto
    {
        public long Item_ID { get; set; }
        public string Item_Name_PL { get; set; } = string.Empty;
        public string Item_Name_SL { get; set; } = string.Empty;
        public long Revenue_Account { get; set; }
        public long Cost_Account { get; set; }
        public bool IsActive { get; set; }
        public bool Show_New_Meal { get; set; }
        public bool Show_Special { get; set; }
        public string? Item_Desc_PL { get; set; }
        public string? Item_Desc_SL { get; set; }
        public int Preparation_Period { get; set; }
        public decimal Price { get; set; }
        public decimal Cost { get; set; }
        public decimal Taxed_Price { get; set; }
        public bool Under_Promotion { get; set; }
        public decimal Promotion_Price { get; set; }
        public decimal Promotion_Taxed_Price { get; set; }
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
        public string Category_Kind { get; set; } = string.Empty;
    }

    /// <summary>
    /// Each instance places one item in one category at a display position.
    /// </summary>
    public class MenuItemInCategoryDto
    {
        public long Category_ID { get; set; }
        public long Item_ID { get; set; }
        public long Display_Order { get; set; }
    }

    /// <summary>
    /// Each instance pairs one Set_ID with one AddOn_ID and has no ordering field.
    /// </summary>
    public class MenuModifierInSetDto
    {
        public long Set_ID { get; set; }
        public long AddOn_ID { get; set; }
    }
}
