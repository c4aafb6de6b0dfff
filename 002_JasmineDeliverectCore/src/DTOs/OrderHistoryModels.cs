/*
 * Defines the order history filter query, one result row and a channel ID and name pair.
 */
namespace Jasmine.Deliverect.Core.DTOs;

/// <summary>
/// Every filter is nullable and means no restriction when absent. Page is the only required value.
/// </summary>
public sealed record OrderHistoryQuery(
    string? DateMode,
    DateOnly? From,
    DateOnly? To,
    string? ReferenceType,
    string? Reference,
    int? Platform,
    string? Outcome,
    int? Fulfillment,
    string? Settlement,
    int Page);

public sealed record OrderHistoryRow(
    long  Master_ID,
    int   Order_Seq,
    int   Order_Kind,
    string? Order_Upper_Line,
    string? Order_Downer_Line,
    DateTime  Working_Date,
    DateTime? Close_DateTime,
    decimal   Value_Net,
    string?   Outcome)
{
    /// <summary>
    /// These are init-only properties outside the positional parameters, so they must be set in an
    /// object initializer. They default to zero when not set.
    /// </summary>
    public decimal Order_Tips       { get; init; }
    public decimal Value_With_Tips  { get; init; }
}

public sealed record OrderHistoryChannel(int Id, string? Name);
