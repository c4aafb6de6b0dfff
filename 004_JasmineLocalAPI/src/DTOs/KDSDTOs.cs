/*
 * Kitchen display shapes: a station row, a bare quantity count, and two subclasses that add no
 * members to OrderMasterDto and OrderDetailDto, so they serialize exactly as their bases do.
 */
using JasmineLocalAPI.DTOs;

namespace JasmineLocalAPI.DTOs
{
    public class KitchenStationDto
    {
        public long Station_ID { get; set; }
        public string Station_Name_PL { get; set; } = string.Empty;
        public string Station_Name_SL { get; set; } = string.Empty;
        public bool IsActive { get; set; }
    }

    public class KdsOrderCountDto
    {
        public int Qty { get; set; }
    }

    public class KdsOrderMasterDto : OrderMasterDto
    {
    }

    public class KdsOrderDetailDto : OrderDetailDto
    {
    }
}
