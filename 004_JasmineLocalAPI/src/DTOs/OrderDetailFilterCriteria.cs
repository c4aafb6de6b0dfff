using System.Collections.Generic;

/// <summary>
/// This DTO formalizes how incoming parameters to
/// the API action functions standardizes the process of 
/// conversion of JSON-object passed by incoming messages
/// into C# protocols etc.
/// </summary>
namespace JasmineLocalAPI.DTOs
{
    /// <summary>
    /// Null filter fields are ignored; OnlyActive alone defaults to true, so callers must send
    /// false explicitly to include inactive details.
    /// </summary>
    public class OrderDetailFilterCriteria
    {
        public long? Customer_ID { get; set; }
        public long? Restaurant_ID { get; set; }
        public long? Outlet_ID { get; set; }
        public long? Master_ID { get; set; }

        public List<long>? Master_IDs { get; set; }

        public long? Detail_ID { get; set; }
        public bool? OnlyActive { get; set; } = true;

        // Station filter (only one filter - no combined filters allowed)
        public long? Station_ID { get; set; }

        // Kitchen-workbench sub-page status filters (only one filter allowed)
        public bool? OnlySent { get; set; }
        /// <summary>
        /// OnlyUnserved is a nullable bool, while OnlyMastersWithUnservedItems is a plain bool
        /// defaulting to false, so only the former can be absent.
        /// </summary>
        public bool? OnlyUnserved { get; set; }
        
        // Folds 'mark as delivered' into the dine-out
        // control panel's existing detail SP (no new endpoint/SP/shape).
        // When the Serving Station is the active filter, detail rows are
        // narrowed to this master's qualifying 'partial' rows
        // (Total_Units > Started_Units AND Started_Units > 0 — i.e.
        // currently waiting, not yet all done, not already served) so
        // the movement counter starts at a true 0 of N rather than
        // counting rows that were never part of the action to begin with
        public bool OnlyMastersWithUnservedItems { get; set; }
    }
}
