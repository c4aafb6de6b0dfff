/*
 * Serves read-only menu data for a restaurant from the POS database: menus, categories, items,
 * item-to-category links, add-ons, modifier sets and tags. Each GET action takes the restaurant
 * from the query or from AppConfig.Restaurant_ID. Where a menu is needed and none was given, it
 * first asks ResolveDefaultMenuIdAsync for the default menu, then opens its own SqlConnection on
 * AppConfig.POSConnString. Rows are mapped into DTOs by column ordinal, so each SELECT list and
 * its reader code must stay in the same order. The two item endpoints share one column list and
 * the ReadMenuItemCatalog mapper, and work out the current promotion state in SQL from the host's
 * clock. Any exception is printed through DebugHelper and turned into a server-error response by
 * ApiResultHelper; MenuAddOnDto resolves through the alias to the Jasmine.Outlet.Core.DTOs type.
 */
using MenuAddOnDto = Jasmine.Outlet.Core.DTOs.MenuAddOnDto;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;
using Microsoft.AspNetCore.Cors;
using Microsoft.AspNetCore.Mvc;
using Microsoft.Data.SqlClient;
using Swashbuckle.AspNetCore.Annotations;

namespace JasmineLocalAPI.Controllers
{
    /// <summary>
    /// The controller declares no fields, so each request stands alone; the only shared inputs are
    /// the static AppConfig values for the connection string and the fallback restaurant id.
    /// </summary>
    public class MenuManagementController : BaseApiController
    {
        // ============================================================
        // GetListofMenus
        // ============================================================
        [HttpGet("GetListofMenus")]
        [ProducesResponseType(typeof(List<MenuDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetListofMenus([FromQuery] long? Restaurant_ID = null)
        {
            // The try spans the whole body, so failures while connecting, executing or casting a
            // column all end in the catch below.
            try
            {
                // A missing Restaurant_ID falls back to the configured one; an explicit value,
                // even 0 or negative, is used as given and simply filters the query with it.
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                var result = new List<MenuDto>();

                // A new connection is opened per request and disposed when the using block ends,
                // including when an exception leaves it.
                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    string sql = @"
                    SELECT Menu_ID, Display_Name, isDefault 
                    FROM Menus 
                    WHERE Restaurant_ID = @Restaurant_ID 
                    ORDER BY Display_Name";
                    using (var command = new SqlCommand(sql, connection))
                    {
                        // Bound as BigInt to match the long id; the value travels as a parameter
                        // and is never spliced into the SQL text.
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // All three columns are read without IsDBNull checks, so a NULL
                                // name or flag throws SqlNullValueException and the request ends
                                // as a server error.
                                result.Add(new MenuDto
                                {
                                    Menu_ID = reader.GetInt64(0),
                                    Display_Name = reader.GetString(1),
                                    IsDefault = reader.GetBoolean(2)
                                });
                            }
                        }
                    }
                }
                // An unknown restaurant gives 200 with an empty list, not 404.
                return Ok(result);
            }
            catch (Exception ex)
            {
                // ex is interpolated through ToString, so the printed line carries the type,
                // message and stack trace; the response body is whatever
                // ApiResultHelper.ServerError builds.
                DebugHelper.Print($"CRITICAL ERROR in GetListofMenus: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetListOfMenuCategories
        // ============================================================
        [HttpGet("GetListOfMenuCategories")]
        [ProducesResponseType(typeof(List<MenuCategoryDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetListOfMenuCategories(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null,
            [FromQuery] bool ShowAll = false)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                // The menu is resolved after the restaurant because the default menu is looked up
                // per restaurant. That lookup uses its own connection before this method opens
                // one. When no default menu exists it returns 0, and the query then filters on
                // Menu_ID = 0.
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuCategoryDto>();

                string sql = @"
                    SELECT Category_ID, Category_Name_PL, Category_Name_SL, Display_Order, isActive, Show_Image, Image_URL, Image_FileName
                    FROM MenusCategories 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID ";

                // ShowAll=false, the default, hides inactive categories; only fixed SQL text is
                // appended, so the same two parameters are bound either way.
                if (!ShowAll) sql += " AND isActive = 1 ";

                // ORDER BY has to follow every WHERE fragment, so it is appended last;
                // Category_Name_PL orders categories that share a Display_Order.
                sql += " ORDER BY Display_Order, Category_Name_PL";

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Names fall back to empty strings and image fields to null.
                                // Display_Order is read with GetInt64 and the flags with
                                // GetBoolean, so those columns must be bigint and bit or the
                                // reader throws InvalidCastException.
                                result.Add(new MenuCategoryDto
                                {
                                    Category_ID = reader.GetInt64(0),
                                    Category_Name_PL = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    Category_Name_SL = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Display_Order = reader.GetInt64(3),
                                    IsActive = reader.GetBoolean(4),
                                    Show_Image = reader.GetBoolean(5),
                                    Image_URL = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    Image_FileName = reader.IsDBNull(7) ? null : reader.GetString(7)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetListOfMenuCategories: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetListOfMenuItems (catalog)
        // ============================================================
        [HttpGet("GetListOfMenuItems")]
        [ProducesResponseType(typeof(List<MenuItemCatalogDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetListOfMenuItems(
            [FromQuery] long? Customer_ID = null,
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null,
            [FromQuery] long Category_ID = 0L,
            [FromQuery] string Status_Filter = "Active",
            [FromQuery] string Kind_Filter = "All",
            [FromQuery] string Sort_By = "Kind_Then_Item_PL")
        {
            try
            {
                long customerId = Customer_ID ?? AppConfig.Customer_ID;
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                // Same default-menu fallback as the other menu-scoped actions, done before the SQL
                // text is built.
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                // Captured once and sent as @Q_Date so every row is judged against the same
                // instant; it is the API host's local time, so promotion windows are compared with
                // that clock.
                DateTime now = DateTime.Now;

                // Under_Promotion is recomputed rather than returned as stored. A stored 0 always
                // gives 0. Otherwise a full-day promotion counts when today's date lies within the
                // start and end dates, both included. Failing that, the row counts when now lies
                // between today at Promotion_Start_Time's hour:minute and that moment plus
                // Promotion_Duration minutes. Example: start 14:30, duration 90, now 15:10 gives
                // the window 14:30–16:00, so 1.
                string sql = @"
                    SELECT Item_ID, Category_Kind, Revenue_Account, Cost_Account, isActive,
                           Show_New_Meal, Show_Special, Item_Name_PL, Item_Name_SL, Item_Desc_PL, Item_Desc_SL,
                           Preparation_Period, Price, Cost, Taxed_Price,
                           CASE 
                               WHEN Under_Promotion = 0 THEN 0 
                               ELSE CASE 
                                   WHEN (Promotion_Full_Day = 1) AND (CAST(@Q_Date AS Date) BETWEEN CAST(Promotion_Start_Date AS Date) AND CAST(Promotion_End_Date AS Date)) THEN 1 
                                   WHEN @Q_Date BETWEEN DATETIMEFROMPARTS(DATEPART(Year, @Q_Date), DATEPART(MONTH, @Q_Date), DATEPART(Day, @Q_Date), DATEPART(HOUR, Promotion_Start_Time), DATEPART(MINUTE, Promotion_Start_Time), 0, 0) 
                                                    AND DATEADD(MINUTE, Promotion_Duration, DATETIMEFROMPARTS(DATEPART(Year, @Q_Date), DATEPART(MONTH, @Q_Date), DATEPART(Day, @Q_Date), DATEPART(HOUR, Promotion_Start_Time), DATEPART(MINUTE, Promotion_Start_Time), 0, 0)) THEN 1 
                                   ELSE 0 
                               END 
                           END AS Under_Promotion,
                           Promotion_Price, Promotion_Taxed_Price, Show_Image, Image_FileName, Image_URL,
                           Show_Video, Video_FileName, Video_URL, Dinein_Only, Show_Meat_Origin,
                           Meat_Origin_PL, Meat_Origin_SL, Show_Nutrition_Values,
                           Calories, Total_Fat, Saturated_Fat, Cholesterol, Sodium, Carbonhydrates,
                           Sugars, Fiber, Protein, Allow_Open_Price
                    FROM MenusItems 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID ";

                // Only the word Active, in any letter case, adds the isActive filter; any other
                // Status_Filter value returns active and inactive items alike.
                if (Status_Filter.Equals("Active", StringComparison.OrdinalIgnoreCase)) sql += " AND isActive = 1 ";
                // Any Kind_Filter other than All is used as a literal Category_Kind. The same test
                // is repeated when parameters are bound below, and the two must stay in step or
                // SQL Server rejects the undeclared @Category_Kind.
                if (!Kind_Filter.Equals("All", StringComparison.OrdinalIgnoreCase)) sql += " AND Category_Kind = @Category_Kind ";
                // Category_ID of 0 or below means no category restriction. A positive id keeps
                // only items linked to that category in MenusItemsInCategories, and the subquery
                // reuses @Menu_ID.
                if (Category_ID > 0) sql += " AND Item_ID IN (SELECT Item_ID FROM MenusItemsInCategories WHERE Menu_ID = @Menu_ID AND Category_ID = @Category_ID) ";

                // Unlike the filters above, Sort_By is matched case-sensitively; an unrecognised
                // or differently cased value falls to the default order of Category_Kind, then
                // Item_Name_PL.
                switch (Sort_By)
                {
                    case "Kind_Then_Item_SL": sql += " ORDER BY Category_Kind, Item_Name_SL "; break;
                    case "Item_Name_PL": sql += " ORDER BY Item_Name_PL "; break;
                    case "Item_Name_SL": sql += " ORDER BY Item_Name_SL "; break;
                    case "Item_ID": sql += " ORDER BY Item_ID "; break;
                    case "Kind_Then_Item_PL":
                    default: sql += " ORDER BY Category_Kind, Item_Name_PL "; break;
                }

                var result = new List<MenuItemCatalogDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    using (var command = new SqlCommand(sql, connection))
                    {
                        // @Restaurant_ID, @Menu_ID and @Q_Date are always present in the SQL, so
                        // they are always bound; the other two depend on the same tests used while
                        // building the text.
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;
                        command.Parameters.Add("@Q_Date", System.Data.SqlDbType.DateTime).Value = now;
                        // The parameter is sized NVarChar(50), so SqlClient truncates a longer
                        // Kind_Filter to 50 characters before it is compared.
                        if (!Kind_Filter.Equals("All", StringComparison.OrdinalIgnoreCase)) command.Parameters.Add("@Category_Kind", System.Data.SqlDbType.NVarChar, 50).Value = Kind_Filter;
                        // Bound under the same Category_ID > 0 test that put @Category_ID into the
                        // subquery.
                        if (Category_ID > 0) command.Parameters.Add("@Category_ID", System.Data.SqlDbType.BigInt).Value = Category_ID;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // The row is mapped by ReadMenuItemCatalog, which reads by ordinal
                                // and relies on the SELECT list above being in its order.
                                result.Add(ReadMenuItemCatalog(reader));
                            }
                        }
                    }
                }
                // A menu or filter with no matching items returns 200 and an empty list.
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetListOfMenuItems: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetMenuItemDetails
        // ============================================================
        [HttpGet("GetMenuItemDetails")]
        [ProducesResponseType(typeof(MenuItemCatalogDto), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 400)]
        [ProducesResponseType(typeof(ProblemDetails), 404)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenuItemDetails(
            [FromQuery][System.ComponentModel.DataAnnotations.Required] long Item_ID,
            [FromQuery] long? Restaurant_ID = null)
        {
            try
            {
                // Item ids of 0 or below get a 400 here, before any connection is opened.
                if (Item_ID <= 0) return ApiResultHelper.BadRequest(HttpContext, "Invalid Item_ID");

                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                // Same single-instant rule as the catalog list, so a detail view and the list
                // agree on Under_Promotion at the same moment.
                DateTime now = DateTime.Now;

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    // Same column list and promotion CASE as GetListOfMenuItems, but filtered by
                    // restaurant and item only, so the item is found on whichever menu holds it. A
                    // full-day promotion outside its dates still falls through to the timed test.
                    // That test looks only at today's clock window and ignores the dates. Start
                    // 23:00 with 120 minutes gives 23:00 today to 01:00 tomorrow, so a request at
                    // 00:30 yields 0. A NULL start time or duration gives NULL bounds and 0.
                    string sql = @"
                    SELECT Item_ID, Category_Kind, Revenue_Account, Cost_Account, isActive,
                           Show_New_Meal, Show_Special, Item_Name_PL, Item_Name_SL, Item_Desc_PL, Item_Desc_SL,
                           Preparation_Period, Price, Cost, Taxed_Price,
                           CASE 
                               WHEN Under_Promotion = 0 THEN 0 
                               ELSE CASE 
                                   WHEN (Promotion_Full_Day = 1) AND (CAST(@Q_Date AS Date) BETWEEN CAST(Promotion_Start_Date AS Date) AND CAST(Promotion_End_Date AS Date)) THEN 1 
                                   WHEN @Q_Date BETWEEN DATETIMEFROMPARTS(DATEPART(Year, @Q_Date), DATEPART(MONTH, @Q_Date), DATEPART(Day, @Q_Date), DATEPART(HOUR, Promotion_Start_Time), DATEPART(MINUTE, Promotion_Start_Time), 0, 0) 
                                                    AND DATEADD(MINUTE, Promotion_Duration, DATETIMEFROMPARTS(DATEPART(Year, @Q_Date), DATEPART(MONTH, @Q_Date), DATEPART(Day, @Q_Date), DATEPART(HOUR, Promotion_Start_Time), DATEPART(MINUTE, Promotion_Start_Time), 0, 0)) THEN 1 
                                   ELSE 0 
                               END 
                           END AS Under_Promotion,
                           Promotion_Price, Promotion_Taxed_Price, Show_Image, Image_FileName, Image_URL,
                           Show_Video, Video_FileName, Video_URL, Dinein_Only, Show_Meat_Origin,
                           Meat_Origin_PL, Meat_Origin_SL, Show_Nutrition_Values,
                           Calories, Total_Fat, Saturated_Fat, Cholesterol, Sodium, Carbonhydrates,
                           Sugars, Fiber, Protein, Allow_Open_Price
                    FROM MenusItems 
                    WHERE Restaurant_ID = @Restaurant_ID AND Item_ID = @Item_ID";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        // Item_ID is used as bound here; the earlier check has already turned away
                        // non-positive ids.
                        command.Parameters.Add("@Item_ID", System.Data.SqlDbType.BigInt).Value = Item_ID;
                        command.Parameters.Add("@Q_Date", System.Data.SqlDbType.DateTime).Value = now;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            // Only the first row is read. If several rows match, the others are
                            // ignored, and with no ORDER BY which one comes first is not fixed.
                            if (await reader.ReadAsync())
                            {
                                // Returning inside the using blocks still disposes the reader,
                                // command and connection.
                                return Ok(ReadMenuItemCatalog(reader));
                            }
                        }
                    }
                }
                // Reached only when the reader produced no row.
                return ApiResultHelper.NotFound(HttpContext, $"Menu item {Item_ID} not found");
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenuItemDetails: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetMenusItemsInCategories (mapping)
        // ============================================================
        [HttpGet("GetMenusItemsInCategories")]
        [ProducesResponseType(typeof(List<MenuItemInCategoryDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenusItemsInCategories(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                // Default-menu fallback as above; a restaurant without a default menu ends up
                // querying Menu_ID = 0.
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuItemInCategoryDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    // Sorting by Category_ID, then Display_Order puts each category's items
                    // together in display order, so rows can be grouped in one pass.
                    string sql = @"
                    SELECT Category_ID, Item_ID, Display_Order 
                    FROM MenusItemsInCategories 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID 
                    ORDER BY Category_ID, Display_Order";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;

                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // No NULL checks here: all three columns must be non-NULL bigint
                                // values, or the mapping throws and the request returns a server
                                // error.
                                result.Add(new MenuItemInCategoryDto
                                {
                                    Category_ID = reader.GetInt64(0),
                                    Item_ID = reader.GetInt64(1),
                                    Display_Order = reader.GetInt64(2)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenusItemsInCategories: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }
        /// <summary>
        /// Lists the add-ons of one menu, ordered by Display_Order, then PL name; the menu falls
        /// back to the restaurant default as elsewhere.
        /// </summary>
        [HttpGet("GetMenusAddOns")]
        [ProducesResponseType(typeof(List<MenuAddOnDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenusAddOns(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuAddOnDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    string sql = @"
                    SELECT AddOn_ID, AddOn_Name_PL, AddOn_Name_SL, Display_Order, Price, Cost, isActive 
                    FROM MenusAddOns 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID 
                    ORDER BY Display_Order, AddOn_Name_PL";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Names become empty strings when NULL. Price and Cost are read
                                // with GetDecimal and no NULL check, so they must be decimal or
                                // money columns holding a value, and isActive must be a non-NULL
                                // bit.
                                result.Add(new MenuAddOnDto
                                {
                                    AddOn_ID = reader.GetInt64(0),
                                    AddOn_Name_PL = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                    AddOn_Name_SL = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Display_Order = reader.GetInt64(3),
                                    Price = reader.GetDecimal(4),
                                    Cost = reader.GetDecimal(5),
                                    IsActive = reader.GetBoolean(6)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenusAddOns: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Returns only the id pairs that place an add-on in a modifier set, with no names or
        /// prices; ordering by Set_ID, then AddOn_ID keeps each set's members together.
        /// </summary>
        [HttpGet("GetMenusModifiersInSets")]
        [ProducesResponseType(typeof(List<MenuModifierInSetDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenusModifiersInSets(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuModifierInSetDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    string sql = @"
                    SELECT Set_ID, AddOn_ID 
                    FROM MenusModifiersInSets 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID 
                    ORDER BY Set_ID, AddOn_ID";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Both ids are read as non-NULL bigint values; a set may appear
                                // once per add-on it contains.
                                result.Add(new MenuModifierInSetDto
                                {
                                    Set_ID = reader.GetInt64(0),
                                    AddOn_ID = reader.GetInt64(1)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenusModifiersInSets: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        /// <summary>
        /// Lists every modifier set attached to an item on the menu, with the choice limits and
        /// messages, ordered by item and then display order.
        /// </summary>
        [HttpGet("GetMenusItemsModifiersSets")]
        [ProducesResponseType(typeof(List<MenuItemModifierSetDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenusItemsModifiersSets(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuItemModifierSetDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    string sql = @"
                    SELECT Item_ID, Set_ID, Set_Title, Display_Order, Min_Choice, Max_Choice,
                           Message_Waiter, Message_Customer_PL, Message_Customer_SL 
                    FROM MenusItemsModifiersSets 
                    WHERE Restaurant_ID = @Restaurant_ID AND Menu_ID = @Menu_ID 
                    ORDER BY Item_ID, Display_Order";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // Min_Choice and Max_Choice are read as Int32 while Display_Order
                                // is Int64, so the columns must be int and bigint respectively. A
                                // NULL title becomes empty and NULL messages stay null.
                                result.Add(new MenuItemModifierSetDto
                                {
                                    Item_ID = reader.GetInt64(0),
                                    Set_ID = reader.GetInt64(1),
                                    Set_Title = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Display_Order = reader.GetInt64(3),
                                    Min_Choice = reader.GetInt32(4),
                                    Max_Choice = reader.GetInt32(5),
                                    Message_Waiter = reader.IsDBNull(6) ? null : reader.GetString(6),
                                    Message_Customer_PL = reader.IsDBNull(7) ? null : reader.GetString(7),
                                    Message_Customer_SL = reader.IsDBNull(8) ? null : reader.GetString(8)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenusItemsModifiersSets: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetAppTags (tag catalog — sorted by semantic priority)
        // ============================================================
        [HttpGet("GetAppTags")]
        [ProducesResponseType(typeof(List<AppTagDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetAppTags()
        {
            try
            {
                var result = new List<AppTagDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    // Tags come back grouped by kind in a fixed priority: Allergen 1, AllergenFree
                    // 2, Dietary 3, Beverage 4, and any other or NULL kind 5, each group sorted by
                    // PL description. For example, a Beverage tag always follows every Dietary
                    // tag, whatever their descriptions.
                    string sql = @"
                    SELECT Tag_Code, Tag_Kind, Tag_Description_PL, Tag_Description_SL, Deliverect_Tag_ID
                    FROM AppTags
                    ORDER BY
                        CASE Tag_Kind
                            WHEN 'Allergen'     THEN 1
                            WHEN 'AllergenFree' THEN 2
                            WHEN 'Dietary'      THEN 3
                            WHEN 'Beverage'     THEN 4
                            ELSE 5
                        END,
                        Tag_Description_PL";

                    // No parameters are bound because AppTags is not filtered by restaurant or
                    // menu; every caller gets the same list.
                    using (var command = new SqlCommand(sql, connection))
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Text columns default to empty strings when NULL. The fifth column is
                            // read with GetInt32 into a nullable field, so it must be an int
                            // column, and NULL stays null.
                            result.Add(new AppTagDto
                            {
                                Tag_Code = reader.IsDBNull(0) ? string.Empty : reader.GetString(0),
                                Tag_Kind = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                Tag_Description_PL = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                Tag_Description_SL = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                Deliverect_Tag_ID = reader.IsDBNull(4) ? null : reader.GetInt32(4)
                            });
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetAppTags: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }

        // ============================================================
        // GetMenusItemsTags (bulk item-tag assignments — JOIN-enriched)
        // ============================================================
        [HttpGet("GetMenusItemsTags")]
        [ProducesResponseType(typeof(List<MenuItemTagDto>), 200)]
        [ProducesResponseType(typeof(ProblemDetails), 500)]
        public async Task<IActionResult> GetMenusItemsTags(
            [FromQuery] long? Restaurant_ID = null,
            [FromQuery] long? Menu_ID = null)
        {
            try
            {
                long restaurantId = Restaurant_ID ?? AppConfig.Restaurant_ID;
                // Item tags are scoped to the restaurant and the resolved menu, defaulting as in
                // the other menu-scoped actions.
                long menuId = Menu_ID ?? await ResolveDefaultMenuIdAsync(restaurantId);

                var result = new List<MenuItemTagDto>();

                using (var connection = new SqlConnection(AppConfig.POSConnString))
                {
                    await connection.OpenAsync();
                    // The LEFT JOIN keeps item tags whose code has no AppTags row. Such rows are
                    // labelled kind Dietary, and both descriptions fall back to the code itself.
                    // The ORDER BY ranks on the raw AT.Tag_Kind, which is NULL for them, so they
                    // get rank 5 and sort after the same item's Beverage tags even though they are
                    // returned as Dietary.
                    string sql = @"
                    SELECT MIT.Item_ID,
                           MIT.Tag_Code,
                           ISNULL(AT.Tag_Kind, 'Dietary') AS Tag_Kind,
                           ISNULL(AT.Tag_Description_PL, MIT.Tag_Code) AS Tag_Description_PL,
                           ISNULL(AT.Tag_Description_SL, MIT.Tag_Code) AS Tag_Description_SL
                    FROM MenusItemsTags MIT
                    LEFT OUTER JOIN AppTags AT ON MIT.Tag_Code = AT.Tag_Code
                    WHERE MIT.Restaurant_ID = @Restaurant_ID AND MIT.Menu_ID = @Menu_ID
                    ORDER BY MIT.Item_ID,
                        CASE AT.Tag_Kind
                            WHEN 'Allergen'     THEN 1
                            WHEN 'AllergenFree' THEN 2
                            WHEN 'Dietary'      THEN 3
                            WHEN 'Beverage'     THEN 4
                            ELSE 5
                        END,
                        AT.Tag_Description_PL";

                    using (var command = new SqlCommand(sql, connection))
                    {
                        command.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                        command.Parameters.Add("@Menu_ID", System.Data.SqlDbType.BigInt).Value = menuId;
                        using (var reader = await command.ExecuteReaderAsync())
                        {
                            while (await reader.ReadAsync())
                            {
                                // After the ISNULL fallbacks Tag_Kind is never NULL, and a
                                // description is NULL only when the tag code is too. Tag_Code
                                // itself is read without a NULL check.
                                result.Add(new MenuItemTagDto
                                {
                                    Item_ID = reader.GetInt64(0),
                                    Tag_Code = reader.GetString(1),
                                    Tag_Kind = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                    Tag_Description_PL = reader.IsDBNull(3) ? string.Empty : reader.GetString(3),
                                    Tag_Description_SL = reader.IsDBNull(4) ? string.Empty : reader.GetString(4)
                                });
                            }
                        }
                    }
                }
                return Ok(result);
            }
            catch (Exception ex)
            {
                DebugHelper.Print($"CRITICAL ERROR in GetMenusItemsTags: {ex}");
                return ApiResultHelper.ServerError(HttpContext, ex);
            }
        }
        /// <summary>
        /// Picks the restaurant's default menu; when several rows have isDefault = 1, TOP 1 with
        /// ORDER BY Menu_ID returns the lowest id. It opens its own connection, and any exception
        /// it throws reaches the calling action's catch.
        /// </summary>
        private static async Task<long> ResolveDefaultMenuIdAsync(long restaurantId)
        {
            using (var connection = new SqlConnection(AppConfig.POSConnString))
            using (var cmd = new SqlCommand(@"
                SELECT TOP 1 Menu_ID 
                FROM Menus 
                WHERE Restaurant_ID = @Restaurant_ID AND isDefault = 1 
                ORDER BY Menu_ID", connection))
            {
                // The parameter can be bound before the connection opens; it only has to be in
                // place before ExecuteScalarAsync.
                cmd.Parameters.Add("@Restaurant_ID", System.Data.SqlDbType.BigInt).Value = restaurantId;
                await connection.OpenAsync();
                // ExecuteScalarAsync reads the first column of the first row and gives null when
                // no row matches.
                object? result = await cmd.ExecuteScalarAsync();
                // Going through ToString and TryParse accepts any integer column type. A NULL
                // Menu_ID arrives as DBNull, whose string is empty, so TryParse fails and the
                // method returns 0, as it does when no default exists.
                if (result != null && long.TryParse(result.ToString(), out long menuId)) return menuId;
            }
            return 0L;
        }

        /// <summary>
        /// Maps the current row of either item query by ordinals 0 to 38. A column added to,
        /// removed from or moved in one SELECT must be changed the same way in the other SELECT and
        /// here.
        /// </summary>
        private static MenuItemCatalogDto ReadMenuItemCatalog(SqlDataReader reader)
        {
            // Columns with IsDBNull checks get fallbacks: empty names, null descriptions, media
            // and origin text, and 0 for the two accounts and Preparation_Period. Every other
            // column, including prices, promotion prices and all nutrition values, must hold a
            // value, or the Get call throws and the caller returns a server error. Under_Promotion
            // is the int from the SQL CASE, so only 1 becomes true.
            return new MenuItemCatalogDto
            {
                Item_ID = reader.GetInt64(0),
                Category_Kind = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                Revenue_Account = reader.IsDBNull(2) ? 0L : reader.GetInt64(2),
                Cost_Account = reader.IsDBNull(3) ? 0L : reader.GetInt64(3),
                IsActive = reader.GetBoolean(4),
                Show_New_Meal = reader.GetBoolean(5),
                Show_Special = reader.GetBoolean(6),
                Item_Name_PL = reader.IsDBNull(7) ? string.Empty : reader.GetString(7),
                Item_Name_SL = reader.IsDBNull(8) ? string.Empty : reader.GetString(8),
                Item_Desc_PL = reader.IsDBNull(9) ? null : reader.GetString(9),
                Item_Desc_SL = reader.IsDBNull(10) ? null : reader.GetString(10),
                Preparation_Period = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                Price = reader.GetDecimal(12),
                Cost = reader.GetDecimal(13),
                Taxed_Price = reader.GetDecimal(14),
                Under_Promotion = reader.GetInt32(15) == 1,
                Promotion_Price = reader.GetDecimal(16),
                Promotion_Taxed_Price = reader.GetDecimal(17),
                Show_Image = reader.GetBoolean(18),
                Image_FileName = reader.IsDBNull(19) ? null : reader.GetString(19),
                Image_URL = reader.IsDBNull(20) ? null : reader.GetString(20),
                Show_Video = reader.GetBoolean(21),
                Video_FileName = reader.IsDBNull(22) ? null : reader.GetString(22),
                Video_URL = reader.IsDBNull(23) ? null : reader.GetString(23),
                Dinein_Only = reader.GetBoolean(24),
                Show_Meat_Origin = reader.GetBoolean(25),
                Meat_Origin_PL = reader.IsDBNull(26) ? null : reader.GetString(26),
                Meat_Origin_SL = reader.IsDBNull(27) ? null : reader.GetString(27),
                Show_Nutrition_Values = reader.GetBoolean(28),
                Calories = reader.GetDecimal(29),
                Total_Fat = reader.GetDecimal(30),
                Saturated_Fat = reader.GetDecimal(31),
                Cholesterol = reader.GetDecimal(32),
                Sodium = reader.GetDecimal(33),
                Carbonhydrates = reader.GetDecimal(34),
                Sugars = reader.GetDecimal(35),
                Fiber = reader.GetDecimal(36),
                Protein = reader.GetDecimal(37),
                Allow_Open_Price = reader.GetBoolean(38)
            };
        }
    }
}
