namespace JasmineLocalAPI.DTOs
{
    // Per-item tag assignment. One row per (menu item, tag) pair,
    // carrying the tag's kind and descriptions alongside. Android builds
    // its item-by-tag-code index client-side after receiving the
    // Android_Tags + Item_Tags pair.
    //
    // Keying the pair on (Item_ID, Tag_Code) instead of (Item_Detail_ID,
    // Tag_Code) keeps the payload aligned with the app's existing
    // cardId model (cardId = "P:off:{Order_Upper_Line}").
    public class MenuItemTagDto
    {
        /// <summary>
        /// Keyed by Item_ID rather than the detail row, so an item carrying N tags arrives as N
        /// rows, one per Tag_Code.
        /// </summary>
        public long Item_ID { get; set; }       // FK into the menu details table's ID
        /// <summary>
        /// The kind and both descriptions repeat on every row for the same Tag_Code; the client can
        /// use these rows without a separate AppTagDto lookup.
        /// </summary>
        public string Tag_Code { get; set; } = string.Empty;  // joins AppTagDto.Tag_Code
        public string Tag_Kind { get; set; } = string.Empty;
        public string Tag_Description_PL { get; set; } = string.Empty;
        public string Tag_Description_SL { get; set; } = string.Empty;
    }
}
