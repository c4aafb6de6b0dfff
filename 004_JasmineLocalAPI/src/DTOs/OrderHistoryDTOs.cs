namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Optional filters for the browse mode of order-history, mirroring the
    /// modal's filter bar. Null or blank fields are ignored. Status is split
    /// into segments (Outcome, Settlement, Fulfillment, Platform); each
    /// narrows the results when set.
    /// </summary>
    public sealed class OrderHistoryQuery
    {
        /// <summary>Open-date lower bound, inclusive. Required in custom mode.</summary>
        public DateOnly? From { get; set; }

        /// <summary>Open-date upper bound, inclusive. Required in custom mode.</summary>
        public DateOnly? To { get; set; }

        /// <summary>
        /// Reference to locate — an order_seq number, or an aggregator order
        /// reference when ReferenceType is "platform". Non-platform references
        /// must be positive whole numbers; length is checked in IsValid.
        /// </summary>
        public string? Reference { get; set; }

        /// <summary>
        /// How to interpret Reference: "local" (this restaurant's own order
        /// number — the default), "sequence" (jump straight to a Master_ID), or
        /// "platform" (aggregator order reference).
        /// </summary>
        public string ReferenceType { get; set; } = "local";

        /// <summary>
        /// Outcome segment of the Status dimension. "completed" (the default),
        /// "closed", "cancelled", "rejected", "forced", or "awaiting".
        /// </summary>
        public string Outcome { get; set; } = "completed";

        /// <summary>
        /// Settlement segment of status: "cashier" or "platform"; null for either.
        /// </summary>
        public string? Settlement { get; set; }

        /// <summary>
        /// Fulfillment-type segment. The four dine-in-context types: 1 dine_in,
        /// 2 take_away, 3 room_service/hotel, 6 vehicle_service.
        /// </summary>
        public int? Fulfillment { get; set; }

        /// <summary>Ordering channel ID.</summary>
        public int? Platform { get; set; }

        /// <summary>"current", "previous", or "custom" (uses From and To).</summary>
        public string DateMode { get; set; } = "current";

        /// <summary>1-based page number.</summary>
        public int Page { get; set; } = 1;

        /// <summary>
        /// Checks the query before it is sent: dates when custom mode, a
        /// digits-only Reference that fits an Int in sequence mode, any
        /// non-blank reference text in platform mode, a bounded page,
        /// and known filter tokens.
        /// </summary>
        public bool IsValid()
        {
            // Page tops out at 42949672 so that a later page-times-size offset stays in range;
            // custom mode needs From in 1753 or later, From <= To, and To below DateOnly.MaxValue,
            // so To plus one day cannot overflow. For example, From 2026-03-01 and To 2026-02-28
            // fails.
            return
                // 1-based, and bounded well below the driver's envelope.
                Page > 0 && Page <= 42949672
                && DateMode is "current" or "previous" or "custom"
                && (DateMode != "custom"
                    || (From is { Year: >= 1753 } from && To is { } to
                        && from <= to && to < DateOnly.MaxValue))
                // The four segments and their tokens must match the
                // driver.
                && Outcome is "completed" or "closed" or "cancelled"
                    or "rejected" or "forced" or "awaiting"
                && Settlement is null or "cashier" or "platform"
                && (Fulfillment is null or 1 or 2 or 3 or 6)
                && ReferenceType is "local" or "sequence" or "platform"
                && (string.IsNullOrWhiteSpace(Reference)
                    || (Reference.Trim().Length <= 100
                        // platform refs are free text, so any non-blank
                        // value is usable.
                        && (ReferenceType == "platform"
                            || (long.TryParse(Reference, out var refSeq) && refSeq > 0
                                && (ReferenceType != "sequence"
                                    || refSeq <= int.MaxValue)))));
        }
    }

    /// <summary>
    /// One row of the History modal's list area: a masters-level order
    /// record, minus Cashier_Name.
    /// Order_Tips and Value_With_Tips are set separately from the constructor.
    /// </summary>
    public sealed record OrderHistoryRow(
        long Master_ID,
        int Order_Seq,
        int Order_Kind,
        string Order_Upper_Line,
        string Order_Downer_Line,
        DateTime Working_Date,
        DateTime? Close_DateTime,
        decimal Value_Net,
        string Outcome
    )
    {
        /// <summary>
        /// These are init-only and outside the positional list, so callers set them with an object
        /// initializer after the constructor; if they are left unset, both read 0.
        /// </summary>
        public decimal Order_Tips { get; init; }
        public decimal Value_With_Tips { get; init; }
    }

    /// <summary>
    /// A distinct ordering channel found among the returned orders -
    /// id and display name, for the modal's Platform filter.
    /// </summary>
    public sealed record OrderHistoryChannel(int Id, string Name);

    /// <summary>One page of history results.</summary>
    public sealed record OrderHistoryResult(
        DateTime? WorkingDate,
        DateTime? From,
        DateTime? To,
        List<OrderHistoryRow> Orders,
        List<OrderHistoryChannel> Channels,
        bool HasMore
    );
}
