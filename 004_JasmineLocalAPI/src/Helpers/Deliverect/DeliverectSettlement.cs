/*
 * Handles the database side of Deliverect orders, which are the OrdersMaster rows with
 * Order_Origin 4. It serializes intake for each integrator order id, records the inbound webhook
 * in the tracker, decides whether an order can be accepted, and writes the acceptance together
 * with any prepaid payment. Every query is built through OrderCommand, which binds the same tenant
 * and order keys. Acceptance happens in two steps: PrepareAcceptanceAsync reads outside any
 * transaction and returns a status with an Acceptance, then ApplyAcceptanceAsync writes that
 * result inside the caller's transaction and rechecks the order state. LockIntakeAsync needs a
 * live transaction, because the lock belongs to it and is released when the transaction ends.
 */
using System.Data;
using JasmineLocalAPI.DTOs;
using JasmineLocalAPI.Services;
using SqlCommand = Microsoft.Data.SqlClient.SqlCommand;
using SqlConnection = Microsoft.Data.SqlClient.SqlConnection;
using SqlDataReader = Microsoft.Data.SqlClient.SqlDataReader;
using SqlParameter = Microsoft.Data.SqlClient.SqlParameter;
using SqlTransaction = Microsoft.Data.SqlClient.SqlTransaction;

namespace JasmineLocalAPI.Helpers.Deliverect;

internal static class DeliverectSettlement
{
    /// <summary>
    /// Status that PrepareAcceptanceAsync returns for a prepaid order when no company resolves from
    /// the mapping and the caller gave no usable company.
    /// </summary>
    internal const string CompanyRequired = "CompanyRequired";

    internal static SqlCommand OrderCommand(
        string sql,
        SqlConnection connection,
        SqlTransaction? transaction,
        long customerId,
        long restaurantId,
        long outletId,
        long masterId = 0)
    {
        var command = new SqlCommand(sql, connection, transaction);
        command.Parameters.Add("@CustomerId", SqlDbType.BigInt).Value = customerId;
        command.Parameters.Add("@RestaurantId", SqlDbType.BigInt).Value = restaurantId;
        command.Parameters.Add("@OutletId", SqlDbType.BigInt).Value = outletId;
        command.Parameters.Add("@MasterId", SqlDbType.BigInt).Value = masterId;
        return command;
    }

    /// <summary>
    /// Takes an exclusive, transaction-owned app lock named from the tenant keys and the Deliverect
    /// id, waiting up to 15 seconds, and then looks up an existing order with that id. It returns
    /// (0, 0) when no order exists, so the caller can insert one while still holding the lock. A
    /// second delivery of the same webhook waits until the first transaction commits or rolls back,
    /// and then sees that order.
    /// </summary>
    internal static async Task<(long MasterId, long OrderSeq)> LockIntakeAsync(
        SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId,
        long outletId, string deliverectId)
    {
        await using var command = OrderCommand("""
DECLARE @Result int;
EXEC @Result = sys.sp_getapplock @Resource = @LockName, @LockMode = 'Exclusive',
    @LockOwner = 'Transaction', @LockTimeout = 15000;
IF @Result < 0 THROW 50001, 'Could not lock Deliverect order registration.', 1;

SELECT TOP (1) Master_ID, Order_Seq FROM dbo.OrdersMaster
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
  AND Order_Origin = 4 AND Integrator_Order_ID = @DeliverectId
ORDER BY Master_ID;
""", connection, transaction, customerId, restaurantId, outletId);
        // For customer 1, restaurant 2, outlet 3 and id "abc", the lock name is
        // "Deliverect:1:2:3:abc". It is bound as nvarchar(255), which matches the length limit
        // sp_getapplock puts on resource names.
        command.Parameters.Add("@LockName", SqlDbType.NVarChar, 255).Value = $"Deliverect:{customerId}:{restaurantId}:{outletId}:{deliverectId}";
        command.Parameters.Add("@DeliverectId", SqlDbType.NVarChar, 100).Value = deliverectId;
        await using var reader = await command.ExecuteReaderAsync();
        // Order_Seq goes through Convert.ToInt64, so any integer column type reads correctly.
        // ORDER BY Master_ID picks the lowest id if duplicates exist.
        return await reader.ReadAsync()
            ? (reader.GetInt64(0), Convert.ToInt64(reader[1])) : (0, 0);
    }

