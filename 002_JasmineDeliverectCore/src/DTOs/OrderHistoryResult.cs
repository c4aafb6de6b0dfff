/*
 * Holds order history rows and channels, optional date bounds, and a more-results flag.
 */
namespace Jasmine.Deliverect.Core.DTOs;

public sealed record OrderHistoryResult(
    DateTime? WorkingDate,
    DateTime? From,
    DateTime? To,
    List<OrderHistoryRow> Orders,
    List<OrderHistoryChannel> Channels,
    bool HasMore);
