-- JasmineLocal POS database: the tables and the view the LocalAPI reads and writes but does not
-- create itself. DeliverectSchemaHelper (POST DeliverectSettings/ensure-schema) creates the
-- Deliverect tables and views on top of these (DeliverectSettings, DeliverectChannels,
-- DeliverectOutletChannelsLinksIDs, DeliverectOrdersTracker, OmniChannel_ActiveOrders,
-- DeliverectOperationsTracker, vw_DeliverectOutletChannelsLinks, vw_OmniChannelOrdersOperational);
-- its views join DeliveryCompanies and OrdersMasterView below.
--
-- Columns are those the statements and readers use. Types follow the readers and parameters
-- (GetInt64 / BigInt: bigint, GetInt32 / Int: int, GetBoolean / Bit: bit, GetDateTime / DateTime:
-- datetime, GetString / NVarChar(n): nvarchar(n), GetDecimal / Decimal: decimal(18,3) unless the
-- code gives the precision). A column is NOT NULL when it is a key, when every INSERT in the code
-- gives it a value, or when a reader takes it without a null check; the others allow NULL.
-- Keys are the tenancy columns (Customer_ID, Restaurant_ID, Outlet_ID) and the ids the code
-- allocates from OutletsCounters or uses to find a row.
-- The script runs on an empty database (the SQL Server stand-in's --init); batches end with GO.

-- Outlet settings. Orders take Printing_Options and Working_Date from here (NULLs fall back to
-- "Kitchen Printers" and today's date); AppConfig and DeliverectSchemaHelper take the outlet's
-- Customer_ID / Restaurant_ID / Outlet_ID from the first row.
CREATE TABLE dbo.POSGeneralSettings (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Printing_Options nvarchar(100) NULL,
    Working_Date datetime NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID)
);
GO

-- Per-outlet id counters, read under UPDLOCK and set to the id just issued. Counter_Kind is one
-- of OrdersMaster_ID, OrdersMaster_Seq, OrdersDetail_ID, RTP_ID, AKV_ID, Payment_ID.
CREATE TABLE dbo.OutletsCounters (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Counter_Kind nvarchar(50) NOT NULL,
    Counter_Value bigint NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind)
);
GO

-- Named by the code's table hints: WITH (UPDLOCK, INDEX(OutletsCounters_NonClusteredIndex)).
CREATE INDEX OutletsCounters_NonClusteredIndex
    ON dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind);
GO

-- Order headers. Master_ID and Order_Seq come from OutletsCounters. Order_Seq is int: the
-- Deliverect table claim reads it with GetInt32 (see OrdersManagementHelper). The precisions of
-- the totals are the ones the recalculation and tip commands send.
CREATE TABLE dbo.OrdersMaster (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Master_ID bigint NOT NULL,
    Order_Seq int NOT NULL,
    Order_Kind int NOT NULL,
    Order_Origin int NOT NULL,
    Working_Date datetime NOT NULL,
    Open_DateTime datetime NOT NULL,
    Close_DateTime datetime NULL,
    Waiter_Name nvarchar(100) NOT NULL,
    Cashier_Name nvarchar(255) NULL,
    Driver_Name nvarchar(255) NULL,
    Address_ID bigint NOT NULL,
    Company_ID bigint NOT NULL,
    DT_ID bigint NOT NULL,
    Account_ID bigint NOT NULL,
    Financial_Status nvarchar(50) NOT NULL,
    Kitchen_Status nvarchar(50) NOT NULL,
    Order_PayOption nvarchar(255) NOT NULL,
    Order_Upper_Line nvarchar(255) NOT NULL,
    Order_Downer_Line nvarchar(255) NOT NULL,
    Order_ItemsQty int NOT NULL,
    Order_Covers int NOT NULL,
    Value_Grand decimal(12,3) NOT NULL,
    Delivery_Charges decimal(18,3) NOT NULL,
    Value_With_Delivery_Charges decimal(10,3) NOT NULL,
    Discount decimal(18,3) NOT NULL,
    Discount_Remarks nvarchar(255) NULL,
    Value_After_Discount decimal(10,3) NOT NULL,
    Tax_VAT decimal(12,3) NOT NULL,
    Value_Net decimal(12,3) NOT NULL,
    Value_Net_Without_VAT decimal(18,3) NULL,
    Tax_Summary_Json nvarchar(max) NULL,
    Order_Selective_TAX decimal(12,3) NOT NULL,
    Order_Tips decimal(12,3) NOT NULL,
    Tentative_Cost decimal(10,3) NOT NULL,
    Customer_Cash decimal(18,3) NOT NULL,
    Customer_Change decimal(18,3) NOT NULL,
    Value_ExtraFees decimal(18,3) NOT NULL,
    Extra_Fees_Json nvarchar(max) NULL,
    Master_Remarks nvarchar(max) NOT NULL,
    DC_Customer_Name nvarchar(100) NULL,
    DC_Customer_Mobile nvarchar(50) NULL,
    DC_Customer_Email nvarchar(100) NULL,
    Integrator_Name nvarchar(50) NULL,
    Integrator_Order_ID nvarchar(100) NULL,
    Platform_Channel_ID int NULL,
    Channel_Order_ID nvarchar(100) NULL,
    Channel_Order_Display_ID nvarchar(100) NULL,
    isUploaded bit NULL,
    Uploaded_DateTime datetime NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Master_ID)
);
GO