    internal static async Task RegisterIntakeAsync(
        SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId,
        long outletId, long masterId, long orderSeq, CreateOrderWithDetailsRequest request,
        DeliverectIntake intake)
    {
        // Writes the status 10 "Webhook Inbound" tracker row. Later queries in this class locate
        // the intake row by that status and source, so those values must stay in step with them.
        await DeliverectTrackerHelper.WriteTransitionAsync(
            connection, transaction, customerId, restaurantId, outletId, masterId, orderSeq,
            request.Integrator_Order_ID, 10, "Webhook Inbound", "Deliverect",
            channelOrderDisplayId: intake.ChannelDisplayId, channelName: intake.ChannelName,
            rawPayload: intake.RawPayload);

        // Orders that need manual acceptance or a company choice get Notify_After_Utc stamped,
        // which is what HasPendingNotificationAsync detects. The CASE has no ELSE, so Reason
        // becomes NULL unless a company is required.
        if (!intake.AutoAccept || intake.CompanySelectionRequired)
        {
            await using var notify = OrderCommand("""
UPDATE dbo.DeliverectOrdersTracker
SET Notify_After_Utc = SYSUTCDATETIME(),
    Reason = CASE WHEN @CompanyRequired = 1 THEN 'Choose a delivery company to accept the prepaid order.' END
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
  AND Master_ID = @MasterId AND New_Status = 10 AND Action_Source = 'Webhook Inbound';
""", connection, transaction, customerId, restaurantId, outletId, masterId);
            notify.Parameters.Add("@CompanyRequired", SqlDbType.Bit).Value = intake.CompanySelectionRequired;
            await notify.ExecuteNonQueryAsync();
        }
    }

    /// <summary>
    /// Opens its own connection and runs outside any transaction. It returns true when any tracker
    /// row for the order has Notify_After_Utc set.
    /// </summary>
    internal static async Task<bool> HasPendingNotificationAsync(
        long customerId, long restaurantId, long outletId, long masterId)
    {
        await using var connection = new SqlConnection(AppConfig.POSConnString);
        await connection.OpenAsync();
        await using var command = OrderCommand("""
SELECT TOP (1) 1 FROM dbo.DeliverectOrdersTracker
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId
  AND Master_ID = @MasterId AND Notify_After_Utc IS NOT NULL;
""", connection, null, customerId, restaurantId, outletId, masterId);
        return await command.ExecuteScalarAsync() is not null;
    }

