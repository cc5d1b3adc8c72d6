/*
 * Immutable positional records that carry action outcomes, group and notice-attachment details,
 * inventory entries and preview text or image data, compared by value.
 */
namespace QuickSL.Core;

public sealed record QuickWorldActionResult(
    bool Success,
    string Message);

public sealed record QuickGroupInfo(
    string Id,
    string Name);

public sealed record QuickGroupNoticeAttachmentInfo(
    string ItemId,
    string Name,
    string Type,
    string AssetId = "");

public sealed record QuickInventoryItemInfo(
    string Id,
    string ParentId,
    string Name,
    string Type,
    bool IsFolder,
    string AssetId = "",
    string Description = "",
    string Extra = "");

/// <summary>
/// PreviewImageBytes defaults to null when no image is given, and record equality compares the byte
/// arrays by reference rather than by content.
/// </summary>
public sealed record QuickInventoryPreviewInfo(
    string Id,
    string Name,
    string Type,
    bool IsFolder,
    string ParentId,
    string AssetId,
    string Description,
    string Details,
    string PreviewText,
    byte[]? PreviewImageBytes = null,
    string PreviewImageFormat = "");

public sealed record QuickInventoryAssetPreviewResult(
    string Text,
    byte[]? ImageBytes = null,
    string ImageFormat = "");