-- Order lines, one row per unit. Detail_ID comes from OutletsCounters (OrdersDetail_ID) and is
-- unique per outlet (KDS marks a line served by Detail_ID alone).
CREATE TABLE dbo.OrdersDetails (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Master_ID bigint NOT NULL,
    Detail_ID bigint NOT NULL,
    Working_Date datetime NOT NULL,
    Added_DateTime datetime NOT NULL,
    Added_By nvarchar(100) NOT NULL,
    isSent bit NOT NULL,
    Sent_DateTime datetime NULL,
    Sent_By nvarchar(100) NULL,
    Category_Kind nvarchar(50) NOT NULL,
    Category_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Item_Name_PL nvarchar(255) NOT NULL,
    Item_Name_SL nvarchar(255) NOT NULL,
    Item_Cost decimal(18,3) NOT NULL,
    Item_Price decimal(18,3) NOT NULL,
    Item_Selective_Tax_Amount decimal(18,3) NOT NULL,
    Item_TaxedPrice decimal(18,3) NOT NULL,
    Item_Qty decimal(18,3) NOT NULL,
    withRemarks bit NOT NULL,
    Remarks nvarchar(500) NULL,
    AddOns_IDs nvarchar(500) NULL,
    AddOns_Names_PL nvarchar(500) NULL,
    AddOns_Names_SL nvarchar(500) NULL,
    Seat_No int NOT NULL,
    isComplementary bit NOT NULL,
    isCustody bit NOT NULL,
    isPrinted bit NOT NULL,
    isServed bit NOT NULL,
    isVoided bit NOT NULL,
    Voided_By nvarchar(100) NULL,
    Revenue_Account bigint NOT NULL,
    Expenses_Account bigint NOT NULL,
    Integrator_Line_ID nvarchar(100) NULL,
    Item_PLU nvarchar(100) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Detail_ID)
);
GO

-- Payments against an order. Payment_ID comes from OutletsCounters (Payment_ID); Amount is sent
-- with precision 12 and scale 3.
CREATE TABLE dbo.OrdersPayments (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Master_ID bigint NOT NULL,
    Payment_ID bigint NOT NULL,
    Working_Date datetime NOT NULL,
    Order_PayOption nvarchar(255) NOT NULL,
    Account_ID bigint NOT NULL,
    Account_Name nvarchar(255) NOT NULL,
    Amount decimal(12,3) NOT NULL,
    Cashier_Name nvarchar(255) NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Payment_ID)
);
GO

-- Kitchen print queue: one row per print request, RTP_ID from OutletsCounters.
CREATE TABLE dbo.ReadyToPrint (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    RTP_ID bigint NOT NULL,
    Master_ID bigint NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, RTP_ID)
);
GO

-- Lines voided after they reached the kitchen, AKV_ID from OutletsCounters.
CREATE TABLE dbo.AfterKitchenVoids (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    AKV_ID bigint NOT NULL,
    Void_WorkingDate datetime NOT NULL,
    Void_DateTime datetime NOT NULL,
    Void_By nvarchar(255) NOT NULL,
    Void_Reason nvarchar(255) NOT NULL,
    Master_Seq int NOT NULL,
    Master_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Item_Name nvarchar(1024) NOT NULL,
    Item_Price decimal(18,3) NOT NULL,
    isPrinted bit NOT NULL,
    isServed bit NOT NULL,
    withRemarks bit NOT NULL,
    Remarks nvarchar(255) NOT NULL,
    isNoted bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, AKV_ID)
);
GO