    /// <summary>
    /// Returns "NotFound", "InvalidState", CompanyRequired or "Ready". Only "Ready" carries an
    /// Acceptance.
    /// </summary>
    internal static async Task<(string Value, Acceptance? Acceptance)> PrepareAcceptanceAsync(
        SqlConnection connection, long customerId, long restaurantId, long outletId,
        long masterId, long? selectedCompanyId)
    {
        DateTime workingDate;
        decimal amount;
        int platformChannelId;
        bool prepaid;
        string channelName;
        string? channelLink;
        // Reads in one row the order total (net value plus tips, with null tips counted as 0), the
        // isAlreadyPaid flag from the active-order payload, and the channel name and channelLink
        // from the earliest intake tracker row. channelLink is only extracted when the raw payload
        // is valid JSON.
        await using (var command = OrderCommand("""
SELECT om.Financial_Status, om.Kitchen_Status, om.Integrator_Order_ID, om.Working_Date,
    om.Value_Net + COALESCE(om.Order_Tips, 0), COALESCE(om.Platform_Channel_ID, 0),
    TRY_CONVERT(bit, JSON_VALUE(ao.Operational_Payload_Json, '$.isAlreadyPaid')),
    intake.Channel_Name,
    JSON_VALUE(CASE WHEN ISJSON(intake.Raw_Payload) = 1 THEN intake.Raw_Payload END, '$.channelLink')
FROM dbo.OrdersMaster om
LEFT JOIN dbo.OmniChannel_ActiveOrders ao ON ao.Customer_ID = om.Customer_ID
    AND ao.Restaurant_ID = om.Restaurant_ID AND ao.Outlet_ID = om.Outlet_ID AND ao.Master_ID = om.Master_ID
OUTER APPLY (
    SELECT TOP (1) t.Channel_Name, t.Raw_Payload FROM dbo.DeliverectOrdersTracker t
    WHERE t.Customer_ID = om.Customer_ID AND t.Restaurant_ID = om.Restaurant_ID
      AND t.Outlet_ID = om.Outlet_ID AND t.Master_ID = om.Master_ID
      AND t.New_Status = 10 AND t.Action_Source = 'Webhook Inbound'
    ORDER BY t.Tracker_ID
) intake
WHERE om.Customer_ID = @CustomerId AND om.Restaurant_ID = @RestaurantId AND om.Outlet_ID = @OutletId
  AND om.Master_ID = @MasterId AND om.Order_Origin = 4;
""", connection, null, customerId, restaurantId, outletId, masterId))
        await using (var reader = await command.ExecuteReaderAsync())
        {
            if (!await reader.ReadAsync())
                return ("NotFound", null);
            // Only an order that is still Open financially and New in the kitchen can be accepted.
            if (reader.GetString(0) != "Open")
                return ("InvalidState", null);
            if (reader.GetString(1) != "New")
                return ("InvalidState", null);
            // A missing integrator id blocks acceptance. So does a missing isAlreadyPaid flag,
            // whether because there is no active-order row or because the value does not convert
            // to bit.
            if (reader.IsDBNull(2) || reader.IsDBNull(6))
                return ("InvalidState", null);

            workingDate = reader.GetDateTime(3);
            amount = reader.GetDecimal(4);
            platformChannelId = Convert.ToInt32(reader[5]);
            prepaid = reader.GetBoolean(6);
            // An empty channel name and a null channel link are what the company resolver receives
            // when no intake row exists.
            channelName = reader.IsDBNull(7) ? string.Empty : reader.GetString(7);
            channelLink = reader.IsDBNull(8) ? null : reader.GetString(8);
        }
        // Orders that are not prepaid keep company 0 and no payment, so ApplyAcceptanceAsync
        // leaves the pay option, account and company untouched.
        long companyId = 0, accountId = 0;
        string? companyName = null;
        PaymentTenderDto? payment = null;
        if (prepaid)
        {
            (companyId, companyName, accountId) = await DeliveryCompaniesCloudService
                .ResolveCompanyFromLocalDbAsync(
                    connection, customerId, restaurantId, channelLink, platformChannelId, channelName,
                    transaction: null, requireMappedAccount: true);
            // The selected company is used only when the mapping fails to give both a company and
            // an account. A mapped result overrides any selectedCompanyId.
            if (companyId <= 0 || accountId <= 0)
            {
                if (selectedCompanyId is null) return (CompanyRequired, null);
                companyId = selectedCompanyId.Value;
                // The selected company must be active and have a positive receivables account for
                // this customer and restaurant. Otherwise the caller is asked to choose again.
                await using var account = OrderCommand("""
SELECT Receivables_Account, Company_Name FROM dbo.DeliveryCompanies
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Company_ID = @CompanyId
  AND isActive = 1 AND Receivables_Account > 0;
""", connection, null, customerId, restaurantId, outletId);
                account.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = companyId;
                await using var accountReader = await account.ExecuteReaderAsync();
                if (!await accountReader.ReadAsync()) return (CompanyRequired, null);
                accountId = accountReader.GetInt64(0);
                companyName = accountReader.GetString(1);
            }
            // The whole order total becomes a single tender. For example, a net value of 20.00
            // plus 2.50 in tips gives a payment of 22.50.
            payment = new PaymentTenderDto { PaymentKind = "Mobile App Company", AccountId = accountId,
                AccountName = companyName!, Amount = amount };
        }
        return ("Ready", new Acceptance(workingDate, companyId, payment));
    }

    internal static async Task ApplyAcceptanceAsync(
        SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId,
        long outletId, long masterId, Acceptance acceptance, string actor)
    {
        // The Open and New conditions are checked again in the UPDATE. If another request changed
        // the order after PrepareAcceptanceAsync ran, zero rows match and the exception stops the
        // payment insert, so the caller can roll back.
        await using (var acceptCommand = OrderCommand("""
UPDATE dbo.OrdersMaster SET Kitchen_Status = 'Accepted',
    Order_PayOption = CASE WHEN @CompanyId > 0 THEN 'Mobile App Company' ELSE Order_PayOption END,
    Account_ID = CASE WHEN @CompanyId > 0 THEN @AccountId ELSE Account_ID END,
    Company_ID = CASE WHEN @CompanyId > 0 THEN @CompanyId ELSE Company_ID END
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Master_ID = @MasterId
    AND Financial_Status = 'Open' AND Kitchen_Status = 'New';
""", connection, transaction, customerId, restaurantId, outletId, masterId))
        {
            acceptCommand.Parameters.Add("@CompanyId", SqlDbType.BigInt).Value = acceptance.CompanyId;
            // AccountId is 0 when there is no payment. The SQL ignores it in that case, because it
            // only writes the account when CompanyId > 0.
            acceptCommand.Parameters.Add("@AccountId", SqlDbType.BigInt).Value = acceptance.Payment?.AccountId ?? 0L;
            if (await acceptCommand.ExecuteNonQueryAsync() != 1)
                throw new InvalidOperationException("The order changed before acceptance could be saved.");
        }
        if (acceptance.Payment is not null)
            await InsertPaymentAsync(connection, transaction, customerId, restaurantId, outletId,
                masterId, acceptance.WorkingDate, actor, acceptance.Payment);
    }

