/*
 * Plain settings holder that DeliverectSettingsHelper.LoadFromDatabase fills from one
 * dbo.DeliverectSettings row. The initializers are the values kept for NULL columns, and a default
 * instance is what GetSettings serves when the first load fails.
 */
using Microsoft.Data.SqlClient;

namespace JasmineLocalAPI.Helpers.Deliverect
{
    public class DeliverectSettingsEntity
    {
        public long Customer_ID { get; set; } = 0;
        public long Restaurant_ID { get; set; } = 0;
        public long Outlet_ID { get; set; } = 0;
        public bool IsEnabled { get; set; } = false;

        public string Client_ID { get; set; } = string.Empty;
        public string Client_Secret { get; set; } = string.Empty;
        public string Account_ID { get; set; } = string.Empty;
        public string Location_ID { get; set; } = string.Empty;
        /// <summary>
        /// Stays empty when the query result lacks this column, not only when the column is NULL.
        /// </summary>
        public string Jasmine_Location_ID { get; set; } = string.Empty;

        public bool UseProductionAPI { get; set; } = false;
        public string PublicWebhookLocalUrl { get; set; } = string.Empty;

        public bool EnableHmacValidation { get; set; } = false;
        public string WebhookSecret { get; set; } = string.Empty;

        public bool Auto_Accept { get; set; } = false;
        public bool Auto_Print { get; set; } = false;

        /// <summary>
        /// LoadFromDatabase repeats this 600 and the 15 below for NULL columns, so keep both places
        /// in step.
        /// </summary>
        public int Heartbeat_Interval_Sec { get; set; } = 600;
        public int Default_Prep_Minutes { get; set; } = 15;
    }
}
