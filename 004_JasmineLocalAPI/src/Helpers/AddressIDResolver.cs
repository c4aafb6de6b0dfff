/*
 * Looks up a customer's delivery address for one restaurant and creates it when it is not found,
 * then returns its id with the trimmed name and mobile. One connection runs a SELECT that matches
 * the mobile and every address part. Only when that SELECT finds nothing does it run an INSERT,
 * whose OUTPUT clause returns the new id. AddParameters gives both commands identical trimmed
 * values, so the same input finds a stored row again.
 */
using System.Data;
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers
{
    /// <summary>
    /// Finds the delivery address a restaurant keeps for a customer (by mobile number and address
    /// text) in dbo.CustomersAddresses, and records it when it is new, so a direct-delivery order
    /// can carry its Address_ID.
    /// </summary>
    public static class AddressIDResolver
    {
        /// <summary>
        /// Returns the trimmed name and mobile with the address id. Without a mobile number no
        /// address is kept and the id is 0; a failure is printed and also gives 0.
        /// </summary>
        public static async Task<(string Name, string Mobile, long AddressId)> ResolveAddressIdAsync(
            long customerId,
            long restaurantId,
            string? customerName,
            string? mobile,
            string? city,
            string? area,
            string? street,
            string? building,
            string? floor,
            string? apartment,
            string? notes)
        {
            // A null name or mobile becomes an empty string, and a blank mobile returns id 0
            // before any database work.
            string name = customerName?.Trim() ?? string.Empty;
            string phone = mobile?.Trim() ?? string.Empty;
            if (string.IsNullOrWhiteSpace(phone))
                return (name, phone, 0);

            try
            {
                using var connection = new SqlConnection(AppConfig.POSConnString);
                await connection.OpenAsync();
                // An address already kept for this mobile and text is reused; otherwise a new row gets the next id.
                using var cmd = new SqlCommand(@"
                    SELECT TOP (1) Address_ID
                    FROM dbo.CustomersAddresses
                    WHERE Customer_ID = @Customer_ID AND Restaurant_ID = @Restaurant_ID
                      AND Customer_Mobile = @Customer_Mobile
                      AND City = @City AND Area = @Area AND Street = @Street
                      AND Building = @Building AND Floor = @Floor AND Apartment = @Apartment
                    ORDER BY Address_ID;", connection);
                // Only customer, restaurant, mobile and the six address parts decide a match, so a
                // different name or different notes still reuse the stored row.
                AddParameters(cmd, customerId, restaurantId, name, phone, city, area, street, building, floor, apartment, notes);
                object? result = await cmd.ExecuteScalarAsync();

                // No row, or a row whose Address_ID is NULL, counts as not found.
                if (result == null || result == DBNull.Value)
                {
                    using var insert = new SqlCommand(@"
                        INSERT INTO dbo.CustomersAddresses
                            (Customer_ID, Restaurant_ID, Customer_Name, Customer_Mobile, City, Area, Street, Building, Floor, Apartment, Address_Notes, Created_DateTime)
                        OUTPUT inserted.Address_ID
                        VALUES
                            (@Customer_ID, @Restaurant_ID, @Customer_Name, @Customer_Mobile, @City, @Area, @Street, @Building, @Floor, @Apartment, @Address_Notes, GETDATE());", connection);
                    // The insert needs its own parameters, since a SqlParameter can belong to only
                    // one command.
                    AddParameters(insert, customerId, restaurantId, name, phone, city, area, street, building, floor, apartment, notes);
                    result = await insert.ExecuteScalarAsync();
                }

                // Convert.ToInt64 accepts whichever integer type the column has, and a missing
                // value gives 0.
                long addressId = result == null || result == DBNull.Value ? 0 : Convert.ToInt64(result);
                return (name, phone, addressId);
            }
            catch (Exception ex)
            {
                // Only the message is printed, and a failure returns 0 just as a missing mobile
                // does, so the caller cannot tell the two apart.
                DebugHelper.Print("AddressIDResolver: could not resolve the address for {0}: {1}", phone, ex.Message);
                return (name, phone, 0);
            }
        }

        private static void AddParameters(SqlCommand cmd, long customerId, long restaurantId, string name, string phone,
            string? city, string? area, string? street, string? building, string? floor, string? apartment, string? notes)
        {
            cmd.Parameters.Add("@Customer_ID", SqlDbType.BigInt).Value = customerId;
            cmd.Parameters.Add("@Restaurant_ID", SqlDbType.BigInt).Value = restaurantId;
            cmd.Parameters.Add("@Customer_Name", SqlDbType.NVarChar, 200).Value = name;
            cmd.Parameters.Add("@Customer_Mobile", SqlDbType.NVarChar, 50).Value = phone;
            // Missing parts are sent as empty strings, not NULL, because = never matches NULL. For
            // example, a null floor stored as '' is found the next time by Floor = ''.
            cmd.Parameters.Add("@City", SqlDbType.NVarChar, 200).Value = city?.Trim() ?? string.Empty;
            cmd.Parameters.Add("@Area", SqlDbType.NVarChar, 200).Value = area?.Trim() ?? string.Empty;
            cmd.Parameters.Add("@Street", SqlDbType.NVarChar, 400).Value = street?.Trim() ?? string.Empty;
            cmd.Parameters.Add("@Building", SqlDbType.NVarChar, 100).Value = building?.Trim() ?? string.Empty;
            cmd.Parameters.Add("@Floor", SqlDbType.NVarChar, 50).Value = floor?.Trim() ?? string.Empty;
            cmd.Parameters.Add("@Apartment", SqlDbType.NVarChar, 50).Value = apartment?.Trim() ?? string.Empty;
            // Notes alone may go in as NULL, since the lookup never compares them.
            cmd.Parameters.Add("@Address_Notes", SqlDbType.NVarChar, 500).Value = (object?)notes?.Trim() ?? DBNull.Value;
        }
    }
}
