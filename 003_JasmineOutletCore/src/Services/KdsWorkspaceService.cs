/*
 * Holds the kitchen display state for one station: the fetched order masters sorted by Master_ID,
 * their grouped details keyed by master ID, the selected order, the page being shown and the
 * server's queue count. Two refresh paths fill this state. The tablet path loads the masters and
 * then the details of only the selected order. The board path fetches the masters and all details
 * in parallel and groups them per order. GetCurrentPageSlots turns the current page into a fixed
 * grid of slots, and CheckForNewOrdersAsync fetches only the queue count, so a new-order badge can
 * be shown without reloading orders.
 */
using Jasmine.Outlet.Core.DTOs;
using Jasmine.Outlet.Core.Helpers;

namespace Jasmine.Outlet.Core.Services;
public class KdsWorkspaceService
{
    private readonly JasmineLocalApiClient _apiClient;
    /// <summary>
    /// Grid sizes start at the helper defaults, and both setters pass values through the helper's
    /// clamp methods, so SlotsPerPage always comes from clamped sizes.
    /// </summary>
    private int _gridColumns = KdsOrderHelper.DefaultKdsColumns;
    private int _gridRows = KdsOrderHelper.DefaultKdsRows;

    public List<OrderMasterDto> CurrentMasters { get; private set; } = new();
    
    public Dictionary<long, List<GroupedKdsOrderDetailDto>> GroupedDetailsByMasterId { get; private set; } = new();
    
    public int GridColumns
    {
        get => _gridColumns;
        set => _gridColumns = KdsOrderHelper.ClampKdsColumns(value);
    }

    public int GridRows
    {
        get => _gridRows;
        set => _gridRows = KdsOrderHelper.ClampKdsRows(value);
    }
    
    public int SlotsPerPage => GridColumns * GridRows;

    public long SelectedMasterId { get; set; }
    
    public int CurrentPage { get; set; }

    public int ServerQueueCount { get; private set; }

    public int DisplayedOrdersCount => CurrentMasters.Count;

    /// <summary>
    /// Counts orders the server reports beyond those on screen. For example, a queue of 7 with 5
    /// displayed gives 2, and a queue smaller than the displayed count gives 0.
    /// </summary>
    public int NewOrdersBadgeCount => Math.Max(0, ServerQueueCount - DisplayedOrdersCount);

    public bool ShouldPlayNewOrderAlert => NewOrdersBadgeCount > 0;

    public int TotalPages
    {
        get
        {
            // An empty list still reports one page so page counters never read zero. Otherwise the
            // count is rounded up: 13 orders on a 4x3 grid of 12 slots gives 2 pages.
            if (CurrentMasters.Count == 0) return 1;
            return (int)Math.Ceiling((double)CurrentMasters.Count / SlotsPerPage);
        }
    }

    public bool CanGoPreviousPage => CurrentPage > 0;
    /// <summary>
    /// True while orders remain past the current page. On page 0 with 12 slots and 13 orders, 12
    /// &lt; 13 allows a next page.
    /// </summary>
    public bool CanGoNextPage => ((CurrentPage + 1) * SlotsPerPage) < CurrentMasters.Count;

    public OrderMasterDto? SelectedMaster => CurrentMasters.FirstOrDefault(m => m.Master_ID == SelectedMasterId);
    
    /// <summary>
    /// Returns a fresh empty list when nothing is selected or the selected order's details are not
    /// cached, so callers never receive null.
    /// </summary>
    public List<GroupedKdsOrderDetailDto> SelectedMasterItems => 
        (SelectedMasterId > 0 && GroupedDetailsByMasterId.TryGetValue(SelectedMasterId, out var details)) 
        ? details 
        : new List<GroupedKdsOrderDetailDto>();

    public KdsWorkspaceService(JasmineLocalApiClient apiClient)
    {
        _apiClient = apiClient;
    }
    
