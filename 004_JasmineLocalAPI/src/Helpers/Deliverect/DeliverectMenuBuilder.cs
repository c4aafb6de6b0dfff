/*
 * Reads one restaurant's menu from the local SQL Server tables and turns it into a menu payload
 * plus its compact JSON text. The single public method runs fixed stages, each on its own
 * short-lived connection: it resolves which menu to use, loads categories, builds lookup maps of
 * links, loads items, then modifier sets, then add-ons. The maps must be filled before items and
 * sets are read, because those stages take their category, set and add-on references from them.
 * Items, sets and add-ons all go into one product list and refer to each other through prefixed
 * PLU strings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// Stateless apart from one constant, so concurrent calls share nothing but the configuration
    /// values they read.
    /// </summary>
    public static class DeliverectMenuBuilder
    {
        /// <summary>
        /// Prefix for relative image file names in FormatMediaUrl; absolute URLs stored in the
        /// database bypass it.
        /// </summary>
        private const string S3BucketBaseUrl = "https://media-bucket.example";

        /// <summary>
        /// Builds the Deliverect-ready menu payload dynamically by querying the local MSSQL Menu tables.
        /// Optionally applies live promotional item pricing based on start and end dates.
        /// </summary>
        public static async Task<(string status, string message, DeliverectMenuPayload payload, string jsonRaw, long menuId, int productsCount, int categoriesCount)> BuildMenuPayloadAsync(long? menuIdOverride = null, bool syncPromotionalPrices = true)
        {
            // Customer and restaurant IDs scope every query below, so a whole run only ever reads
            // rows for this one configured tenant.
            long customerId = AppConfig.Customer_ID;
            long restaurantId = AppConfig.Restaurant_ID;
            string locationId = AppConfig.Deliverect_Location_ID;
            string accountId = AppConfig.Deliverect_Account_ID;

            // Checked before any database work, so a blank location ends the call at once with a
            // null payload, an empty JSON string and zero counts.
            if (string.IsNullOrWhiteSpace(locationId))
            {
                return ("MissingLocation", "No Deliverect Location_ID configured in local settings.", null, string.Empty, 0, 0, 0);
            }

            // A null, zero or negative override counts as no override. A positive one is used as
            // given and not checked against Menus, so an unknown ID still reaches Success, with
            // empty category and product lists.
            long effectiveMenuId = menuIdOverride ?? 0;

            // 1. Resolve active Menu_ID
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();

                // Only runs when no usable override was given; the fallback below runs only if
                // this default lookup also found nothing.
                if (effectiveMenuId <= 0)
                {
                    // Fetch default menu
                    using var cmd = new SqlCommand(@"
                        SELECT TOP 1 Menu_ID 
                        FROM [dbo].[Menus] 
                        WHERE Customer_ID = @CustomerID 
                          AND Restaurant_ID = @RestaurantID 
                          AND isDefault = 1;", connection);
                    cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;

                    // ExecuteScalarAsync yields null when no row matches. Parsing through ToString
                    // accepts any numeric column type; a value that fails to parse leaves the ID
                    // at zero, so the fallback runs.
                    var result = await cmd.ExecuteScalarAsync();
                    if (result != null && long.TryParse(result.ToString(), out long parsedId))
                    {
                        effectiveMenuId = parsedId;
                    }
                }

                // Fallback: select the oldest available menu if no default menu exists
                if (effectiveMenuId <= 0)
                {
                    // Picks the lowest Menu_ID among the restaurant's menus, active or not, so a
                    // restaurant with any menu row always resolves to some menu.
                    using var fallbackCmd = new SqlCommand(@"
                        SELECT TOP 1 Menu_ID 
                        FROM [dbo].[Menus] 
                        WHERE Customer_ID = @CustomerID 
                          AND Restaurant_ID = @RestaurantID 
                        ORDER BY Menu_ID ASC;", connection);
                    fallbackCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    fallbackCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;

                    var result = await fallbackCmd.ExecuteScalarAsync();
                    if (result != null && long.TryParse(result.ToString(), out long parsedId))
                    {
                        effectiveMenuId = parsedId;
                    }
                }
            }

            // Reached when neither lookup returned a row, meaning the restaurant has no menus at
            // all.
            if (effectiveMenuId <= 0)
            {
                return ("MenuNotFound", "Could not resolve a default or active menu in local database.", null, string.Empty, 0, 0, 0);
            }

            var payload = new DeliverectMenuPayload
            {
                AccountId = accountId,
                LocationId = locationId
            };

            // 2. Load Categories
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // Only active categories are sent, in Display_Order order. Items may still list
                // IDs of inactive categories, because the link map in step 3 does not filter by
                // category state.
                using var cmd = new SqlCommand(@"
                    SELECT 
                        Category_ID,
                        Category_Name_PL,
                        Category_Name_SL,
                        Image_URL,
                        Show_Image,
                        Display_Order
                    FROM [dbo].[MenusCategories]
                    WHERE Customer_ID = @CustomerID 
                      AND Restaurant_ID = @RestaurantID 
                      AND Menu_ID = @MenuID 
                      AND isActive = 1
                    ORDER BY Display_Order ASC;", connection);
                cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Column lookups by name keep this code independent of the column order in the
                    // SELECT; only Category_ID is read without a null check and must be non-null.
                    long catId = reader.GetInt64(reader.GetOrdinal("Category_ID"));
                    string namePl = reader.IsDBNull(reader.GetOrdinal("Category_Name_PL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Category_Name_PL"));
                    string nameSl = reader.IsDBNull(reader.GetOrdinal("Category_Name_SL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Category_Name_SL"));
                    string rawImage = reader.IsDBNull(reader.GetOrdinal("Image_URL")) ? null : reader.GetString(reader.GetOrdinal("Image_URL"));
                    // A null Show_Image counts as false, so a category gets an image only when the
                    // flag is set and a file name is present.
                    bool showImage = !reader.IsDBNull(reader.GetOrdinal("Show_Image")) && reader.GetBoolean(reader.GetOrdinal("Show_Image"));
                    // Convert.ToInt32 accepts whichever integer or decimal type the column has; a
                    // null order becomes 0 and sorts with the lowest.
                    int displayOrder = reader.IsDBNull(reader.GetOrdinal("Display_Order")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("Display_Order")));

                    // The name falls back to the SL column only when the PL name is blank; if both
                    // are null the name is the empty string.
                    var c = new DeliverectCategoryDto
                    {
                        PosCategoryId = catId.ToString(),
                        Name = string.IsNullOrWhiteSpace(namePl) ? nameSl : namePl,
                        SortOrder = displayOrder,
                        ImageUrl = showImage && !string.IsNullOrWhiteSpace(rawImage) ? FormatMediaUrl(restaurantId, "CategoriesImages", rawImage) : null
                    };

                    // Translations
                    var catNameTranslations = new Dictionary<string, string>();
                    // The PL text is filed under key "en" and the SL text under "ar". A blank
                    // value adds no key, and with both blank the translation fields are left unset
                    // rather than set to an empty map.
                    if (!string.IsNullOrWhiteSpace(namePl)) catNameTranslations["en"] = namePl;
                    if (!string.IsNullOrWhiteSpace(nameSl)) catNameTranslations["ar"] = nameSl;
                    if (catNameTranslations.Count > 0)
                    {
                        c.NameTranslations = catNameTranslations;
                        // The same dictionary instance is shared by NameTranslations and the
                        // "name" entry, so changing one changes the other.
                        c.Translations = new Dictionary<string, Dictionary<string, string>>
                        {
                            { "name", catNameTranslations }
                        };
                    }

                    payload.Categories.Add(c);
                }
            }

            // 3. Load Relationships (Item to Category, Item to Set, Set to Add-On)
            var itemsCategoriesMap = new Dictionary<long, List<string>>();
            // Each map goes from a source ID to the references that source will carry. Items look
            // up the first, second and fourth maps; modifier sets look up the third. Lists keep
            // the order in which rows are read.
            var itemsModifierSetsMap = new Dictionary<long, List<string>>();
            var modifierSetsAddOnsMap = new Dictionary<long, List<string>>();
            var itemsTagsMap = new Dictionary<long, List<int>>();

            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();

                // Item to Categories
                using (var catCmd = new SqlCommand(@"
                    SELECT Item_ID, Category_ID
                    FROM [dbo].[MenusItemsInCategories]
                    WHERE Customer_ID = @CustomerID AND Restaurant_ID = @RestaurantID AND Menu_ID = @MenuID;", connection))
                {
                    // Every category link of the menu is loaded, including links for inactive or
                    // dine-in-only items; entries whose items step 4 skips are simply never looked
                    // up.
                    catCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    catCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                    catCmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                    using (var reader = await catCmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // An item in several categories gets one entry per row, for example
                            // rows (7,1) and (7,3) give item 7 the list "1","3".
                            long itemId = reader.GetInt64(0);
                            long categoryId = reader.GetInt64(1);
                            if (!itemsCategoriesMap.ContainsKey(itemId))
                                itemsCategoriesMap[itemId] = new List<string>();
                            itemsCategoriesMap[itemId].Add(categoryId.ToString());
                        }
                    }
                }

                // Item to Modifier Sets
                using (var setCmd = new SqlCommand(@"
                    SELECT ims.Item_ID, ims.Set_ID
                    FROM [dbo].[MenusItemsModifiersSets] ims
                    WHERE ims.Customer_ID = @CustomerID AND ims.Restaurant_ID = @RestaurantID AND ims.Menu_ID = @MenuID
                      AND EXISTS (SELECT 1 FROM [dbo].[MenusModifiersSets] s
                                  WHERE s.Customer_ID = ims.Customer_ID AND s.Restaurant_ID = ims.Restaurant_ID
                                    AND s.Menu_ID = ims.Menu_ID AND s.Set_ID = ims.Set_ID AND s.isActive = 1)
                    ORDER BY ims.Display_Order ASC;", connection))
                {
                    // Rows come back in Display_Order, so each item's SET_ references keep that
                    // order in the item's SubProducts.
                    setCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    setCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                    setCmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                    using (var reader = await setCmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            long itemId = reader.GetInt64(0);
                            long setId = reader.GetInt64(1);
                            if (!itemsModifierSetsMap.ContainsKey(itemId))
                                itemsModifierSetsMap[itemId] = new List<string>();
                            // The SET_ prefix must match the Plu given to modifier-set products in
                            // step 5, or the item's sub-product reference points at nothing; the
                            // query keeps only active sets, the ones step 5 emits.
                            itemsModifierSetsMap[itemId].Add($"SET_{setId}");
                        }
                    }
                }

                // Set to Add-Ons mapping
                using (var setAddonCmd = new SqlCommand(@"
                    SELECT mis.Set_ID, mis.AddOn_ID
                    FROM [dbo].[MenusModifiersInSets] mis
                    WHERE mis.Customer_ID = @CustomerID AND mis.Restaurant_ID = @RestaurantID AND mis.Menu_ID = @MenuID
                      AND EXISTS (SELECT 1 FROM [dbo].[MenusAddOns] a
                                  WHERE a.Customer_ID = mis.Customer_ID AND a.Restaurant_ID = mis.Restaurant_ID
                                    AND a.Menu_ID = mis.Menu_ID AND a.AddOn_ID = mis.AddOn_ID AND a.isActive = 1);", connection))
                {
                    // Only links to active add-ons are kept, the same add-ons step 6 emits; this
                    // query has no ORDER BY, so the order of add-ons inside a set is whatever the
                    // server returns.
                    setAddonCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    setAddonCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                    setAddonCmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                    using (var reader = await setAddonCmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            long setId = reader.GetInt64(0);
                            long addonId = reader.GetInt64(1);
                            if (!modifierSetsAddOnsMap.ContainsKey(setId))
                                modifierSetsAddOnsMap[setId] = new List<string>();
                            // The MOD_ prefix must match the Plu that step 6 gives add-on
                            // products, or the set points at a product that is not in the payload.
                            modifierSetsAddOnsMap[setId].Add($"MOD_{addonId}");
                        }
                    }
                }

                // Item to Tags mapping
                using (var tagCmd = new SqlCommand(@"
                    SELECT mt.Item_ID, t.Deliverect_Tag_ID
                    FROM [dbo].[MenusItemsTags] mt
                    INNER JOIN [dbo].[AppTags] t ON t.Tag_Code = mt.Tag_Code
                    WHERE mt.Customer_ID = @CustomerID
                      AND mt.Restaurant_ID = @RestaurantID
                      AND mt.Menu_ID = @MenuID
                      AND t.Deliverect_Tag_ID IS NOT NULL;", connection))
                {
                    tagCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                    tagCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                    tagCmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                    using (var reader = await tagCmd.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            long itemId = reader.GetInt64(0);
                            if (!reader.IsDBNull(1))
                            {
                                // The same tag reached through two tag codes is added once; for
                                // example tag IDs 5, 5, 9 become 5, 9.
                                int tagId = reader.GetInt32(1);
                                if (!itemsTagsMap.ContainsKey(itemId))
                                    itemsTagsMap[itemId] = new List<int>();
                                if (!itemsTagsMap[itemId].Contains(tagId))
                                    itemsTagsMap[itemId].Add(tagId);
                            }
                        }
                    }
                }
            }

            // 4. Load Items (MenusItems)
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // Inactive items are skipped, and so are items whose Dinein_Only flag is set; a
                // null flag counts as 0, so such an item is sent.
                using var itemCmd = new SqlCommand(@"
                    SELECT 
                        Item_ID,
                        Item_Name_PL,
                        Item_Name_SL,
                        Item_Desc_PL,
                        Item_Desc_SL,
                        Price,
                        Under_Promotion,
                        Promotion_Price,
                        Promotion_Start_Date,
                        Promotion_End_Date,
                        Selective_TAX_Percentage,
                        Image_URL,
                        Show_Image,
                        Calories,
                        Show_Nutrition_Values,
                        Total_Fat,
                        Saturated_Fat,
                        Cholesterol,
                        Sodium,
                        Carbonhydrates,
                        Sugars,
                        Fiber,
                        Protein
                    FROM [dbo].[MenusItems]
                    WHERE Customer_ID = @CustomerID 
                      AND Restaurant_ID = @RestaurantID 
                      AND Menu_ID = @MenuID 
                      AND isActive = 1
                      AND ISNULL(Dinein_Only, 0) = 0
                    ORDER BY Item_ID ASC;", connection);
                itemCmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                itemCmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                itemCmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                using var reader = await itemCmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    // Only Item_ID has no null guard and must be non-null; every other column has
                    // a default for null, as below.
                    long itemId = reader.GetInt64(reader.GetOrdinal("Item_ID"));
                    string namePl = reader.IsDBNull(reader.GetOrdinal("Item_Name_PL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Item_Name_PL"));
                    string nameSl = reader.IsDBNull(reader.GetOrdinal("Item_Name_SL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Item_Name_SL"));
                    string descPl = reader.IsDBNull(reader.GetOrdinal("Item_Desc_PL")) ? null : reader.GetString(reader.GetOrdinal("Item_Desc_PL"));
                    string descSl = reader.IsDBNull(reader.GetOrdinal("Item_Desc_SL")) ? null : reader.GetString(reader.GetOrdinal("Item_Desc_SL"));
                    decimal basePrice = reader.IsDBNull(reader.GetOrdinal("Price")) ? 0.0m : reader.GetDecimal(reader.GetOrdinal("Price"));

                    bool underPromotion = !reader.IsDBNull(reader.GetOrdinal("Under_Promotion")) && reader.GetBoolean(reader.GetOrdinal("Under_Promotion"));
                    // A null promotion price falls back to the base price, so a promotion with no
                    // price set leaves the price unchanged.
                    decimal promoPrice = reader.IsDBNull(reader.GetOrdinal("Promotion_Price")) ? basePrice : reader.GetDecimal(reader.GetOrdinal("Promotion_Price"));
                    DateTime? promoStart = reader.IsDBNull(reader.GetOrdinal("Promotion_Start_Date")) ? null : reader.GetDateTime(reader.GetOrdinal("Promotion_Start_Date"));
                    DateTime? promoEnd = reader.IsDBNull(reader.GetOrdinal("Promotion_End_Date")) ? null : reader.GetDateTime(reader.GetOrdinal("Promotion_End_Date"));

                    decimal taxPercent = reader.IsDBNull(reader.GetOrdinal("Selective_TAX_Percentage")) ? 0.0m : reader.GetDecimal(reader.GetOrdinal("Selective_TAX_Percentage"));
                    string rawImage = reader.IsDBNull(reader.GetOrdinal("Image_URL")) ? null : reader.GetString(reader.GetOrdinal("Image_URL"));
                    bool showImage = !reader.IsDBNull(reader.GetOrdinal("Show_Image")) && reader.GetBoolean(reader.GetOrdinal("Show_Image"));

                    decimal calories = reader.IsDBNull(reader.GetOrdinal("Calories")) ? 0.0m : reader.GetDecimal(reader.GetOrdinal("Calories"));
                    bool showNutrition = !reader.IsDBNull(reader.GetOrdinal("Show_Nutrition_Values")) && reader.GetBoolean(reader.GetOrdinal("Show_Nutrition_Values"));
                    // Nutrition values stay null when the column is null, so missing facts are
                    // passed on as absent rather than as zero.
                    decimal? totalFat = reader.IsDBNull(reader.GetOrdinal("Total_Fat")) ? null : reader.GetDecimal(reader.GetOrdinal("Total_Fat"));
                    decimal? saturatedFat = reader.IsDBNull(reader.GetOrdinal("Saturated_Fat")) ? null : reader.GetDecimal(reader.GetOrdinal("Saturated_Fat"));
                    decimal? cholesterol = reader.IsDBNull(reader.GetOrdinal("Cholesterol")) ? null : reader.GetDecimal(reader.GetOrdinal("Cholesterol"));
                    decimal? sodium = reader.IsDBNull(reader.GetOrdinal("Sodium")) ? null : reader.GetDecimal(reader.GetOrdinal("Sodium"));
                    decimal? carbs = reader.IsDBNull(reader.GetOrdinal("Carbonhydrates")) ? null : reader.GetDecimal(reader.GetOrdinal("Carbonhydrates"));
                    decimal? sugars = reader.IsDBNull(reader.GetOrdinal("Sugars")) ? null : reader.GetDecimal(reader.GetOrdinal("Sugars"));
                    decimal? fiber = reader.IsDBNull(reader.GetOrdinal("Fiber")) ? null : reader.GetDecimal(reader.GetOrdinal("Fiber"));
                    decimal? protein = reader.IsDBNull(reader.GetOrdinal("Protein")) ? null : reader.GetDecimal(reader.GetOrdinal("Protein"));

                    // Resolve promotional price dynamically
                    decimal effectivePrice = basePrice;
                    // The promotion price applies only when syncing is requested, the item is
                    // flagged and both dates exist. Both window ends are inclusive and compared to
                    // local server time. For example, with base 10.00, promotion 8.50 and now
                    // inside the window, the price becomes 8.50.
                    if (syncPromotionalPrices && underPromotion && promoStart.HasValue && promoEnd.HasValue)
                    {
                        DateTime now = DateTime.Now;
                        if (now >= promoStart.Value && now <= promoEnd.Value)
                        {
                            effectivePrice = promoPrice;
                        }
                    }

                    // Deliverect cents (multiply by 100)
                    int priceInCents = (int)Math.Round(effectivePrice * 100.0m, MidpointRounding.AwayFromZero);
                    // Prices are turned into whole cents with halves rounded away from zero, so
                    // 12.345 becomes 1234.5, then 1235. The tax percent is scaled by 1000 the same
                    // way, so 5.5 becomes 5500 and 15 becomes 15000, and one value fills all three
                    // tax fields.
                    int taxInDeliverect = (int)Math.Round(taxPercent * 1000.0m, MidpointRounding.AwayFromZero);

                    // An item in no category gets an empty list, while an item with no active
                    // modifier sets gets null SubProducts, so the two are serialized differently.
                    var p = new DeliverectProductDto
                    {
                        Plu = itemId.ToString(),
                        Name = string.IsNullOrWhiteSpace(namePl) ? nameSl : namePl,
                        Description = descPl,
                        ProductType = 1,
                        Price = priceInCents,
                        DeliveryTax = taxInDeliverect,
                        TakeawayTax = taxInDeliverect,
                        EatInTax = taxInDeliverect,
                        PosCategoryIds = itemsCategoriesMap.ContainsKey(itemId) ? itemsCategoriesMap[itemId] : new List<string>(),
                        SubProducts = itemsModifierSetsMap.ContainsKey(itemId) ? itemsModifierSetsMap[itemId] : null,
                        ImageUrl = showImage && !string.IsNullOrWhiteSpace(rawImage) ? FormatMediaUrl(restaurantId, "ItemsImages", rawImage) : null
                    };

                    // Populate Product Tags
                    if (itemsTagsMap.TryGetValue(itemId, out var tags) && tags.Count > 0)
                    {
                        // The list object from the map is assigned directly, so the product holds
                        // the same instance the map does.
                        p.ProductTags = tags;
                    }

                    // Add nutritional facts
                    if (calories > 0)
                    {
                        // Calories are sent only when positive, rounded half away from zero; 245.5
                        // becomes 246, and a null or zero value leaves Calories unset.
                        p.Calories = (int)Math.Round(calories, MidpointRounding.AwayFromZero);
                    }
                    // The block is built whenever the flag is on, even if every value inside it is
                    // null.
                    if (showNutrition)
                    {
                        p.NutritionalInfo = new DeliverectNutritionalInfoDto
                        {
                            Fat = totalFat,
                            SaturatedFat = saturatedFat,
                            Cholesterol = cholesterol,
                            Sodium = sodium,
                            Carbohydrates = carbs,
                            Sugar = sugars,
                            Fiber = fiber,
                            Protein = protein
                        };
                    }

                    // Translations
                    var itemNameTranslations = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(namePl)) itemNameTranslations["en"] = namePl;
                    if (!string.IsNullOrWhiteSpace(nameSl)) itemNameTranslations["ar"] = nameSl;
                    if (itemNameTranslations.Count > 0)
                    {
                        p.NameTranslations = itemNameTranslations;
                    }

                    // Descriptions follow the same "en"/"ar" rule as names. The plain Description
                    // field carries only the PL text, which can be null even when an SL
                    // description exists.
                    var itemDescTranslations = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(descPl)) itemDescTranslations["en"] = descPl;
                    if (!string.IsNullOrWhiteSpace(descSl)) itemDescTranslations["ar"] = descSl;
                    if (itemDescTranslations.Count > 0)
                    {
                        p.DescriptionTranslations = itemDescTranslations;
                    }

                    // The combined Translations map holds only the keys that have text. An item
                    // with a name but no description gets just "name".
                    if (itemNameTranslations.Count > 0 || itemDescTranslations.Count > 0)
                    {
                        p.Translations = new Dictionary<string, Dictionary<string, string>>();
                        if (itemNameTranslations.Count > 0) p.Translations["name"] = itemNameTranslations;
                        if (itemDescTranslations.Count > 0) p.Translations["description"] = itemDescTranslations;
                    }

                    payload.Products.Add(p);
                }
            }

            // 5. Load Modifier Sets (MenusModifiersSets)
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // One row per active set. The LEFT JOIN gathers every item link to the set: the
                // smallest Min_Choice and the largest Max_Choice across those items decide the
                // set's limits. For example, links (min 1, max 2) and (min 0, max 3) give 0 and 3.
                // A set linked to no item gets 0 and 1 from ISNULL.
                using var cmd = new SqlCommand(@"
                    SELECT 
                        s.Set_ID,
                        s.Set_Name_PL,
                        s.Set_Name_SL,
                        ISNULL(MIN(ims.Min_Choice), 0) AS Min_Selection,
                        ISNULL(MAX(ims.Max_Choice), 1) AS Max_Selection
                    FROM [dbo].[MenusModifiersSets] s
                    LEFT JOIN [dbo].[MenusItemsModifiersSets] ims
                        ON ims.Customer_ID = s.Customer_ID AND ims.Restaurant_ID = s.Restaurant_ID AND ims.Menu_ID = s.Menu_ID AND ims.Set_ID = s.Set_ID
                    WHERE s.Customer_ID = @CustomerID 
                      AND s.Restaurant_ID = @RestaurantID 
                      AND s.Menu_ID = @MenuID 
                      AND s.isActive = 1
                    GROUP BY s.Set_ID, s.Set_Name_PL, s.Set_Name_SL;", connection);
                cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    long setId = reader.GetInt64(reader.GetOrdinal("Set_ID"));
                    string namePl = reader.IsDBNull(reader.GetOrdinal("Set_Name_PL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Set_Name_PL"));
                    string nameSl = reader.IsDBNull(reader.GetOrdinal("Set_Name_SL")) ? string.Empty : reader.GetString(reader.GetOrdinal("Set_Name_SL"));
                    int minSelection = reader.IsDBNull(reader.GetOrdinal("Min_Selection")) ? 0 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("Min_Selection")));
                    // The null checks repeat the SQL ISNULL defaults, so the results are the same
                    // 0 and 1.
                    int maxSelection = reader.IsDBNull(reader.GetOrdinal("Max_Selection")) ? 1 : Convert.ToInt32(reader.GetValue(reader.GetOrdinal("Max_Selection")));

                    // Price is fixed at 0 and MultiMax at 1. A set with no active add-ons still
                    // gets emitted with an empty SubProducts list, and so does a set that no item
                    // references.
                    var p = new DeliverectProductDto
                    {
                        Plu = $"SET_{setId}",
                        Name = string.IsNullOrWhiteSpace(namePl) ? nameSl : namePl,
                        ProductType = 3, // Modifier Set
                        Price = 0,
                        Min = minSelection,
                        Max = maxSelection,
                        MultiMax = 1,
                        SubProducts = modifierSetsAddOnsMap.ContainsKey(setId) ? modifierSetsAddOnsMap[setId] : new List<string>()
                    };

                    // Translations
                    var setNameTranslations = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(namePl)) setNameTranslations["en"] = namePl;
                    if (!string.IsNullOrWhiteSpace(nameSl)) setNameTranslations["ar"] = nameSl;
                    if (setNameTranslations.Count > 0)
                    {
                        p.NameTranslations = setNameTranslations;
                        p.Translations = new Dictionary<string, Dictionary<string, string>>
                        {
                            { "name", setNameTranslations }
                        };
                    }

                    payload.Products.Add(p);
                }
            }

            // 6. Load Add-Ons (MenusAddOns)
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            {
                await connection.OpenAsync();
                // Every active add-on of the menu becomes a product, whether or not any set links
                // to it.
                using var cmd = new SqlCommand(@"
                    SELECT 
                        AddOn_ID,
                        AddOn_Name_PL,
                        AddOn_Name_SL,
                        Price
                    FROM [dbo].[MenusAddOns]
                    WHERE Customer_ID = @CustomerID 
                      AND Restaurant_ID = @RestaurantID 
                      AND Menu_ID = @MenuID 
                      AND isActive = 1;", connection);
                cmd.Parameters.Add("@CustomerID", System.Data.SqlDbType.BigInt).Value = customerId;
                cmd.Parameters.Add("@RestaurantID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                cmd.Parameters.Add("@MenuID", System.Data.SqlDbType.BigInt).Value = effectiveMenuId;

                using var reader = await cmd.ExecuteReaderAsync();
                while (await reader.ReadAsync())
                {
                    long addonId = reader.GetInt64(reader.GetOrdinal("AddOn_ID"));
                    string namePl = reader.IsDBNull(reader.GetOrdinal("AddOn_Name_PL")) ? string.Empty : reader.GetString(reader.GetOrdinal("AddOn_Name_PL"));
                    string nameSl = reader.IsDBNull(reader.GetOrdinal("AddOn_Name_SL")) ? string.Empty : reader.GetString(reader.GetOrdinal("AddOn_Name_SL"));
                    decimal addonPrice = reader.IsDBNull(reader.GetOrdinal("Price")) ? 0.0m : reader.GetDecimal(reader.GetOrdinal("Price"));

                    // Rounded to cents the same way as item prices; 1.005 gives 100.5, then 101.
                    int priceInCents = (int)Math.Round(addonPrice * 100.0m, MidpointRounding.AwayFromZero);

                    // Add-ons carry no tax, category, image or translation of a description.
                    var p = new DeliverectProductDto
                    {
                        Plu = $"MOD_{addonId}",
                        Name = string.IsNullOrWhiteSpace(namePl) ? nameSl : namePl,
                        ProductType = 2, // Add-on
                        Price = priceInCents
                    };

                    // Translations
                    var addonNameTranslations = new Dictionary<string, string>();
                    if (!string.IsNullOrWhiteSpace(namePl)) addonNameTranslations["en"] = namePl;
                    if (!string.IsNullOrWhiteSpace(nameSl)) addonNameTranslations["ar"] = nameSl;
                    if (addonNameTranslations.Count > 0)
                    {
                        p.NameTranslations = addonNameTranslations;
                        p.Translations = new Dictionary<string, Dictionary<string, string>>
                        {
                            { "name", addonNameTranslations }
                        };
                    }

                    payload.Products.Add(p);
                }
            }

            // 7. Serialize
            string serializedJson = System.Text.Json.JsonSerializer.Serialize(payload, new System.Text.Json.JsonSerializerOptions
            {
                WriteIndented = false
            });

            // Products counts items, sets and add-ons together: 10 items, 3 sets and 12 add-ons
            // report 25.
            return ("Success", "Menu payload built successfully from local database.", payload, serializedJson, effectiveMenuId, payload.Products.Count, payload.Categories.Count);
        }

        /// <summary>
        /// Turns a stored image value into a full URL. Absolute http or https values are returned
        /// as they are; anything else is put under the base URL, restaurant ID and sub-folder. For
        /// example, restaurant 42, "ItemsImages" and "burger.png" give
        /// base/42/ItemsImages/burger.png.
        /// </summary>
        private static string FormatMediaUrl(long restaurantId, string subBucket, string fileName)
        {
            // Callers already skip blank names, so this empty-string return only matters for other
            // callers.
            if (string.IsNullOrWhiteSpace(fileName)) return string.Empty;
            if (fileName.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                fileName.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
            {
                return fileName;
            }
            // The file name is inserted as it is, with no escaping, so spaces or slashes in it end
            // up in the URL path.
            return $"{S3BucketBaseUrl}/{restaurantId}/{subBucket}/{fileName}";
        }
    }
}
