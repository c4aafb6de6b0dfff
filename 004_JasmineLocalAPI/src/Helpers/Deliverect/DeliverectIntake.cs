/*
 * Immutable record pairing a raw intake payload with its channel's display ID and name and two
 * handling flags.
 */
namespace JasmineLocalAPI.Helpers.Deliverect
{
    public sealed record DeliverectIntake(
        bool AutoAccept,
        bool CompanySelectionRequired,
        string RawPayload,
        string ChannelDisplayId,
        string ChannelName);
}