    public async Task<(bool success, int serverQueueCount, int newOrdersBadgeCount, bool shouldPlayAlert)> 
        CheckForNewOrdersAsync(
            long stationId,
            long? customerId = null,
            long? restaurantId = null,
            long? outletId = null)
    {
        try
        {
            var serverQueueCount = await _apiClient.GetKdsOrdersCountAsync(
                stationId, customerId, restaurantId, outletId);

            ServerQueueCount = serverQueueCount;

            // DisplayedOrdersCount changes only on a refresh, so the badge grows as the server
            // queue grows between refreshes.
            var newOrdersBadgeCount = Math.Max(0, serverQueueCount - DisplayedOrdersCount);

            return (true, serverQueueCount, newOrdersBadgeCount, newOrdersBadgeCount > 0);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"KdsWorkspaceService.CheckForNewOrdersAsync warning: {ex.Message}");
            // On failure, the values from the last successful count are reported with success
            // false, so the badge is not reset by a transient error.
            return (false, ServerQueueCount, NewOrdersBadgeCount, ShouldPlayNewOrderAlert);
        }
    }
    
    public async Task<(bool success, string errorDetails)> RefreshKitchenTabletAsync(long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null, bool preserveSelection = false)
    {
        try
        {
            var masters = await _apiClient.GetKdsOrdersMastersAsync(stationId, customerId, restaurantId, outletId);
            CurrentMasters = masters.OrderBy(m => m.Master_ID).ToList();
            // After a full reload the queue count equals the displayed count, which drops the
            // new-order badge to zero.
            ServerQueueCount = CurrentMasters.Count;
            // Clears every cached detail list. Only the selected order is reloaded below, so other
            // orders have no items until LoadSingleOrderDetailsAsync runs for them.
            GroupedDetailsByMasterId.Clear();

            if (CurrentMasters.Count == 0)
            {
                // With no orders, the selection is reset to 0, which makes SelectedMasterItems
                // empty and skips the detail request.
                SelectedMasterId = 0;
                return (true, string.Empty);
            }

            // The previous selection is kept only when asked and only if that order is still
            // listed. Otherwise the lowest Master_ID is selected.
            if (!preserveSelection || !CurrentMasters.Any(m => m.Master_ID == SelectedMasterId))
            {
                SelectedMasterId = CurrentMasters[0].Master_ID;
            }

            // Auto-load details for selected master on Tablet
            await LoadSingleOrderDetailsAsync(SelectedMasterId, stationId, customerId, restaurantId, outletId);

            return (true, string.Empty);
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"ERROR in RefreshKitchenTabletAsync: {ex}");
            return (false, ex.Message);
        }
    }
    
    public async Task<List<GroupedKdsOrderDetailDto>> LoadSingleOrderDetailsAsync(long masterId, long stationId, long? customerId = null, long? restaurantId = null, long? outletId = null)
    {
        // The selection is set before the guard, so passing 0 clears it without an API call.
        // Exceptions are not caught here and reach the caller.
        SelectedMasterId = masterId;
        if (masterId <= 0) 
            return new List<GroupedKdsOrderDetailDto>();

        var details = await _apiClient.GetKdsOrderDetailsAsync(masterId, stationId, customerId, restaurantId, outletId);
        var grouped = KdsOrderHelper.GroupOrderDetails(details);
        // Replaces any earlier cached entry for this order.
        GroupedDetailsByMasterId[masterId] = grouped;
        
        return grouped;
    }

    public async Task<(bool success, string errorDetails, List<KdsBoardColumnSlot> slots)> RefreshKdsBoardAsync(
        long stationId,
        long? customerId = null,
        long? restaurantId = null,
        long? outletId = null,
        bool resetToFirstPage = false)
    {
        try
        {
            // Both requests start before either is awaited, so they run concurrently. If either
            // fails, WhenAll throws before any state changes, and the catch rebuilds slots from
            // the previous data.
            var mastersTask = _apiClient.GetKdsOrdersMastersAsync(stationId, customerId, restaurantId, outletId);
            var detailsTask = _apiClient.GetAllKdsOrdersDetailsAsync(stationId, customerId, restaurantId, outletId);

            await Task.WhenAll(mastersTask, detailsTask);

            var masters = await mastersTask;
            CurrentMasters = masters.OrderBy(m => m.Master_ID).ToList();

            var allDetails = await detailsTask;
            ServerQueueCount = CurrentMasters.Count;
            GroupedDetailsByMasterId.Clear();

            // Details are grouped per Master_ID. Orders without details later get empty item
            // lists, and details for orders missing from the master list are cached but never
            // shown.
            foreach (var group in allDetails.GroupBy(d => d.Master_ID))
            {
                GroupedDetailsByMasterId[group.Key] = KdsOrderHelper.GroupOrderDetails(group);
            }

            if (resetToFirstPage || CurrentMasters.Count == 0)
            {
                CurrentPage = 0;
            }
            else
            {
                // Keeps the page in range after orders shrink. For example, on page 2 with 12
                // slots per page and 10 remaining orders, TotalPages is 1, so CurrentPage becomes
                // 0.
                var maxPage = Math.Max(0, TotalPages - 1);
                if (CurrentPage > maxPage)
                    CurrentPage = maxPage;
            }

            return (true, string.Empty, GetCurrentPageSlots());
        }
        catch (Exception ex)
        {
            DebugHelper.Print($"ERROR in RefreshKdsBoardAsync: {ex}");
            return (false, ex.Message, GetCurrentPageSlots());
        }
    }

    public List<KdsBoardColumnSlot> GetCurrentPageSlots(int? columnsOverride = null, int? rowsOverride = null)
    {
        // Overrides let a caller render a different grid without changing the stored sizes. The
        // stored CurrentPage is still used, so the page offset is based on the overridden slot
        // count.
        var columns = KdsOrderHelper.ClampKdsColumns(columnsOverride ?? GridColumns);
        var rows = KdsOrderHelper.ClampKdsRows(rowsOverride ?? GridRows);
        var slotsPerPage = columns * rows;
        var slots = new List<KdsBoardColumnSlot>(slotsPerPage);
        var pageOffset = CurrentPage * slotsPerPage;

        // Slots are laid out row by row. With 4 columns, slot 5 is at row 1, column 1. On page 1
        // with 12 slots, slot 5 shows the order at index 17.
        for (var slotIndex = 0; slotIndex < slotsPerPage; slotIndex++)
        {
            var rowIndex = slotIndex / columns;
            var columnIndex = slotIndex % columns;
            var dataIndex = pageOffset + slotIndex;

            // The lower bound also covers a negative CurrentPage, which its public setter allows.
            if (dataIndex >= 0 && dataIndex < CurrentMasters.Count)
            {
                var master = CurrentMasters[dataIndex];
                var items = GroupedDetailsByMasterId.TryGetValue(master.Master_ID, out var details)
                    ? details
                    : new List<GroupedKdsOrderDetailDto>();

                slots.Add(new KdsBoardColumnSlot
                {
                    SlotIndex = slotIndex,
                    RowIndex = rowIndex,
                    ColumnIndex = columnIndex,
                    Master = master,
                    Items = items,
                });
            }
            else
            {
                // Cells past the last order are padded with empty slots, so the list always holds
                // exactly slotsPerPage entries.
                slots.Add(new KdsBoardColumnSlot
                {
                    SlotIndex = slotIndex,
                    RowIndex = rowIndex,
                    ColumnIndex = columnIndex,
                    Master = null,
                    Items = new List<GroupedKdsOrderDetailDto>(),
                });
            }
        }

        return slots;
    }

    public List<KdsBoardColumnSlot> NextPage()
    {
        // At the last page the index stays put, but the slots are still rebuilt and returned.
        if (CanGoNextPage)
        {
            CurrentPage++;
        }

        return GetCurrentPageSlots();
    }

    public List<KdsBoardColumnSlot> PreviousPage()
    {
        if (CanGoPreviousPage)
        {
            // At page 0 the index stays put, and the current slots are returned.
            CurrentPage--;
        }

        return GetCurrentPageSlots();
    }
}
