/*
 * Creates and seeds the SQL Server objects for the delivery-channel integration: six tables, two
 * views, a default settings row, a channel catalog and outlet channel links.
 * EnsureDeliverectIntegrationSchemaAsync runs everything in a fixed order. It first sends the
 * guarded table batches held in the string constants, then patches columns and tag IDs and
 * re-issues the views. After that it calls the seeding methods one after another and records the
 * outcome in a DeliverectEnsureSchemaResponse. Each statement goes through DatabaseHelper, whose
 * result string is compared with "OK". A failed statement is logged through DebugHelper and the
 * run goes on, while a thrown exception ends it. Channel and link seeding each ask
 * DeliverectApiClient first and use built-in values only when nothing usable came back.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Helpers;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    /// <summary>
    /// Holds no state between calls; every method works only on the database and the remote client,
    /// so each call re-checks what is already there before writing.
    /// </summary>
    public static class DeliverectSchemaHelper
    {
        /// <summary>
        /// One settings row per outlet, because the clustered key is the Customer, Restaurant and
        /// Outlet triple. Every NOT NULL column except the key has a default, so an insert naming
        /// only the three IDs still succeeds. The whole CREATE sits inside the OBJECT_ID guard, so
        /// re-running it against an existing table does nothing.
        /// </summary>
        private const string SQL_CREATE_DELIVERECT_SETTINGS = @"
            IF OBJECT_ID(N'[dbo].[DeliverectSettings]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[DeliverectSettings] (
                    [Customer_ID] [bigint] NOT NULL,
                    [Restaurant_ID] [bigint] NOT NULL,
                    [Outlet_ID] [bigint] NOT NULL,
                    [isEnabled] [bit] NOT NULL CONSTRAINT [DF_DeliverectSettings_isEnabled] DEFAULT (1),
                    [Client_ID] [nvarchar](255) NOT NULL CONSTRAINT [DF_DeliverectSettings_Client_ID] DEFAULT (''),
                    [Client_Secret] [nvarchar](500) NOT NULL CONSTRAINT [DF_DeliverectSettings_Client_Secret] DEFAULT (''),
                    [Account_ID] [nvarchar](100) NOT NULL CONSTRAINT [DF_DeliverectSettings_Account_ID] DEFAULT (''),
                    [Location_ID] [nvarchar](100) NOT NULL CONSTRAINT [DF_DeliverectSettings_Location_ID] DEFAULT (''),
                    [Jasmine_Location_ID] [nvarchar](255) NOT NULL CONSTRAINT [DF_DeliverectSettings_Jasmine_Location_ID] DEFAULT (''),
                    [useProductionAPI] [bit] NOT NULL CONSTRAINT [DF_DeliverectSettings_useProductionAPI] DEFAULT (0),
                    [PublicWebhookLocalUrl] [nvarchar](500) NULL,
                    [EnableHmacValidation] [bit] NOT NULL CONSTRAINT [DF_DeliverectSettings_EnableHmacValidation] DEFAULT (0),
                    [WebhookSecret] [nvarchar](255) NULL,
                    [Auto_Accept] [bit] NOT NULL CONSTRAINT [DF_DeliverectSettings_Auto_Accept] DEFAULT (1),
                    [Auto_Print] [bit] NOT NULL CONSTRAINT [DF_DeliverectSettings_Auto_Print] DEFAULT (1),
                    [Heartbeat_Interval_Sec] [int] NOT NULL CONSTRAINT [DF_DeliverectSettings_Heartbeat_Interval_Sec] DEFAULT (60),
                    [Default_Prep_Minutes] [int] NOT NULL CONSTRAINT [DF_DeliverectSettings_Default_Prep_Minutes] DEFAULT (15),
                    [Created_DateTime] [datetime] NOT NULL CONSTRAINT [DF_DeliverectSettings_Created_DateTime] DEFAULT (GETDATE()),
                    [Updated_DateTime] [datetime] NULL,
                    [Updated_By] [nvarchar](255) NULL,
                    CONSTRAINT [PK_DeliverectSettings] PRIMARY KEY CLUSTERED 
                    (
                        [Customer_ID] ASC,
                        [Restaurant_ID] ASC,
                        [Outlet_ID] ASC
                    )
                );
            END";

        /// <summary>
        /// Channel_ID is a plain bigint key with no IDENTITY, so IDs are always supplied by the
        /// caller (the remote catalog or the fallback list) and re-used on every upsert.
        /// </summary>
        private const string SQL_CREATE_DELIVERECT_CHANNELS = @"
            IF OBJECT_ID(N'[dbo].[DeliverectChannels]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[DeliverectChannels] (
                    [Channel_ID] [bigint] NOT NULL,
                    [Channel_Name] [nvarchar](100) NOT NULL,
                    [Updated_At] [datetime] NOT NULL CONSTRAINT [DF_DeliverectChannels_Updated_At] DEFAULT (GETDATE()),
                    CONSTRAINT [PK_DeliverectChannels] PRIMARY KEY CLUSTERED ([Channel_ID] ASC)
                );
            END";

        /// <summary>
        /// Link_ID is an IDENTITY column but is not part of the key. Uniqueness is per outlet,
        /// delivery company and remote link ID, so one remote link ID can appear once for each
        /// company mapped to the same outlet. The extra index leaves out Company_ID for lookups by
        /// link ID alone.
        /// </summary>
        private const string SQL_CREATE_DELIVERECT_OUTLET_CHANNELS_LINKS_IDS = @"
            IF OBJECT_ID(N'[dbo].[DeliverectOutletChannelsLinksIDs]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[DeliverectOutletChannelsLinksIDs] (
                    [Customer_ID] [bigint] NOT NULL,
                    [Restaurant_ID] [bigint] NOT NULL,
                    [Outlet_ID] [bigint] NOT NULL,
                    [Link_ID] [bigint] IDENTITY(1,1) NOT NULL,
                    [Company_ID] [bigint] NOT NULL,
                    [Channel_ID] [bigint] NOT NULL,
                    [Channel_Link_ID] [nvarchar](100) NOT NULL,
                    [Channel_Link_Name] [nvarchar](100) NOT NULL,
                    [Is_Active] [bit] NOT NULL CONSTRAINT [DF_DeliverectOutletChannelsLinksIDs_Is_Active] DEFAULT (1),
                    [Created_DateTime] [datetime] NOT NULL CONSTRAINT [DF_DeliverectOutletChannelsLinksIDs_Created_DateTime] DEFAULT (GETDATE()),
                    [Updated_DateTime] [datetime] NULL,
                    CONSTRAINT [PK_DeliverectOutletChannelsLinksIDs] PRIMARY KEY CLUSTERED 
                    (
                        [Customer_ID] ASC,
                        [Restaurant_ID] ASC,
                        [Outlet_ID] ASC,
                        [Company_ID] ASC,
                        [Channel_Link_ID] ASC
                    )
                );

                CREATE NONCLUSTERED INDEX [IX_DeliverectOutletChannelsLinksIDs_Lookup]
                ON [dbo].[DeliverectOutletChannelsLinksIDs] ([Customer_ID], [Restaurant_ID], [Outlet_ID], [Channel_Link_ID]);
            END";

        /// <summary>
        /// Only the CREATE TABLE and its first two indexes are guarded by the existence check. The
        /// column addition and the filtered index below have their own checks, so this batch can be
        /// re-sent to an existing table to bring it up to date. The caller relies on that and
        /// always sends this batch.
        /// </summary>
        private const string SQL_CREATE_DELIVERECT_ORDERS_TRACKER = @"
            IF OBJECT_ID(N'[dbo].[DeliverectOrdersTracker]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[DeliverectOrdersTracker] (
                    [Customer_ID] [bigint] NOT NULL,
                    [Restaurant_ID] [bigint] NOT NULL,
                    [Outlet_ID] [bigint] NOT NULL,
                    [Tracker_ID] [bigint] IDENTITY(1,1) NOT NULL,
                    [Master_ID] [bigint] NOT NULL,
                    [Order_Seq] [int] NOT NULL,
                    [Deliverect_Order_ID] [nvarchar](100) NOT NULL,
                    [Channel_Order_Display_ID] [nvarchar](100) NULL,
                    [Channel_Name] [nvarchar](100) NULL,
                    [Previous_Status] [int] NULL,
                    [New_Status] [int] NOT NULL,
                    [Status_Description] [nvarchar](100) NOT NULL,
                    [Action_Source] [nvarchar](50) NOT NULL,
                    [Action_By] [nvarchar](255) NULL,
                    [Action_DateTime] [datetime] NOT NULL CONSTRAINT [DF_DeliverectOrdersTracker_Action_DateTime] DEFAULT (GETDATE()),
                    [Reason] [nvarchar](500) NULL,
                    [Prep_Time_Minutes] [int] NULL,
                    [Receipt_ID] [nvarchar](100) NULL,
                    [Raw_Payload] [nvarchar](max) NULL,
                    [Created_At] [datetime] NOT NULL CONSTRAINT [DF_DeliverectOrdersTracker_Created_At] DEFAULT (GETDATE()),
                    CONSTRAINT [PK_DeliverectOrdersTracker] PRIMARY KEY CLUSTERED 
                    (
                        [Customer_ID] ASC,
                        [Restaurant_ID] ASC,
                        [Outlet_ID] ASC,
                        [Tracker_ID] ASC
                    )
                );

                CREATE NONCLUSTERED INDEX [IX_DeliverectOrdersTracker_MasterID] 
                ON [dbo].[DeliverectOrdersTracker] ([Customer_ID], [Restaurant_ID], [Outlet_ID], [Master_ID]);

                CREATE NONCLUSTERED INDEX [IX_DeliverectOrdersTracker_DeliverectOrderID] 
                ON [dbo].[DeliverectOrdersTracker] ([Deliverect_Order_ID]);
            END

            IF COL_LENGTH('dbo.DeliverectOrdersTracker', 'Notify_After_Utc') IS NULL
                ALTER TABLE dbo.DeliverectOrdersTracker ADD Notify_After_Utc datetime2(0) NULL, Notify_Error nvarchar(500) NULL;

            IF NOT EXISTS (SELECT 1 FROM sys.indexes WHERE object_id = OBJECT_ID('dbo.DeliverectOrdersTracker') AND name = 'IX_DeliverectOrdersTracker_Pending')
                EXEC(N'CREATE NONCLUSTERED INDEX [IX_DeliverectOrdersTracker_Pending]
                     ON dbo.DeliverectOrdersTracker (Customer_ID, Restaurant_ID, Outlet_ID, Notify_After_Utc, Master_ID, Tracker_ID)
                     WHERE Notify_After_Utc IS NOT NULL;');
";

        /// <summary>
        /// Stores at most one JSON payload per order, since Master_ID is part of the clustered key.
        /// The operational view below reads this payload with OPENJSON.
        /// </summary>
        private const string SQL_CREATE_OMNICHANNEL_ACTIVE_ORDERS = @"
            IF OBJECT_ID(N'[dbo].[OmniChannel_ActiveOrders]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[OmniChannel_ActiveOrders] (
                    [Customer_ID] [bigint] NOT NULL,
                    [Restaurant_ID] [bigint] NOT NULL,
                    [Outlet_ID] [bigint] NOT NULL,
                    [Master_ID] [bigint] NOT NULL,
                    [Operational_Payload_Json] [nvarchar](max) NOT NULL,
                    [Created_DateTime] [datetime] NOT NULL CONSTRAINT [DF_OmniChannel_ActiveOrders_Created_DateTime] DEFAULT (GETDATE()),
                    CONSTRAINT [PK_OmniChannel_ActiveOrders] PRIMARY KEY CLUSTERED 
                    (
                        [Customer_ID] ASC,
                        [Restaurant_ID] ASC,
                        [Outlet_ID] ASC,
                        [Master_ID] ASC
                    )
                );
            END";

        /// <summary>
        /// Unlike the other trackers, all the outlet and channel columns are nullable and the key
        /// is the IDENTITY alone, so an event row can be logged even when it cannot be tied to an
        /// outlet. The lookup index orders Created_At descending to serve newest-first reads per
        /// location and link.
        /// </summary>
        private const string SQL_CREATE_DELIVERECT_OPERATIONS_TRACKER = @"
            IF OBJECT_ID(N'[dbo].[DeliverectOperationsTracker]', N'U') IS NULL
            BEGIN
                CREATE TABLE [dbo].[DeliverectOperationsTracker] (
                    [Tracker_ID] [bigint] IDENTITY(1,1) NOT NULL,
                    [Customer_ID] [bigint] NULL,
                    [Restaurant_ID] [bigint] NULL,
                    [Outlet_ID] [bigint] NULL,
                    [Location_ID] [nvarchar](100) NULL,
                    [Channel_Link_ID] [nvarchar](100) NULL,
                    [Channel_ID] [int] NULL,
                    [Channel_Name] [nvarchar](100) NULL,
                    [Webhook_Type] [nvarchar](50) NULL,
                    [Operation_Type] [nvarchar](50) NULL,
                    [Status] [nvarchar](50) NULL,
                    [Is_Active] [bit] NULL,
                    [Prep_Time_Delay] [int] NULL,
                    [Action_Source] [nvarchar](50) NULL,
                    [Action_By] [nvarchar](255) NULL,
                    [Reason] [nvarchar](max) NULL,
                    [Raw_Payload] [nvarchar](max) NULL,
                    [Event_DateTime] [datetime] NULL,
                    [Created_At] [datetime] NOT NULL CONSTRAINT [DF_DeliverectOperationsTracker_Created_At] DEFAULT (GETDATE()),
                    CONSTRAINT [PK_DeliverectOperationsTracker] PRIMARY KEY CLUSTERED ([Tracker_ID] ASC)
                );

                CREATE NONCLUSTERED INDEX [IX_DeliverectOperationsTracker_Lookup] 
                ON [dbo].[DeliverectOperationsTracker] ([Location_ID], [Channel_Link_ID], [Created_At] DESC);
            END";

        /// <summary>
        /// CREATE OR ALTER replaces the view each time it runs. The INNER JOIN drops any link whose
        /// company has no matching DeliveryCompanies row for the same customer and restaurant. The
        /// LEFT JOIN keeps links whose channel is missing from the catalog and shows the name as
        /// UNKNOWN.
        /// </summary>
        private const string SQL_CREATE_VIEW_DELIVERECT_OUTLET_CHANNELS_LINKS = @"
            CREATE OR ALTER VIEW [dbo].[vw_DeliverectOutletChannelsLinks]
            AS
            SELECT 
                lnk.Customer_ID,
                lnk.Restaurant_ID,
                lnk.Outlet_ID,
                lnk.Link_ID,
                lnk.Company_ID,
                dc.Company_Name,
                dc.isActive                                      AS Company_Is_Active,
                dc.Receivables_Account,
                dc.Expenses_Account,
                dc.Per_Order_Percentage,
                dc.Per_Order_Fixed,
                dc.Per_Order_Minimum,
                lnk.Channel_ID,
                ISNULL(ch.Channel_Name, N'UNKNOWN')              AS Deliverect_Channel_Name,
                lnk.Channel_Link_ID,
                lnk.Channel_Link_Name,
                lnk.Is_Active                                    AS Link_Is_Active,
                lnk.Created_DateTime,
                lnk.Updated_DateTime
            FROM dbo.DeliverectOutletChannelsLinksIDs lnk
            INNER JOIN dbo.DeliveryCompanies dc
                ON  lnk.Customer_ID   = dc.Customer_ID
                AND lnk.Restaurant_ID = dc.Restaurant_ID
                AND lnk.Company_ID    = dc.Company_ID
            LEFT JOIN dbo.DeliverectChannels ch
                ON  lnk.Channel_ID    = ch.Channel_ID;";

        /// <summary>
        /// Starts from every OrdersMasterView row and LEFT JOINs the active payload. When an order
        /// has no payload row, OPENJSON gets NULL, all payload columns come out NULL, and the
        /// ISNULL wrappers turn the money fields into 0.000 or the master-table fallback. TRY_CAST
        /// returns NULL instead of failing on text that does not parse, so a bad payload value
        /// reads as its default. Payment_Rebate takes the first non-zero of the payload rebate, the
        /// payload discount total and om.Discount. For example, a rebate of "0" and a discountTotal
        /// of "2.500" give 2.500. Collect_Amount is Value_With_Tips only when Is_Already_Paid
        /// parses to 0 and Order_Kind is 1, 2 or 3. A missing flag gives NULL, which fails the
        /// test, so both collect columns fall to zero.
        /// </summary>
        private const string SQL_CREATE_VIEW_OMNICHANNEL_OPERATIONAL = @"
            CREATE OR ALTER VIEW [dbo].[vw_OmniChannelOrdersOperational]
            AS
            SELECT 
                om.Customer_ID,
                om.Restaurant_ID,
                om.Outlet_ID,
                om.Master_ID,
                om.Order_Seq,
                om.Order_Kind,
                om.Order_Origin,
                om.Working_Date,
                om.Open_DateTime,
                om.Close_DateTime,
                om.Waiter_Name,
                om.Cashier_Name,
                om.Driver_Name,
                om.Company_ID,
                om.DT_ID,
                om.Address_ID,
                om.Account_ID,
                om.Order_Covers,
                ISNULL(om.Order_ItemsQty, 0)                             AS Order_ItemsQty,
                om.Financial_Status,
                om.Kitchen_Status,
                om.Order_PayOption,
                om.Order_Upper_Line,
                om.Order_Downer_Line,

                -- Financial Breakdown from OrdersMasterView
                om.Value_Grand,
                ISNULL(om.Discount, 0.000)                               AS Discount,
                ISNULL(om.Discount, 0.000)                               AS Discount_Amount,
                ISNULL(om.Discount_Remarks, N'')                         AS Discount_Remarks,
                ISNULL(om.Value_After_Discount, om.Value_Net)            AS Value_After_Discount,
                ISNULL(om.Delivery_Charges, 0.000)                       AS Delivery_Charges,
                ISNULL(om.Value_With_Delivery_Charges, om.Value_Grand + ISNULL(om.Delivery_Charges, 0.000)) AS Value_With_Delivery_Charges,
                ISNULL(om.Value_ExtraFees, 0.000)                        AS Value_ExtraFees,
                om.Extra_Fees_Json                                       AS Extra_Fees_Json,
                ISNULL(om.Tax_VAT, 0.000)                                AS Tax_VAT,
                ISNULL(om.Order_Selective_TAX, 0.000)                    AS Order_Selective_TAX,
                ISNULL(om.Order_Tips, 0.000)                             AS Order_Tips,
                om.Value_Net,
                ISNULL(om.Customer_Cash, 0.000)                          AS Customer_Cash,
                ISNULL(om.Customer_Change, 0.000)                        AS Customer_Change,
                ISNULL(om.Tentative_Cost, 0.000)                         AS Tentative_Cost,

                om.Master_Remarks,
                om.DC_Customer_Name,
                om.DC_Customer_Mobile,
                om.DC_Customer_Email,
                om.Integrator_Name,
                om.Integrator_Order_ID,
                om.Platform_Channel_ID,
                om.Channel_Order_ID,
                om.Channel_Order_Display_ID,

                -- Flattened JSON Operational Payload
                TRY_CAST(json_fields.Pickup_Time AS DATETIMEOFFSET)      AS Pickup_Time,
                TRY_CAST(json_fields.Delivery_Time AS DATETIMEOFFSET)    AS Delivery_Time,
                TRY_CAST(json_fields.Delivery_Is_Asap AS BIT)            AS Delivery_Is_Asap,
                json_fields.Courier_Delivery_By                          AS Courier_Delivery_By,
                json_fields.Courier_Name                                 AS Courier_Name,
                json_fields.Courier_Phone                                AS Courier_Phone,
                json_fields.Customer_Email                               AS Customer_Email,
                json_fields.Customer_Access_Code                         AS Customer_Access_Code,
                json_fields.Address_Street                               AS Address_Street,
                json_fields.Address_Area                                 AS Address_Area,
                json_fields.Address_City                                 AS Address_City,
                json_fields.Address_Notes                                AS Address_Notes,

                -- Specific Platform Fees, Charges & Tips from JSON
                ISNULL(TRY_CAST(json_fields.Bag_Fee AS DECIMAL(18, 3)), 0.000)          AS Bag_Fee,
                ISNULL(TRY_CAST(json_fields.Service_Charge AS DECIMAL(18, 3)), 0.000)   AS Service_Charge,
                ISNULL(TRY_CAST(json_fields.Small_Order_Fee AS DECIMAL(18, 3)), 0.000)  AS Small_Order_Fee,
                ISNULL(TRY_CAST(json_fields.Delivery_Cost AS DECIMAL(18, 3)), ISNULL(om.Delivery_Charges, 0.000)) AS Delivery_Cost,
                ISNULL(TRY_CAST(json_fields.Customer_Tip AS DECIMAL(18, 3)), 0.000)     AS Customer_Tip,
                ISNULL(TRY_CAST(json_fields.Driver_Tip AS DECIMAL(18, 3)), 0.000)       AS Driver_Tip,
                ISNULL(TRY_CAST(json_fields.Discount_Total AS DECIMAL(18, 3)), ISNULL(om.Discount, 0.000)) AS Payload_Discount_Total,
                json_fields.Order_Notes                                  AS Order_Notes,

                -- Payment & Financial Settlement Breakdown
                TRY_CAST(json_fields.Is_Already_Paid AS BIT)             AS Order_Is_Already_Paid,
                ISNULL(TRY_CAST(json_fields.Payment_Amount AS DECIMAL(18, 3)), 0.000)   AS Payment_Amount,
                ISNULL(TRY_CAST(json_fields.Payment_Due AS DECIMAL(18, 3)), 0.000)      AS Payment_Due,
                ISNULL(TRY_CAST(json_fields.Payment_Type AS INT), 0)                    AS Payment_Type,
                COALESCE(
                    NULLIF(TRY_CAST(json_fields.Payment_Rebate AS DECIMAL(18, 3)), 0),
                    NULLIF(TRY_CAST(json_fields.Discount_Total AS DECIMAL(18, 3)), 0),
                    NULLIF(om.Discount, 0),
                    0.000
                ) AS Payment_Rebate,

                -- Operational Cash Collection Flags (Floor Logic)
                CAST(
                    CASE 
                        WHEN TRY_CAST(json_fields.Is_Already_Paid AS BIT) = 0
                         AND om.Order_Kind IN (1, 2, 3)
                        THEN 1
                        ELSE 0
                    END AS BIT
                ) AS Restaurant_Must_Collect,

                CASE 
                    WHEN TRY_CAST(json_fields.Is_Already_Paid AS BIT) = 0
                     AND om.Order_Kind IN (1, 2, 3)
                    THEN om.Value_With_Tips
                    ELSE 0.000
                END AS Collect_Amount,

                om.isUploaded,
                om.Uploaded_DateTime,
                act.Created_DateTime                                     AS Operational_Created_DateTime,
                om.Value_With_Tips,
                om.Payments_Count,
                om.Payments_Value,
                om.Payments_Status

            FROM dbo.OrdersMasterView om
            LEFT JOIN dbo.OmniChannel_ActiveOrders act
                ON  om.Customer_ID   = act.Customer_ID
                AND om.Restaurant_ID = act.Restaurant_ID
                AND om.Outlet_ID     = act.Outlet_ID
                AND om.Master_ID     = act.Master_ID
            OUTER APPLY OPENJSON(act.Operational_Payload_Json)
            WITH (
                Pickup_Time           NVARCHAR(50)  '$.pickupTime',
                Delivery_Time         NVARCHAR(50)  '$.deliveryTime',
                Delivery_Is_Asap      NVARCHAR(10)  '$.deliveryIsAsap',
                Courier_Delivery_By   NVARCHAR(50)  '$.courierDeliveryBy',
                Courier_Name          NVARCHAR(100) '$.courierName',
                Courier_Phone         NVARCHAR(50)  '$.courierPhone',
                Customer_Email        NVARCHAR(100) '$.customerEmail',
                Customer_Access_Code  NVARCHAR(50)  '$.customerAccessCode',
                Address_Street        NVARCHAR(200) '$.addressStreet',
                Address_Area          NVARCHAR(100) '$.addressArea',
                Address_City          NVARCHAR(100) '$.addressCity',
                Address_Notes         NVARCHAR(500) '$.addressNotes',
                Bag_Fee               NVARCHAR(50)  '$.bagFee',
                Service_Charge        NVARCHAR(50)  '$.serviceCharge',
                Small_Order_Fee       NVARCHAR(50)  '$.smallOrderFee',
                Delivery_Cost         NVARCHAR(50)  '$.deliveryCost',
                Customer_Tip          NVARCHAR(50)  '$.tip',
                Driver_Tip            NVARCHAR(50)  '$.driverTip',
                Discount_Total        NVARCHAR(50)  '$.discountTotal',
                Order_Notes           NVARCHAR(1000)'$.orderNotes',
                Is_Already_Paid       NVARCHAR(10)  '$.isAlreadyPaid',
                Payment_Amount        NVARCHAR(50)  '$.paymentAmount',
                Payment_Due           NVARCHAR(50)  '$.paymentDue',
                Payment_Type          NVARCHAR(10)  '$.paymentType',
                Payment_Rebate        NVARCHAR(50)  '$.paymentRebate'
            ) AS json_fields;";

        /// <summary>
        /// Verifies and provisions all 6 Deliverect integration tables, views, and initial settings.
        /// </summary>
        public static async Task<DeliverectEnsureSchemaResponse> EnsureDeliverectIntegrationSchemaAsync()
        {
            // Created before the try block so the catch can still return it, together with any
            // lists and counts filled before the failure.
            var response = new DeliverectEnsureSchemaResponse();

            // Order matters: the tables exist before the column patches, and the views come after
            // OmniChannel_ActiveOrders, which the operational view joins. The settings row is
            // seeded before the link seeding, which needs positive outlet IDs from the settings.
            try
            {
                // 1. Ensure Tables Exist (using pure native T-SQL batch blocks)
                var tables = new List<(string Name, string Sql)>
                {
                    ("DeliverectSettings", SQL_CREATE_DELIVERECT_SETTINGS),
                    ("DeliverectChannels", SQL_CREATE_DELIVERECT_CHANNELS),
                    ("DeliverectOutletChannelsLinksIDs", SQL_CREATE_DELIVERECT_OUTLET_CHANNELS_LINKS_IDS),
                    ("DeliverectOrdersTracker", SQL_CREATE_DELIVERECT_ORDERS_TRACKER),
                    ("OmniChannel_ActiveOrders", SQL_CREATE_OMNICHANNEL_ACTIVE_ORDERS),
                    ("DeliverectOperationsTracker", SQL_CREATE_DELIVERECT_OPERATIONS_TRACKER)
                };

                // A table's batch is sent only when the table is missing, except the tracker's:
                // its column and index steps also bring an existing tracker table up to date.
                foreach (var table in tables)
                {
                    // Every listed name is recorded as checked, whether or not its batch runs or
                    // succeeds.
                    response.TablesChecked.Add(table.Name);
                    // A failed existence query also yields false, so the batch is then sent
                    // anyway. Its own OBJECT_ID guard keeps that harmless for a table that is
                    // really there.
                    bool exists = CheckTableExists(table.Name);
                    // The name comparison is exact and case-sensitive in C#, so renaming the
                    // tracker entry in the list would stop its upgrade steps from running on
                    // existing tables.
                    if (!exists || table.Name == "DeliverectOrdersTracker")
                    {
                        // The third tuple element, the result table, means nothing for a non-query
                        // and is discarded.
                        var (result, error, _) = DatabaseHelper.ExecuteNonQuery(table.Sql);
                        // A tracker that already existed and upgraded cleanly falls through both
                        // branches, so it is neither listed as created nor logged.
                        if (result == "OK" && !exists)
                        {
                            response.TablesCreated.Add(table.Name);
                            DebugHelper.Print("DeliverectSchemaHelper: Created table dbo.{0}", table.Name);
                        }
                        else if (result != "OK")
                        {
                            // A failed batch is only logged. The loop continues with the next
                            // table and the run can still report Success.
                            DebugHelper.Print("DeliverectSchemaHelper: Failed creating dbo.{0}: {1}", table.Name, error);
                        }
                    }
                }

                // 1.1 Ensure missing columns exist on existing tables (e.g. Jasmine_Location_ID)
                DatabaseHelper.ExecuteNonQuery(@"
                    IF COL_LENGTH(N'dbo.DeliverectSettings', N'Jasmine_Location_ID') IS NULL
                    BEGIN
                        ALTER TABLE [dbo].[DeliverectSettings]
                        ADD [Jasmine_Location_ID] [nvarchar](255) NOT NULL
                            CONSTRAINT [DF_DeliverectSettings_Jasmine_Location_ID] DEFAULT (N'');
                    END;");

                // Sent as its own batch after the ALTER above, so the column exists when this
                // statement is compiled. It fills only blank or whitespace IDs with
                // Customer-Restaurant-Outlet, for example 10, 20, 30 giving "10-20-30", so values
                // already set stay as they are. The return value is ignored, like the other patch
                // steps.
                DatabaseHelper.ExecuteNonQuery(@"
                    UPDATE [dbo].[DeliverectSettings]
                    SET [Jasmine_Location_ID] = CONCAT(CAST([Customer_ID] AS NVARCHAR(30)), N'-', CAST([Restaurant_ID] AS NVARCHAR(30)), N'-', CAST([Outlet_ID] AS NVARCHAR(30)))
                    WHERE ISNULL(LTRIM(RTRIM([Jasmine_Location_ID])), N'') = N'';");

                // 1.2 Ensure AppTags has Deliverect_Tag_ID for official Deliverect allergen tag IDs
                DatabaseHelper.ExecuteNonQuery(@"
                    IF OBJECT_ID(N'dbo.AppTags', N'U') IS NOT NULL
                       AND COL_LENGTH(N'dbo.AppTags', N'Deliverect_Tag_ID') IS NULL
                    BEGIN
                        ALTER TABLE [dbo].[AppTags]
                        ADD [Deliverect_Tag_ID] INT NULL;
                    END;");

                // Runs only when AppTags exists, and the column is added by the previous call. It
                // matches on Tag_Code and writes only where Deliverect_Tag_ID is still NULL, so
                // IDs set by hand are kept and codes missing from the VALUES list stay NULL.
                DatabaseHelper.ExecuteNonQuery(@"
                    IF OBJECT_ID(N'dbo.AppTags', N'U') IS NOT NULL
                    BEGIN
                        UPDATE Target
                        SET Target.[Deliverect_Tag_ID] = Source.[Deliverect_Tag_ID]
                        FROM [dbo].[AppTags] AS Target
                        INNER JOIN (VALUES
                            ('ALCOHOL', 1), ('HALAL', 2), ('KOSHER', 3), ('VEGAN', 4), ('VEGETARIAN', 5),
                            ('ORGANIC', 8), ('SOFT_DRINK', 10), ('KETO', 11), ('PALEO', 12), ('PLANT_BASED', 13), ('HFSS', 14),
                            ('CELERY', 100), ('GLUTEN', 101), ('CRUSTACEANS', 102), ('FISH', 103), ('EGGS', 104),
                            ('LUPIN', 105), ('MILK', 106), ('MOLLUSCS', 107), ('MUSTARD', 108), ('NUTS', 109),
                            ('PEANUTS', 110), ('SESAME', 111), ('SOYA', 112), ('SULPHITES', 113), ('WHEAT', 127), ('DAIRY', 129),
                            ('NO_ALLERGENS', 1000), ('GLUTEN_FREE', 1101), ('SUGAR_FREE', 1128), ('LACTOSE_FREE', 1129)
                        ) AS Source ([Tag_Code], [Deliverect_Tag_ID])
                            ON Target.[Tag_Code] = Source.[Tag_Code]
                        WHERE Target.[Deliverect_Tag_ID] IS NULL;
                    END;");

                // 2. Ensure Views Exist
                var views = new List<(string Name, string Sql)>
                {
                    ("vw_DeliverectOutletChannelsLinks", SQL_CREATE_VIEW_DELIVERECT_OUTLET_CHANNELS_LINKS),
                    ("vw_OmniChannelOrdersOperational", SQL_CREATE_VIEW_OMNICHANNEL_OPERATIONAL)
                };

                // Views are always re-issued, unlike tables, because CREATE OR ALTER is safe to
                // repeat and puts the current definition in place each time.
                foreach (var view in views)
                {
                    response.ViewsChecked.Add(view.Name);
                    // A view whose source tables or columns are missing fails here, and that
                    // failure is logged rather than thrown.
                    var (result, error, _) = DatabaseHelper.ExecuteNonQuery(view.Sql);
                    // ViewsCreated counts every successful re-issue, so a view that already
                    // existed is counted again on each run.
                    if (result == "OK")
                    {
                        response.ViewsCreated.Add(view.Name);
                        DebugHelper.Print("DeliverectSchemaHelper: Provisioned view dbo.{0}", view.Name);
                    }
                    else
                    {
                        DebugHelper.Print("DeliverectSchemaHelper: Failed provisioning view dbo.{0}: {1}", view.Name, error);
                    }
                }

                // 3. Ensure Initial Deliverect Settings Row exists for first outlet profile
                response.SettingsInitialized = EnsureInitialDeliverectSettings();

                // 4. Upsert full catalog of Deliverect Channels (dynamic API fetch with fallback)
                response.ChannelsUpserted = await UpsertDeliverectChannelsAsync();

                // 5. Auto-seed Outlet Channel Links registry
                response.ChannelLinksUpserted = await AutoSeedOutletChannelLinksAsync();

                // Set to true once all steps return without throwing, even when individual table
                // or view batches only logged a failure.
                response.Success = true;
                // ChannelsUpserted and ChannelLinksUpserted can hold counts of rows already
                // present rather than rows written, because both seeding methods return the
                // existing row count when they skip writing.
                response.Message = $"Deliverect schema verified successfully. {response.TablesCreated.Count} tables created, {response.ViewsCreated.Count} views provisioned, {response.ChannelsUpserted} channels synced, {response.ChannelLinksUpserted} channel links verified.";
                DebugHelper.Print("DeliverectSchemaHelper: {0}", response.Message);
            }
            catch (Exception ex)
            {
                // Any exception from the steps above lands here, including one from the seeding
                // calls, and the steps after the throw point are skipped.
                response.Success = false;
                response.Message = "Schema verification failed: " + ex.Message;
                DebugHelper.Print("DeliverectSchemaHelper CRITICAL ERROR: {0}", ex);
            }

            // The response is always returned, so callers read Success and Message instead of
            // catching exceptions.
            return response;
        }

        /// <summary>
        /// Checks whether a database table exists in the current database instance.
        /// </summary>
        private static bool CheckTableExists(string tableName)
        {
            // The table name is passed as a parameter and joined into the object name on the
            // server. OBJECT_ID returns NULL when no user table of that name exists in dbo.
            string sql = "SELECT OBJECT_ID(N'[dbo].[' + @TableName + N']', N'U')";
            var parameters = new SqlParameter[]
            {
                new SqlParameter("@TableName", tableName)
            };
            // Only the result table is used; the error text is dropped, so a failed query simply
            // reads as "missing".
            var (result, _, table) = DatabaseHelper.ExecuteQuery(sql, parameters);
            // True only when the query ran, returned a row, and that row holds a non-NULL object
            // ID.
            return result == "OK" && table != null && table.Rows.Count > 0 && table.Rows[0][0] != DBNull.Value;
        }

        /// <summary>
        /// Seeds the default deliverect settings for first outlet if table is empty.
        /// </summary>
        private static bool EnsureInitialDeliverectSettings()
        {
            // 1. First check if any rows exist in DeliverectSettings
            var (result1, _, table1) = DatabaseHelper.ExecuteQuery("SELECT COUNT(*) FROM dbo.DeliverectSettings;");
            // A non-empty table leaves the method without writing, so at most one default row is
            // added. If the count query fails, the code goes on to the insert.
            if (result1 == "OK" && table1 != null && table1.Rows.Count > 0)
            {
                // COUNT(*) comes back as an int in the first cell, and Convert handles the boxed
                // value.
                int count = Convert.ToInt32(table1.Rows[0][0]);
                if (count > 0)
                {
                    // Returning false here also tells the caller nothing was seeded, the same
                    // value used for a failed insert.
                    return false; // Already initialized
                }
            }

            // 2. Read current CustomerID, RestaurantID, OutletID from POSGeneralSettings
            long customerId = 0;
            // Each ID starts at 0, so a failed or empty POSGeneralSettings read leads straight to
            // the constants below.
            long restaurantId = 0;
            long outletId = 0;

            // TOP 1 with no ORDER BY takes whichever row the server returns first when there are
            // several.
            var (result2, _, table2) = DatabaseHelper.ExecuteQuery("SELECT TOP 1 Customer_ID, Restaurant_ID, Outlet_ID FROM dbo.POSGeneralSettings;");
            if (result2 == "OK" && table2 != null && table2.Rows.Count > 0)
            {
                // DBNull is checked for each column separately, so one NULL ID falls back on its
                // own while the others keep the values read.
                customerId = table2.Rows[0]["Customer_ID"] != DBNull.Value ? Convert.ToInt64(table2.Rows[0]["Customer_ID"]) : 0;
                restaurantId = table2.Rows[0]["Restaurant_ID"] != DBNull.Value ? Convert.ToInt64(table2.Rows[0]["Restaurant_ID"]) : 0;
                outletId = table2.Rows[0]["Outlet_ID"] != DBNull.Value ? Convert.ToInt64(table2.Rows[0]["Outlet_ID"]) : 0;
            }

            // Fallback to default IDs if empty
            if (customerId <= 0) customerId = 148;
            // Any ID that is zero, negative or unread is replaced by its fixed constant, so the
            // insert always gets three positive IDs.
            if (restaurantId <= 0) restaurantId = 201;
            if (outletId <= 0) outletId = 391;

            // Same Customer-Restaurant-Outlet format the blank-fill update uses, so seeded and
            // patched rows look alike.
            string jasmineLocationId = $"{customerId}-{restaurantId}-{outletId}";

            // 3. Insert initial DeliverectSettings record
            var parameters = new SqlParameter[]
            {
                new SqlParameter("@Customer_ID", customerId),
                new SqlParameter("@Restaurant_ID", restaurantId),
                new SqlParameter("@Outlet_ID", outletId),
                new SqlParameter("@Jasmine_Location_ID", jasmineLocationId)
            };

            // Mostly repeats the column defaults, except that PublicWebhookLocalUrl and
            // WebhookSecret are stored as empty strings rather than NULL. Credentials and location
            // IDs start empty and must be filled in later.
            var (resultInsert, errorInsert, _) = DatabaseHelper.ExecuteNonQuery(@"
                INSERT INTO dbo.DeliverectSettings 
                (
                    Customer_ID, Restaurant_ID, Outlet_ID,
                    isEnabled, Client_ID, Client_Secret, Account_ID, Location_ID, Jasmine_Location_ID,
                    useProductionAPI, PublicWebhookLocalUrl, EnableHmacValidation, WebhookSecret,
                    Auto_Accept, Auto_Print, Heartbeat_Interval_Sec, Default_Prep_Minutes,
                    Created_DateTime
                )
                VALUES
                (
                    @Customer_ID, @Restaurant_ID, @Outlet_ID,
                    1, N'', N'', N'', N'', @Jasmine_Location_ID,
                    0, N'', 0, N'',
                    1, 1, 60, 15,
                    GETDATE()
                );", parameters);

            // A true result is what SettingsInitialized reports, and it happens only when this run
            // inserted the row.
            if (resultInsert == "OK")
            {
                DebugHelper.Print("DeliverectSchemaHelper: Initialized default DeliverectSettings row for Customer {0}, Restaurant {1}, Outlet {2}", customerId, restaurantId, outletId);
                return true;
            }

            // A failed insert, for example a key clash with a row that appeared after the count,
            // is logged and reported as false.
            DebugHelper.Print("DeliverectSchemaHelper: Failed inserting initial DeliverectSettings: {0}", errorInsert);
            return false;
        }

        /// <summary>
        /// Upserts the master list of Deliverect sales channel names.
        /// Tries to fetch dynamically from live Deliverect REST API endpoint.
        /// Falls back to compile-time canonical regional channel catalogue if API is unavailable.
        /// </summary>
        public static async Task<int> UpsertDeliverectChannelsAsync()
        {
            // Stays empty unless the live fetch succeeds with at least one item; its count decides
            // between the live list, the fallback and keeping existing rows.
            var channelsToUpsert = new List<(long Id, string Name)>();

            try
            {
                // Attempt to fetch full channel catalog live from Deliverect
                var (status, message, channelList) = await DeliverectApiClient.GetAllChannelsAsync();

                // Status is compared with the exact text "Success". An empty list counts the same
                // as a failure, so an empty catalog never clears or overwrites stored channels.
                if (status == "Success" && channelList != null && channelList.Count > 0)
                {
                    foreach (var ch in channelList)
                    {
                        // Every live item is taken as is; repeated IDs are not removed and would
                        // be merged more than once below.
                        channelsToUpsert.Add((Id: ch.ChannelId, Name: ch.Name));
                    }
                    DebugHelper.Print("DeliverectSchemaHelper: Loaded {0} channels live from Deliverect API.", channelsToUpsert.Count);
                }
                else
                {
                    // The status and message from the client are logged, and the method goes on to
                    // the stored-row check.
                    DebugHelper.Print("DeliverectSchemaHelper: Deliverect API fetch returned {0} ({1}). Checking fallback...", status, message);
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Print("DeliverectSchemaHelper: Live channels fetch exception: {0}", ex.Message);
            }

            // If API failed or returned no items, check if table is empty and inject fallback
            if (channelsToUpsert.Count == 0)
            {
                // Reached only when no live channels were gathered. A failed count reads as 0,
                // which leads to the fallback list being written.
                var (resultCount, _, tableCount) = DatabaseHelper.ExecuteQuery("SELECT COUNT(*) FROM dbo.DeliverectChannels;");
                int existingRows = (resultCount == "OK" && tableCount != null && tableCount.Rows.Count > 0) ? Convert.ToInt32(tableCount.Rows[0][0]) : 0;

                // The fallback list is written only into an empty table, so stored channels are
                // never overwritten with built-in values.
                if (existingRows == 0)
                {
                    channelsToUpsert.AddRange(GetCanonicalFallbackChannels());
                    DebugHelper.Print("DeliverectSchemaHelper: Using fallback regional channels catalog ({0} channels).", channelsToUpsert.Count);
                }
                else
                {
                    DebugHelper.Print("DeliverectSchemaHelper: Keeping existing {0} channels in dbo.DeliverectChannels.", existingRows);
                    // Returns the existing row count without writing. With the API down and 12
                    // stored rows the method returns 12, which the caller reports as channels
                    // synced.
                    return existingRows;
                }
            }

            // Counts successful MERGE calls, not distinct rows, so an ID repeated in the list adds
            // to the count each time.
            int upsertCount = 0;
            foreach (var ch in channelsToUpsert)
            {
                var parameters = new SqlParameter[]
                {
                    new SqlParameter("@Channel_ID", ch.Id),
                    new SqlParameter("@Channel_Name", ch.Name)
                };

                // One MERGE per channel keyed on Channel_ID: an existing ID gets its name and
                // Updated_At refreshed, a new ID is inserted. Rows absent from the list are left
                // untouched.
                var (result, _, _) = DatabaseHelper.ExecuteNonQuery(@"
                MERGE INTO dbo.DeliverectChannels AS target
                USING (VALUES (@Channel_ID, @Channel_Name)) AS source (Channel_ID, Channel_Name)
                ON target.Channel_ID = source.Channel_ID
                WHEN MATCHED THEN
                    UPDATE SET Channel_Name = source.Channel_Name, Updated_At = GETDATE()
                WHEN NOT MATCHED THEN
                    INSERT (Channel_ID, Channel_Name, Updated_At)
                    VALUES (source.Channel_ID, source.Channel_Name, GETDATE());", parameters);

                // A failed MERGE is not logged on its own; it only lowers the returned count.
                if (result == "OK") upsertCount++;
            }

            DebugHelper.Print("DeliverectSchemaHelper: Upserted {0} channels into dbo.DeliverectChannels.", upsertCount);
            // The count equals the list length only when every MERGE returned OK.
            return upsertCount;
        }

        /// <summary>
        /// Returns the built-in sales channel catalogue used when the live fetch is unavailable.
        /// </summary>
        private static List<(long Id, string Name)> GetCanonicalFallbackChannels()
        {
            // Seventeen fixed ID and name pairs. They are written only by the empty-table path in
            // UpsertDeliverectChannelsAsync.
            return new List<(long Id, string Name)>
            {
                // Multi-Brand & Core Sales Channels
                (1, "DELIVERECT"), (20, "TALABAT"), (24, "JAHEZ"), (7, "UBER_EATS"), (4, "DELIVEROO"),
                (26, "HUNGERSTATION"), (482, "KEETA"), (28, "CAREEM"), (65, "NOON"), (29, "MRSOOL"),
                (30, "SNOONU"), (31, "RAFEEQ"), (32, "CARI"), (2, "JUST_EAT"), (3, "GLOVO"), (5, "DOORDASH"), (6, "GRUBHUB")
            };
        }

        /// <summary>
        /// Seeds default outlet-channel mapping links for the active outlet if the links table is completely empty.
        /// </summary>
        public static async Task<int> AutoSeedOutletChannelLinksAsync()
        {
            // 1. Verify if any channel links already exist
            var (result0, _, table0) = DatabaseHelper.ExecuteQuery("SELECT COUNT(*) FROM dbo.DeliverectOutletChannelsLinksIDs;");
            // A failed count query reads as 0, so seeding is then attempted.
            int existingLinks = (result0 == "OK" && table0 != null && table0.Rows.Count > 0) ? Convert.ToInt32(table0.Rows[0][0]) : 0;

            if (existingLinks > 0)
            {
                // Any existing link, active or not, stops seeding, and the existing count is
                // returned as if it had been verified.
                return existingLinks;
            }

            // 2. Retrieve active outlet settings credentials
            var settings = DeliverectSettingsHelper.GetSettings(false);
            // All three outlet IDs must be positive; otherwise nothing is seeded and 0 is returned
            // without calling the remote API.
            if (settings.Customer_ID <= 0 || settings.Restaurant_ID <= 0 || settings.Outlet_ID <= 0)
            {
                return 0;
            }

            // Counts only successful link upserts; whether the fallback runs depends on it staying
            // 0.
            int seeded = 0;

            // Attempt to sync current channel routing links dynamically from Deliverect
            try
            {
                // Items with no matching delivery company are skipped.
                var (status, message, linkItems) = await DeliverectApiClient.GetChannelLinksForLocationAsync(settings.Location_ID);
                // Location_ID comes from the settings as is. An empty or failed result writes
                // nothing and leaves seeded at 0 for the fallback below.
                if (status == "Success" && linkItems != null && linkItems.Count > 0)
                {
                    foreach (var item in linkItems)
                    {
                        // Try to find matching local DeliveryCompany
                        long mappedCompanyId = FindMatchingDeliveryCompanyId(settings.Customer_ID, settings.Restaurant_ID, item.ChannelId, item.Name);
                        // A return of 0 means neither the channel ID nor the name matched a
                        // DeliveryCompanies row for this customer and restaurant.
                        if (mappedCompanyId > 0)
                        {
                            // The link is stored under the item's channel ID, remote link ID and
                            // name, keyed together with the matched company.
                            bool upserted = UpsertOutletChannelLink(
                                settings.Customer_ID,
                                settings.Restaurant_ID,
                                settings.Outlet_ID,
                                mappedCompanyId,
                                item.ChannelId,
                                item.Id,
                                item.Name
                            );
                            if (upserted) seeded++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                DebugHelper.Print("DeliverectSchemaHelper.AutoSeedOutletChannelLinksAsync error: {0}", ex.Message);
            }

            // Fallback: If API fetch failed or returned nothing, fall back to test channel
            if (seeded == 0)
            {
                // Tries channel ID 1 and the name "Deliverect" through the same matching rules.
                // Without a match, no fallback link is written and 0 is returned.
                long fallbackCompanyId = FindMatchingDeliveryCompanyId(settings.Customer_ID, settings.Restaurant_ID, 1, "Deliverect");
                if (fallbackCompanyId > 0)
                {
                    // A fixed remote link ID used only for this fallback row, together with the
                    // name "Test channel".
                    string testId = "655b3f16baad63621dcc427c";
                    bool upserted = UpsertOutletChannelLink(
                        settings.Customer_ID,
                        settings.Restaurant_ID,
                        settings.Outlet_ID,
                        fallbackCompanyId,
                        1,
                        testId,
                        "Test channel"
                    );
                    // The fallback runs only when no live link was written, including after an
                    // exception partway through the loop. Partial live results therefore suppress
                    // it.
                    if (upserted) seeded++;
                }
            }

            return seeded;
        }

        /// <summary>
        /// Returns the Company_ID of a DeliveryCompanies row for the customer and restaurant, or 0.
        /// A match on the stored Deliverect_Channel_ID wins; only when that finds nothing is a name
        /// match tried. Both queries use TOP 1 without ORDER BY, so with several candidates the
        /// chosen row is not fixed. For example, a channel name "Shop North" matches a company
        /// named "Shop" because the name contains it.
        /// </summary>
        private static long FindMatchingDeliveryCompanyId(long customerId, long restaurantId, int channelId, string channelName)
        {
            // 1. Try exact match on Deliverect_Channel_ID
            string sqlExact = @"
                SELECT TOP 1 Company_ID 
                FROM dbo.DeliveryCompanies 
                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID 
                  AND Deliverect_Channel_ID = @Channel_ID;";
            
            // The channel ID is sent as an int parameter while Company_ID is read back through
            // Convert.ToInt64.
            var paramsExact = new SqlParameter[]
            {
                new SqlParameter("@Customer_ID", customerId),
                new SqlParameter("@Restaurant_ID", restaurantId),
                new SqlParameter("@Channel_ID", channelId)
            };

            var (res1, _, dt1) = DatabaseHelper.ExecuteQuery(sqlExact, paramsExact);
            // Any error in this query is treated as no match, and the name query runs next.
            if (res1 == "OK" && dt1 != null && dt1.Rows.Count > 0)
            {
                return Convert.ToInt64(dt1.Rows[0]["Company_ID"]);
            }

            // 2. Fallback fuzzy name match
            string sqlFuzzy = @"
                SELECT TOP 1 Company_ID 
                FROM dbo.DeliveryCompanies 
                WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID 
                  AND (Company_Name LIKE @Name OR @Name LIKE '%' + Company_Name + '%');";

            // The name is trimmed before both LIKE tests. The second test checks whether the
            // channel name contains the company name anywhere.
            var paramsFuzzy = new SqlParameter[]
            {
                new SqlParameter("@Customer_ID", customerId),
                new SqlParameter("@Restaurant_ID", restaurantId),
                new SqlParameter("@Name", channelName.Trim())
            };

            // Also treats a failed query as no match.
            var (res2, _, dt2) = DatabaseHelper.ExecuteQuery(sqlFuzzy, paramsFuzzy);
            if (res2 == "OK" && dt2 != null && dt2.Rows.Count > 0)
            {
                return Convert.ToInt64(dt2.Rows[0]["Company_ID"]);
            }

            // 0 is never a valid company here, because both callers test for a value greater than
            // 0 before writing a link.
            return 0;
        }

        /// <summary>
        /// Inserts or refreshes one outlet channel link and returns true when the MERGE reports OK.
        /// The match uses the same five columns as the table's primary key, so Link_ID and
        /// Created_DateTime of an existing row are kept.
        /// </summary>
        private static bool UpsertOutletChannelLink(long customerId, long restaurantId, long outletId, long companyId, long channelId, string channelLinkId, string channelLinkName)
        {
            var parameters = new SqlParameter[]
            {
                new SqlParameter("@Customer_ID", customerId),
                new SqlParameter("@Restaurant_ID", restaurantId),
                new SqlParameter("@Outlet_ID", outletId),
                new SqlParameter("@Company_ID", companyId),
                new SqlParameter("@Channel_ID", channelId),
                new SqlParameter("@Channel_Link_ID", channelLinkId),
                new SqlParameter("@Channel_Link_Name", channelLinkName)
            };

            // On a match it rewrites Channel_ID and the name, sets Is_Active back to 1 and stamps
            // Updated_DateTime, so a link switched off earlier becomes active again when reseeded.
            var (result, _, _) = DatabaseHelper.ExecuteNonQuery(@"
                MERGE INTO dbo.DeliverectOutletChannelsLinksIDs AS target
                USING (VALUES (@Customer_ID, @Restaurant_ID, @Outlet_ID, @Company_ID, @Channel_ID, @Channel_Link_ID, @Channel_Link_Name))
                    AS source (Customer_ID, Restaurant_ID, Outlet_ID, Company_ID, Channel_ID, Channel_Link_ID, Channel_Link_Name)
                ON  target.Customer_ID     = source.Customer_ID
                AND target.Restaurant_ID   = source.Restaurant_ID
                AND target.Outlet_ID       = source.Outlet_ID
                AND target.Company_ID      = source.Company_ID
                AND target.Channel_Link_ID = source.Channel_Link_ID
                WHEN MATCHED THEN
                    UPDATE SET 
                        Channel_ID        = source.Channel_ID,
                        Channel_Link_Name = source.Channel_Link_Name,
                        Is_Active         = 1,
                        Updated_DateTime  = GETDATE()
                WHEN NOT MATCHED THEN
                    INSERT (Customer_ID, Restaurant_ID, Outlet_ID, Company_ID, Channel_ID, Channel_Link_ID, Channel_Link_Name, Is_Active, Created_DateTime)
                    VALUES (source.Customer_ID, source.Restaurant_ID, source.Outlet_ID, source.Company_ID, source.Channel_ID, source.Channel_Link_ID, source.Channel_Link_Name, 1, GETDATE());", parameters);

            // Any failure, such as a name longer than the column allows, comes back as false
            // without an error being logged here.
            return result == "OK";
        }
    }
}