-- Re-opened orders; the pulse only counts them per working date. No statement names an id, so
-- the table has no key.
CREATE TABLE dbo.ReOpenedOrders (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Working_Date datetime NOT NULL
);
GO

CREATE TABLE dbo.DinnerSections (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Section_ID bigint NOT NULL,
    Section_Name nvarchar(100) NOT NULL,
    isActive bit NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Section_ID)
);
GO

CREATE TABLE dbo.DinnerTables (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    DT_ID bigint NOT NULL,
    DT_Name nvarchar(100) NOT NULL,
    Section_ID bigint NOT NULL,
    DT_Seats int NULL,
    isActive bit NOT NULL,
    isOccupied bit NOT NULL,
    Table_Session_Token nvarchar(100) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, DT_ID)
);
GO

CREATE TABLE dbo.KitchenStations (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Station_ID bigint NOT NULL,
    Station_Name nvarchar(100) NOT NULL,
    isActive bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Station_ID)
);
GO

-- Which station prepares which item (per restaurant; the statements carry no Outlet_ID).
CREATE TABLE dbo.MenusItemsInStations (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Station_ID bigint NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Item_ID, Station_ID)
);
GO

CREATE TABLE dbo.Menus (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Display_Name nvarchar(100) NOT NULL,
    isDefault bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID)
);
GO

CREATE TABLE dbo.MenusCategories (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Category_ID bigint NOT NULL,
    Category_Name_PL nvarchar(255) NULL,
    Category_Name_SL nvarchar(255) NULL,
    Display_Order bigint NOT NULL,
    isActive bit NOT NULL,
    Show_Image bit NOT NULL,
    Image_URL nvarchar(1000) NULL,
    Image_FileName nvarchar(255) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Category_ID)
);
GO

-- Menu items. Under_Promotion is the stored flag (the catalogue query turns it into a live 0/1).
CREATE TABLE dbo.MenusItems (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Category_Kind nvarchar(50) NULL,
    Revenue_Account bigint NULL,
    Cost_Account bigint NULL,
    isActive bit NOT NULL,
    Show_New_Meal bit NOT NULL,
    Show_Special bit NOT NULL,
    Item_Name_PL nvarchar(255) NOT NULL,
    Item_Name_SL nvarchar(255) NULL,
    Item_Desc_PL nvarchar(max) NULL,
    Item_Desc_SL nvarchar(max) NULL,
    Preparation_Period int NULL,
    Price decimal(18,3) NOT NULL,
    Cost decimal(18,3) NOT NULL,
    Taxed_Price decimal(18,3) NOT NULL,
    Cost_Policy nvarchar(50) NULL,
    Recipe_ID bigint NULL,
    RawItem_ID bigint NULL,
    Selective_TAX_Percentage decimal(18,3) NULL,
    Under_Promotion bit NULL,
    Promotion_Full_Day bit NULL,
    Promotion_Start_Date datetime NULL,
    Promotion_End_Date datetime NULL,
    Promotion_Start_Time datetime NULL,
    Promotion_Duration int NULL,
    Promotion_Price decimal(18,3) NOT NULL,
    Promotion_Taxed_Price decimal(18,3) NOT NULL,
    Show_Image bit NOT NULL,
    Image_FileName nvarchar(255) NULL,
    Image_URL nvarchar(1000) NULL,
    Show_Video bit NOT NULL,
    Video_FileName nvarchar(255) NULL,
    Video_URL nvarchar(1000) NULL,
    Dinein_Only bit NOT NULL,
    Show_Meat_Origin bit NOT NULL,
    Meat_Origin_PL nvarchar(255) NULL,
    Meat_Origin_SL nvarchar(255) NULL,
    Show_Nutrition_Values bit NOT NULL,
    Calories decimal(18,3) NOT NULL,
    Total_Fat decimal(18,3) NOT NULL,
    Saturated_Fat decimal(18,3) NOT NULL,
    Cholesterol decimal(18,3) NOT NULL,
    Sodium decimal(18,3) NOT NULL,
    Carbonhydrates decimal(18,3) NOT NULL,
    Sugars decimal(18,3) NOT NULL,
    Fiber decimal(18,3) NOT NULL,
    Protein decimal(18,3) NOT NULL,
    Allow_Open_Price bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Item_ID)
);
GO

