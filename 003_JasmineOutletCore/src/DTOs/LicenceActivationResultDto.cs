/*
 * Returns the outcome of a licence activation: the subscription, customer, restaurant and outlet
 * identifiers, their names in two variants, and the subscription's service, status and message as
 * text.
 */
namespace Jasmine.Outlet.Core.DTOs;

public class LicenceActivationResultDto
{
    public long Subscription_ID { get; set; }
    public long Customer_ID { get; set; }
    public long Restaurant_ID { get; set; }
    public long Outlet_ID { get; set; }
    public string Restaurant_Name_PL { get; set; } = string.Empty;
    public string Restaurant_Name_SL { get; set; } = string.Empty;
    public string Outlet_Name_PL { get; set; } = string.Empty;
    public string Outlet_Name_SL { get; set; } = string.Empty;
    public string Service_Name { get; set; } = string.Empty;
    public string Subscription_Status { get; set; } = string.Empty;
    public string Subscription_Message { get; set; } = string.Empty;
}
