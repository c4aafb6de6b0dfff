/*
 * Fixed long codes 1 to 6 naming the kinds of order, for comparing against order-kind values.
 */
namespace JasmineLocalAPI.DTOs;

public static class OrderKinds
{
    public const long DineIn = 1;
    public const long Takeaway = 2;
    public const long DirectDelivery = 3;
    public const long Catering = 4;
    public const long Wastage = 5;
    public const long DeliveryCompany = 6;
}