CREATE TABLE dbo.MenusItemsInCategories (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Category_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Display_Order bigint NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Category_ID, Item_ID)
);
GO

CREATE TABLE dbo.MenusAddOns (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    AddOn_ID bigint NOT NULL,
    AddOn_Name_PL nvarchar(255) NOT NULL,
    AddOn_Name_SL nvarchar(255) NULL,
    Display_Order bigint NOT NULL,
    Price decimal(18,3) NOT NULL,
    Cost decimal(18,3) NOT NULL,
    isActive bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, AddOn_ID)
);
GO

CREATE TABLE dbo.MenusModifiersSets (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Set_ID bigint NOT NULL,
    Set_Name_PL nvarchar(255) NULL,
    Set_Name_SL nvarchar(255) NULL,
    isActive bit NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Set_ID)
);
GO

-- Min_Choice and Max_Choice are int: GetMenusItemsModifiersSets reads them with GetInt32.
CREATE TABLE dbo.MenusItemsModifiersSets (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Set_ID bigint NOT NULL,
    Set_Title nvarchar(255) NULL,
    Display_Order bigint NOT NULL,
    Min_Choice int NOT NULL,
    Max_Choice int NOT NULL,
    Message_Waiter nvarchar(500) NULL,
    Message_Customer_PL nvarchar(500) NULL,
    Message_Customer_SL nvarchar(500) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Set_ID)
);
GO

CREATE TABLE dbo.MenusModifiersInSets (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Set_ID bigint NOT NULL,
    AddOn_ID bigint NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Set_ID, AddOn_ID)
);
GO

-- Tag catalogue shared by all restaurants. Deliverect_Tag_ID is int (read with GetInt32);
-- ensure-schema adds it to older databases and fills it from Tag_Code.
CREATE TABLE dbo.AppTags (
    Tag_Code nvarchar(50) NOT NULL,
    Tag_Kind nvarchar(50) NULL,
    Tag_Description_PL nvarchar(255) NULL,
    Tag_Description_SL nvarchar(255) NULL,
    Deliverect_Tag_ID int NULL,
    PRIMARY KEY (Tag_Code)
);
GO

CREATE TABLE dbo.MenusItemsTags (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Menu_ID bigint NOT NULL,
    Item_ID bigint NOT NULL,
    Tag_Code nvarchar(50) NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Menu_ID, Item_ID, Tag_Code)
);
GO

-- Delivery companies of a restaurant. Accounts and per-order fees allow NULL, as the comments in
-- DeliveryCompaniesCloudService say (a NULL account reads as 0, "not mapped").
CREATE TABLE dbo.DeliveryCompanies (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Company_ID bigint NOT NULL,
    Company_Name nvarchar(100) NOT NULL,
    isActive bit NOT NULL,
    Receivables_Account bigint NULL,
    Expenses_Account bigint NULL,
    Per_Order_Percentage decimal(18,3) NULL,
    Per_Order_Fixed decimal(18,3) NULL,
    Per_Order_Minimum decimal(18,3) NULL,
    Remarks nvarchar(500) NULL,
    Deliverect_Channel_ID bigint NULL,
    Deliverect_Channel_Link_ID nvarchar(100) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Company_ID)
);
GO

-- Extra fees a restaurant can add to orders. Display_Order is int (GetInt32).
CREATE TABLE dbo.RestaurantFees (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Fee_ID bigint NOT NULL,
    Fee_Name_PL nvarchar(255) NOT NULL,
    Fee_Name_SL nvarchar(255) NOT NULL,
    Remarks nvarchar(500) NULL,
    Calculation_Method nvarchar(50) NOT NULL,
    Amount decimal(18,3) NOT NULL,
    Percentage decimal(18,3) NOT NULL,
    Price_Includes_VAT bit NOT NULL,
    Unique_Per_Order bit NOT NULL,
    Apply_On_Order_Types nvarchar(255) NULL,
    Apply_On_Outlets nvarchar(255) NULL,
    Auto_Apply bit NOT NULL,
    Tax_Category nvarchar(50) NOT NULL,
    Tax_Rate_Source nvarchar(50) NOT NULL,
    Tax_Percentage decimal(18,3) NULL,
    Tax_Exemption_Reason_Code nvarchar(50) NULL,
    Tax_Exemption_Reason nvarchar(255) NULL,
    Account_ID bigint NOT NULL,
    isActive bit NOT NULL,
    Display_Order int NOT NULL,
    Changed_By nvarchar(255) NOT NULL,
    Changed_Date datetime NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Fee_ID)
);
GO

