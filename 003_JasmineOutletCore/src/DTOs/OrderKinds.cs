namespace Jasmine.Outlet.Core.DTOs
{
    /// <summary>
    /// Order kind values used on the create request.
    /// </summary>
    public static class OrderKinds
    {
        /// <summary>
        /// These values are stored in CreateOrderMasterRequest.Order_Kind, so changing one alters
        /// the meaning of existing requests.
        /// </summary>
        public const long DineIn          = 1;
        public const long Takeaway        = 2;
        public const long DirectDelivery  = 3;
        public const long Catering        = 4;
        public const long Wastage         = 5;
        public const long DeliveryCompany = 6;
    }
}
