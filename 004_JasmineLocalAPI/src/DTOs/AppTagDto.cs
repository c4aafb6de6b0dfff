namespace JasmineLocalAPI.DTOs
{
    // Per-item tags system (Deliverect-learner sync).
    // Mirrors the app-tags table (cloud → local mirror). Sent to the
    // Android app as a snapshot on every SyncOrders poll, same pattern
    // as Attach_Sets + the 3 lookup pulls.
    //
    // Deliverect_Tag_ID is the cloud's stable integer tag id (present
    // for Deliverect-originated tags, NULL for locally-created ones).
    // The string Tag_Code is the wire identifier actually used in item
    // requests.
    public class AppTagDto
    {
        // Null for app-originated tags; set for Deliverect-sourced ones.
        public int? Deliverect_Tag_ID { get; set; }

        // Stable wire identifier, e.g. "DELIVERECT_MEALS_FOR_TODDLER".
        public string Tag_Code { get; set; } = string.Empty;

        // Short category slug: "meal" | "category" | "platform" |
        // "cuisine" | "promotion" | "allergen" | "is_a" | "app_github"
        // | "app_sharekey" | "app_customgroup". Categorization only —
        // flow switches key on Tag_Code.
        public string Tag_Kind { get; set; } = string.Empty;

        // English display text.
        public string Tag_Description_PL { get; set; } = string.Empty;

        // Sinhala translation.
        public string Tag_Description_SL { get; set; } = string.Empty;
    }
}