-- Which restaurant fee a Deliverect fee key (bagFee, serviceCharge, ...) books to, per outlet.
CREATE TABLE dbo.DeliverectFeesMapping (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Deliverect_Fee_Key nvarchar(100) NOT NULL,
    Fee_ID bigint NOT NULL,
    isActive bit NOT NULL,
    Changed_By nvarchar(255) NOT NULL,
    Changed_Date datetime NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Deliverect_Fee_Key)
);
GO

-- Chart of accounts (cashboxes and settlement accounts are ranges of Account_ID).
CREATE TABLE dbo.CustomersCOA (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Account_ID bigint NOT NULL,
    Account_Name nvarchar(255) NOT NULL,
    Account_Name_SL nvarchar(255) NULL,
    isActive bit NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Account_ID)
);
GO

-- Delivery addresses kept per customer mobile. Address_ID is IDENTITY: the INSERT leaves it out
-- and reads it back through OUTPUT inserted.Address_ID.
CREATE TABLE dbo.CustomersAddresses (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Address_ID bigint IDENTITY(1,1) NOT NULL,
    Customer_Name nvarchar(200) NOT NULL,
    Customer_Mobile nvarchar(50) NOT NULL,
    City nvarchar(200) NOT NULL,
    Area nvarchar(200) NOT NULL,
    Street nvarchar(400) NOT NULL,
    Building nvarchar(100) NOT NULL,
    Floor nvarchar(50) NOT NULL,
    Apartment nvarchar(50) NOT NULL,
    Address_Notes nvarchar(500) NULL,
    Created_DateTime datetime NOT NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Address_ID)
);
GO

-- QR-menu orders waiting for the cashier. Created_DateTime has a default because the INSERT
-- leaves it out.
CREATE TABLE dbo.JasmineMenu_ActiveOrders (
    Customer_ID bigint NOT NULL,
    Restaurant_ID bigint NOT NULL,
    Outlet_ID bigint NOT NULL,
    Order_Guid uniqueidentifier NOT NULL,
    Order_Number nvarchar(60) NOT NULL,
    DT_ID bigint NOT NULL,
    Table_Name nvarchar(100) NOT NULL,
    Section_Name nvarchar(100) NULL,
    Table_Session_Token nvarchar(100) NOT NULL,
    Customer_Name nvarchar(200) NULL,
    Customer_Phone nvarchar(50) NULL,
    Customer_Email nvarchar(200) NULL,
    Is_Paid bit NOT NULL,
    Payment_Provider nvarchar(30) NULL,
    Payment_Reference nvarchar(100) NULL,
    Total_Amount decimal(18,3) NOT NULL,
    Status nvarchar(50) NOT NULL,
    Master_ID bigint NULL,
    Order_Payload_Json nvarchar(max) NULL,
    Created_DateTime datetime NOT NULL DEFAULT (GETDATE()),
    Reject_Reason nvarchar(300) NULL,
    Acknowledged_DateTime datetime NULL,
    Acknowledged_By nvarchar(100) NULL,
    PRIMARY KEY (Customer_ID, Restaurant_ID, Outlet_ID, Order_Guid)
);
GO

