/*
 * Reports the outcome of an update check, including lookup and connection failures.
 */
namespace Jasmine.Outlet.Core.Services
{
    public enum AppUpdateStatus
    {
        UpToDate,
        OptionalUpdateAvailable,
        MandatoryUpdateAvailable,
        RecordNotFound,
        ServerUnreachable,
        Failed
    }
}
