/*
 * Describes one cell of a paged kitchen display board: its grid position, the order shown there if
 * any, and that order's grouped items. IsVisible is false for padding cells.
 */
using Jasmine.Outlet.Core.DTOs;

namespace Jasmine.Outlet.Core.Services;

public class KdsBoardColumnSlot
{
    public int SlotIndex { get; set; }

    public int RowIndex { get; set; }

    public int ColumnIndex { get; set; }

    public OrderMasterDto? Master { get; set; }

    public List<GroupedKdsOrderDetailDto> Items { get; set; } = new();

    public bool IsVisible => Master != null;
}