-- OrdersMaster with what readers take from the view besides the table's own columns:
--   Order_Kind_Desc   the order kind as text (kinds as in DTOs/OrderKinds.cs),
--   Value_With_Tips   Value_Net + Order_Tips (the amount due, as the close and tip code count it),
--   Payments_Count / Payments_Value   count and sum of the order's OrdersPayments rows,
--   Payments_Status   Unpaid (no payment), Partially Paid, Fully Paid or Over Paid against
--                     Value_With_Tips (the texts Deliverect.Core's order DTO knows).
CREATE VIEW dbo.OrdersMasterView
AS
SELECT
    om.Customer_ID,
    om.Restaurant_ID,
    om.Outlet_ID,
    om.Master_ID,
    om.Order_Seq,
    om.Order_Kind,
    CASE om.Order_Kind
        WHEN 1 THEN N'Dine In'
        WHEN 2 THEN N'Takeaway'
        WHEN 3 THEN N'Direct Delivery'
        WHEN 4 THEN N'Catering'
        WHEN 5 THEN N'Wastage'
        WHEN 6 THEN N'Delivery Company'
    END AS Order_Kind_Desc,
    om.Order_Origin,
    om.Working_Date,
    om.Open_DateTime,
    om.Close_DateTime,
    om.Waiter_Name,
    om.Cashier_Name,
    om.Driver_Name,
    om.Address_ID,
    om.Company_ID,
    om.DT_ID,
    om.Account_ID,
    om.Financial_Status,
    om.Kitchen_Status,
    om.Order_PayOption,
    om.Order_Upper_Line,
    om.Order_Downer_Line,
    om.Order_ItemsQty,
    om.Order_Covers,
    om.Value_Grand,
    om.Delivery_Charges,
    om.Value_With_Delivery_Charges,
    om.Discount,
    om.Discount_Remarks,
    om.Value_After_Discount,
    om.Tax_VAT,
    om.Value_Net,
    om.Value_Net_Without_VAT,
    om.Tax_Summary_Json,
    om.Order_Selective_TAX,
    om.Order_Tips,
    om.Tentative_Cost,
    om.Customer_Cash,
    om.Customer_Change,
    om.Value_ExtraFees,
    om.Extra_Fees_Json,
    om.Master_Remarks,
    om.DC_Customer_Name,
    om.DC_Customer_Mobile,
    om.DC_Customer_Email,
    om.Integrator_Name,
    om.Integrator_Order_ID,
    om.Platform_Channel_ID,
    om.Channel_Order_ID,
    om.Channel_Order_Display_ID,
    om.isUploaded,
    om.Uploaded_DateTime,
    om.Value_Net + om.Order_Tips AS Value_With_Tips,
    ISNULL(pay.Payments_Count, 0) AS Payments_Count,
    ISNULL(pay.Payments_Value, 0) AS Payments_Value,
    CASE
        WHEN pay.Payments_Count IS NULL THEN N'Unpaid'
        WHEN pay.Payments_Value < om.Value_Net + om.Order_Tips THEN N'Partially Paid'
        WHEN pay.Payments_Value = om.Value_Net + om.Order_Tips THEN N'Fully Paid'
        ELSE N'Over Paid'
    END AS Payments_Status
FROM dbo.OrdersMaster om
LEFT JOIN (
    SELECT Customer_ID, Restaurant_ID, Outlet_ID, Master_ID,
           COUNT(1) AS Payments_Count,
           SUM(Amount) AS Payments_Value
    FROM dbo.OrdersPayments
    GROUP BY Customer_ID, Restaurant_ID, Outlet_ID, Master_ID
) pay
    ON  pay.Customer_ID = om.Customer_ID
    AND pay.Restaurant_ID = om.Restaurant_ID
    AND pay.Outlet_ID = om.Outlet_ID
    AND pay.Master_ID = om.Master_ID;
GO

-- Rows the code cannot run without and cannot make itself, for the outlet the LocalAPI's
-- settings name (Customer_ID 1001, Restaurant_ID 1, Outlet_ID 1, as in appsettings.json and the
-- outside-services stand-in's seed.json):
-- * its POSGeneralSettings row: nothing inserts one, and without it DeliverectSchemaHelper
--   seeds its settings for a built-in outlet (148-201-391) that the rest of the program does
--   not use. Printing_Options and Working_Date stay NULL, so the code's defaults apply
--   ("Kitchen Printers", today).
-- * its OutletsCounters rows, one per Counter_Kind: nothing inserts them, and without them every
--   order, line, print job, void and payment gets id 0 (or NULL) and the second one fails.
INSERT INTO dbo.POSGeneralSettings (Customer_ID, Restaurant_ID, Outlet_ID) VALUES (1001, 1, 1);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'OrdersMaster_ID', 0);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'OrdersMaster_Seq', 0);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'OrdersDetail_ID', 0);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'RTP_ID', 0);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'AKV_ID', 0);
INSERT INTO dbo.OutletsCounters (Customer_ID, Restaurant_ID, Outlet_ID, Counter_Kind, Counter_Value) VALUES (1001, 1, 1, N'Payment_ID', 0);
GO
