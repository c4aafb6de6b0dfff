/*
 * Immutable receipt line with two item names, an integer quantity and an amount.
 */
namespace Jasmine.Outlet.Core.DTOs;

	public sealed record ReceiptLineDto(
		string Item_Name_PL,
		string Item_Name_SL,
		int Quantity,
		decimal Amount);
