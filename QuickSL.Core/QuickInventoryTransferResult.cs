/*
 * Immutable record pairing a success flag with a message, compared by value.
 */
namespace QuickSL.Core;

public sealed record QuickInventoryTransferResult(bool Success, string Message);