    internal static async Task InsertPaymentAsync(
        SqlConnection connection, SqlTransaction transaction, long customerId, long restaurantId,
        long outletId, long masterId, DateTime workingDate, string actor, PaymentTenderDto payment)
    {
        // The next Payment_ID is the outlet's counter plus 1, read under UPDLOCK. The lock is held
        // until the transaction ends, so concurrent payments for the same outlet take turns. A
        // counter of 41 gives payment 42, and the counter is then stored as 42.
        await using var command = OrderCommand("""
DECLARE @PaymentId bigint;
SELECT @PaymentId = Counter_Value + 1 FROM dbo.OutletsCounters WITH (UPDLOCK)
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Counter_Kind = 'Payment_ID';

INSERT INTO dbo.OrdersPayments
    (Customer_ID, Restaurant_ID, Outlet_ID, Master_ID, Payment_ID, Working_Date, Order_PayOption, Account_ID, Account_Name, Amount, Cashier_Name)
VALUES
    (@CustomerId, @RestaurantId, @OutletId, @MasterId, @PaymentId, @WorkingDate, @PayOption, @AccountId, @AccountName, @Amount, @Actor);

UPDATE dbo.OutletsCounters SET Counter_Value = @PaymentId
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Counter_Kind = 'Payment_ID';
""", connection, transaction, customerId, restaurantId, outletId, masterId);
        command.Parameters.Add("@WorkingDate", SqlDbType.DateTime).Value = workingDate;
        command.Parameters.Add("@PayOption", SqlDbType.NVarChar, 255).Value = payment.PaymentKind;
        command.Parameters.Add("@AccountId", SqlDbType.BigInt).Value = payment.AccountId;
        command.Parameters.Add("@AccountName", SqlDbType.NVarChar, 255).Value = payment.AccountName ?? "";
        // Bound as decimal(12,3), so 22.5 is sent as 22.500.
        var amount = command.Parameters.Add("@Amount", SqlDbType.Decimal);
        amount.Precision = 12;
        amount.Scale = 3;
        amount.Value = payment.Amount;
        command.Parameters.Add("@Actor", SqlDbType.NVarChar, 255).Value = actor;
        await command.ExecuteNonQueryAsync();
    }

    internal static async Task<List<PaymentTenderDto>> ReadPaymentsAsync(
        SqlConnection connection, SqlTransaction transaction, long customerId,
        long restaurantId, long outletId, long masterId)
    {
        // Returns the order's tenders in Payment_ID order, or an empty list when none exist. It
        // runs inside the caller's transaction, so it sees payments inserted earlier in that same
        // transaction.
        await using var command = OrderCommand("""
SELECT Order_PayOption, Account_ID, Account_Name, Amount FROM dbo.OrdersPayments
WHERE Customer_ID = @CustomerId AND Restaurant_ID = @RestaurantId AND Outlet_ID = @OutletId AND Master_ID = @MasterId
ORDER BY Payment_ID;
""", connection, transaction, customerId, restaurantId, outletId, masterId);
        await using var reader = await command.ExecuteReaderAsync();
        var payments = new List<PaymentTenderDto>();
        while (await reader.ReadAsync())
            payments.Add(new PaymentTenderDto { PaymentKind = reader.GetString(0),
                AccountId = reader.GetInt64(1), AccountName = reader.GetString(2), Amount = reader.GetDecimal(3) });
        return payments;
    }

    /// <summary>
    /// For orders that are not prepaid, CompanyId is 0 and Payment is null.
    /// </summary>
    internal sealed record Acceptance(DateTime WorkingDate, long CompanyId, PaymentTenderDto? Payment);
}
