/*
 * Describes a dine-in table and its section, with a title that joins both names.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class DinnerTableDto
{
    public long DT_ID { get; set; }
    public long Section_ID { get; set; }
    public string DT_Name { get; set; } = string.Empty;
    public string Section_Name { get; set; } = string.Empty;
    public int DT_Seats { get; set; }
    public bool IsActive { get; set; }
    public bool IsOccupied { get; set; }

    /// <summary>
    /// A whitespace-only Section_Name gives the table name alone; otherwise section "Hall" and
    /// table "T5" give "Hall, T5".
    /// </summary>
    public string DisplayTitle => string.IsNullOrWhiteSpace(Section_Name)
        ? DT_Name
        : Section_Name + ", " + DT_Name;
}
