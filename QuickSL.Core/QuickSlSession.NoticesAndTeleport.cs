/*
 * Sends group notices and issues teleport calls by searching the client library's manager objects
 * with reflection and invoking the first method whose parameters can be filled from the values
 * given. SendGroupNoticeAsync checks and trims its input, ranks candidate methods on the Groups
 * manager, and asks BuildGroupNoticeArgs to map values onto each signature. BuildGroupNoticeArgs
 * in turn uses BuildGroupNoticeObject and ResolveNoticeEnumValue. A successful invoke registers a
 * pending route for the outgoing notice. Teleport-by-location follows the same pattern over the
 * Self and Grid managers, and TryParseSlurl turns a location link into a region and coordinates. A
 * packet path fills GroupNoticeAddPacket fields by dotted names, and Logout, shared sit-action
 * statics and small nested state holders round out the class.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Channels;
using System.Threading.Tasks;
using OpenMetaverse;
using OpenMetaverse.Packets;
namespace QuickSL.Core;
public sealed partial class QuickSlSession {
          /// <summary>
          /// Every outcome comes back as an already completed task, and nothing is awaited.
          /// Validation failures and failed reflective calls are reported as a false result with a
          /// tagged message rather than thrown.
          /// </summary>
          public Task<QuickWorldActionResult> SendGroupNoticeAsync(string groupId, string subject, string body, string attachmentItemId = "", string attachmentName = "", string attachmentType = "", string attachmentAssetId = "") {
                    if (!HasLoginSession) return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Login first, then Group Notice can run."));
                    if (!UUID.TryParse(groupId, out UUID groupUuid)) return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Selected group does not have a valid UUID."));
                    // Nulls become empty strings and surrounding whitespace is removed before any
                    // check, so the required-field and length checks below count only the trimmed
                    // text.
                    subject = (subject ?? string.Empty).Trim();
                    body = (body ?? string.Empty).Trim();
                    attachmentItemId = (attachmentItemId ?? string.Empty).Trim();
                    attachmentName = (attachmentName ?? string.Empty).Trim();
                    attachmentType = (attachmentType ?? string.Empty).Trim();
                    attachmentAssetId = (attachmentAssetId ?? string.Empty).Trim();

                    if (string.IsNullOrWhiteSpace(subject)) return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Subject is required."));
                    if (string.IsNullOrWhiteSpace(body)) return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Message is required."));
                    // The limit applies to the combined trimmed length. For example, a
                    // 10-character subject with a 501-character body totals 511 and is rejected,
                    // while 10 and 500 pass.
                    if (subject.Length + body.Length > 510) return Task.FromResult(new QuickWorldActionResult(false, $"[group-notice] Subject + message must be 510 characters or less. Current length: {subject.Length + body.Length}."));
                    // The attachment record is built whenever an item ID is present, but the next
                    // line still rejects an ID that is not a valid UUID before the record is used.
                    QuickGroupNoticeAttachmentInfo? attachment = string.IsNullOrWhiteSpace(attachmentItemId) ? null : new QuickGroupNoticeAttachmentInfo(attachmentItemId, attachmentName, attachmentType, attachmentAssetId);
                    if (!string.IsNullOrWhiteSpace(attachmentItemId) && !UUID.TryParse(attachmentItemId, out UUID _)) return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Attachment item does not have a valid inventory UUID."));

                    object? groups = GetClientMember("Groups");
                    if (groups != null) {
                              // Non-public methods are included. Methods named exactly
                              // SendGroupNotice are tried first, then any other method whose name
                              // contains both GroupNotice and Send, and within each group the ones
                              // with fewer parameters go first.
                              List<MethodInfo> methods = groups.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                        .Where(m => m.Name.Contains("SendGroupNotice", StringComparison.OrdinalIgnoreCase) || (m.Name.Contains("GroupNotice", StringComparison.OrdinalIgnoreCase) && m.Name.Contains("Send", StringComparison.OrdinalIgnoreCase)))
                                        .OrderBy(m => m.Name.Equals("SendGroupNotice", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                                        .ThenBy(m => m.GetParameters().Length)
                                        .ToList();
                              Exception? lastFailure = null;
                              foreach (MethodInfo method in methods) {
                                        // A null argument array means the signature cannot be
                                        // filled from the notice values, so that overload is
                                        // skipped without being invoked.
                                        object?[]? args = BuildGroupNoticeArgs(method, groupUuid, subject, body, attachment);
                                        if (args == null) continue;
                                        try {
                                                  method.Invoke(groups, args);
                                                  // The route is recorded only after Invoke returns
                                                  // without throwing, so a call that the library
                                                  // accepts but that later fails elsewhere still
                                                  // counts as a success here.
                                                  RegisterPendingOutgoingGroupNoticeRoute(groupUuid, subject, body);
                                                  string withAttachment = attachment is null ? string.Empty : $" with attachment '{attachment.Name}'";
                                                  return Task.FromResult(new QuickWorldActionResult(true, $"[group-notice] Group notice send requested via {groups.GetType().Name}.{method.Name}{withAttachment}."));
                                        } catch (TargetInvocationException tie) {
                                                  // Reflection wraps the target's exception, so the
                                                  // inner one is kept to report the library's own
                                                  // message.
                                                  lastFailure = tie.InnerException ?? tie;
                                        } catch (Exception ex) {
                                                  lastFailure = ex;
                                        }
                              }
                              // This is reached only when no candidate accepted the notice. The
                              // status line lists the notice-like method signatures on the manager
                              // to show which overloads were available.
                              StatusChanged?.Invoke($"[group-notice-debug] R111 usable method search on {groups.GetType().FullName}: {DescribeGroupNoticeMethods(groups)}");
                              if (lastFailure != null) StatusChanged?.Invoke($"[group-notice-debug] R111 last method failure: {lastFailure.Message}");
                    } else {
                              StatusChanged?.Invoke("[group-notice-debug] R111 Groups manager was unavailable; trying packet fallback.");
                    }

                    // This is reached both when the Groups manager is unavailable and when every
                    // candidate overload was skipped or threw.
                    return Task.FromResult(new QuickWorldActionResult(false, "[group-notice] Real group notice send failed: no usable Groups.SendGroupNotice overload accepted the notice object. Self-origin IM fallback is disabled."));
          }

          /// <summary>
          /// The subject and body are joined with a blank line between them, or the body is sent
          /// alone when the subject is blank. The group UUID is passed as both IDs, together with
          /// the attachment bucket, to TrySendPartyInstantMessage.
          /// </summary>
          private bool TrySendGroupNoticeInstantMessage(UUID groupUuid, string subject, string body, QuickGroupNoticeAttachmentInfo? attachment, out string? error) {
                    string message = string.IsNullOrWhiteSpace(subject) ? body : $"{subject}\n\n{body}";
                    byte[] bucket = BuildGroupNoticeAttachmentBucket(attachment);
                    if (TrySendPartyInstantMessage(groupUuid, groupUuid, message, InstantMessageDialog.GroupNotice, bucket, out error)) return true;
                    return false;
          }
          /// <summary>
          /// Tries each name in order and invokes the first public instance method with that name,
          /// matched case-insensitively, that takes no parameters. It returns true on the first
          /// call that does not throw, and otherwise leaves the last failure's message in error.
          /// </summary>
          private bool TryInvokeNamedZeroArg(object target, IEnumerable<string> names, out string? error) {
                    error = string.Empty;
                    foreach (string name in names) {
                              MethodInfo? method = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public).FirstOrDefault(m => m.Name.Equals(name, StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == 0);
                              if (method is null) continue;
                              try { method.Invoke(target, Array.Empty<object>()); return true; }
                              catch (TargetInvocationException tie) { error = (tie.InnerException ?? tie).Message; }
                              catch (Exception ex) { error = ex.Message; }
                    }
                    // The error is blank only when no listed name matched any zero-argument
                    // method, so this message covers that case.
                    if (string.IsNullOrWhiteSpace(error)) error = "no matching zero-argument method found";
                    return false;
          }
          /// <summary>
          /// Candidates come from both the reflective member lookup and the typed properties.
          /// Distinct drops repeats so the same manager is not tried twice when both lookups return
          /// it.
          /// </summary>
          private bool TryInvokeTeleportLocation(string region, float x, float y, float z, out string? error) {
                    error = string.Empty;
                    List<object> targets = new object?[] { GetClientMember("Self"), GetClientMember("Grid"), _client.Self, _client.Grid }
                              .Where(target => target != null)
                              .Distinct()
                              .Select(target => target!)
                              .ToList();

                    Exception? lastFailure = null;
                    foreach (object target in targets) {
                              // Any public method whose name contains Teleport is a candidate,
                              // taken in reflection order. The first invoke that does not throw
                              // counts as success, and the teleport itself is not waited for.
                              var methods = target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public)
                                        .Where(m => m.Name.Contains("Teleport", StringComparison.OrdinalIgnoreCase));
                              foreach (MethodInfo method in methods) {
                                        object?[]? args = BuildTeleportLocationArgs(method, region, x, y, z);
                                        if (args == null) continue;
                                        try {
                                                  method.Invoke(target, args);
                                                  return true;
                                        } catch (TargetInvocationException tie) {
                                                  lastFailure = tie.InnerException ?? tie;
                                        } catch (Exception ex) {
                                                  lastFailure = ex;
                                        }
                              }
                    }

                    // Without any thrown failure, the only way to get here is that no overload
                    // could be filled from a region and coordinates.
                    error = lastFailure?.Message ?? "no usable teleport location overload found";
                    return false;
          }

          /// <summary>
          /// The first string parameter takes the region, and the first Vector3 takes (x, y, z). Up
          /// to three numeric parameters take x, y and z in turn, and unmatched parameters fall
          /// back to their defaults, otherwise the overload is rejected. For example, (string,
          /// float, float, float) gets region, x, y, z, while (string, int, int) leaves z unused
          /// and is rejected by the final check.
          /// </summary>
          private static object?[]? BuildTeleportLocationArgs(MethodInfo method, string region, float x, float y, float z) {
                    ParameterInfo[] parameters = method.GetParameters();
                    object?[] args = new object?[parameters.Length];
                    bool regionAssigned = false;
                    Queue<float> scalarValues = new(new[] { x, y, z });
                    bool positionAssigned = false;

                    for (int i = 0; i < parameters.Length; i++) {
                              Type type = parameters[i].ParameterType;
                              if (type == typeof(string) && !regionAssigned) {
                                        args[i] = region;
                                        regionAssigned = true;
                                        continue;
                              }
                              if (type == typeof(Vector3) && !positionAssigned) {
                                        args[i] = new Vector3(x, y, z);
                                        positionAssigned = true;
                                        while (scalarValues.Count > 0) scalarValues.Dequeue(); // Do not double-fill after a Vector3.
                                        continue;
                              }
                              if ((type == typeof(float) || type == typeof(double) || type == typeof(int) || type == typeof(uint)) && scalarValues.Count > 0) {
                                        float value = scalarValues.Dequeue();
                                        // Float values convert by truncation toward zero, so 12.7
                                        // becomes 12 for int. For uint, a negative value is
                                        // clamped to 0 through the int cast, so -3.5 becomes 0.
                                        args[i] = type == typeof(float) ? value
                                                  : type == typeof(double) ? (double)value
                                                  : type == typeof(int) ? (int)value
                                                  : (object)(uint)Math.Max(0, (int)value);
                                        continue;
                              }
                              if (parameters[i].HasDefaultValue) {
                                        args[i] = parameters[i].DefaultValue;
                                        continue;
                              }
                              return null;
                    }

                    // The overload is rejected when no region parameter exists, or when some
                    // coordinates were neither placed in scalars nor covered by a Vector3.
                    if (!regionAssigned || (scalarValues.Count > 0 && !positionAssigned)) return null;
                    return args;
          }

          /// <summary>
          /// The first UUID parameter takes the target, and every UUID[] or List&lt;UUID&gt;
          /// parameter gets a one-element collection holding it. The first string takes the
          /// message, and enums take the first entry of Enum.GetValues. The overload counts only if
          /// some parameter received the target.
          /// </summary>
          private static object?[]? BuildTeleportLureArgs(MethodInfo method, UUID targetId, string message) {
                    ParameterInfo[] parameters = method.GetParameters();
                    object?[] args = new object?[parameters.Length];
                    bool sawTarget = false;
                    bool sawMessage = false;

                    for (int i = 0; i < parameters.Length; i++) {
                              Type type = parameters[i].ParameterType;
                              if (type == typeof(UUID) && !sawTarget) {
                                        args[i] = targetId;
                                        sawTarget = true;
                                        continue;
                              }
                              if (type == typeof(UUID[])) {
                                        args[i] = new[] { targetId };
                                        sawTarget = true;
                                        continue;
                              }
                              if (type == typeof(List<UUID>)) {
                                        args[i] = new List<UUID> { targetId };
                                        sawTarget = true;
                                        continue;
                              }
                              if (type == typeof(string) && !sawMessage) {
                                        args[i] = message;
                                        sawMessage = true;
                                        continue;
                              }
                              if (type.IsEnum) {
                                        args[i] = Enum.GetValues(type).GetValue(0);
                                        continue;
                              }
                              if (parameters[i].HasDefaultValue) {
                                        args[i] = parameters[i].DefaultValue;
                                        continue;
                              }
                              return null;
                    }

                    return sawTarget ? args : null;
          }

          /// <summary>
          /// Maps notice values onto a signature one parameter at a time, and returns null as soon
          /// as a parameter cannot be filled.
          /// </summary>
          private static object?[]? BuildGroupNoticeArgs(MethodInfo method, UUID groupId, string subject, string body, QuickGroupNoticeAttachmentInfo? attachment) {
                    ParameterInfo[] parameters = method.GetParameters();
                    object?[] args = new object?[parameters.Length];
                    bool sawGroupId = false;
                    int stringsAssigned = 0;
                    bool sawAttachmentUuid = false;
                    bool sawAttachmentAssetUuid = false;
                    bool sawNoticeObject = false;

                    for (int i = 0; i < parameters.Length; i++) {
                              ParameterInfo p = parameters[i];
                              Type type = p.ParameterType;
                              string name = p.Name ?? string.Empty;
                              if (type == typeof(UUID)) {
                                        // The group ID goes to the first UUID parameter whose name
                                        // mentions group. A UUID in position 0 also gets it even
                                        // when its name does not mention group.
                                        if (!sawGroupId && (name.Contains("group", StringComparison.OrdinalIgnoreCase) || i == 0)) {
                                                  args[i] = groupId;
                                                  sawGroupId = true;
                                        } else if (attachment != null && !sawAttachmentUuid && UUID.TryParse(attachment.ItemId, out UUID attachmentItemUuid)) {
                                                  args[i] = attachmentItemUuid;
                                                  sawAttachmentUuid = true;
                                        } else if (attachment != null && !sawAttachmentAssetUuid && UUID.TryParse(attachment.AssetId, out UUID attachmentAssetUuid)) {
                                                  args[i] = attachmentAssetUuid;
                                                  sawAttachmentAssetUuid = true;
                                        } else {
                                                  // Any further UUID parameter receives UUID.Zero.
                                                  args[i] = UUID.Zero;
                                        }
                              } else if (type == typeof(string)) {
                                        // Name checks run in this order, so a parameter whose name
                                        // mentions both title and notice gets the subject. Names
                                        // mentioning name or type only take attachment text when
                                        // an attachment exists, and otherwise fall through to the
                                        // positional rule.
                                        if (name.Contains("subject", StringComparison.OrdinalIgnoreCase) || name.Contains("title", StringComparison.OrdinalIgnoreCase)) args[i] = subject;
                                        else if (name.Contains("message", StringComparison.OrdinalIgnoreCase) || name.Contains("body", StringComparison.OrdinalIgnoreCase) || name.Contains("notice", StringComparison.OrdinalIgnoreCase)) args[i] = body;
                                        else if (name.Contains("name", StringComparison.OrdinalIgnoreCase) && attachment != null) args[i] = attachment.Name;
                                        else if (name.Contains("type", StringComparison.OrdinalIgnoreCase) && attachment != null) args[i] = attachment.Type;
                                        else args[i] = stringsAssigned++ == 0 ? subject : body;
                              } else if (type == typeof(byte[])) {
                                        args[i] = Array.Empty<byte>();
                              } else if (type == typeof(bool)) {
                                        // Every bool parameter is set to whether an attachment
                                        // exists, whatever its name.
                                        args[i] = attachment != null;
                              } else if (type.IsEnum) {
                                        args[i] = ResolveNoticeEnumValue(type, attachment?.Type ?? string.Empty);
                              } else if (type.Name.Contains("InventoryItem", StringComparison.OrdinalIgnoreCase)) {
                                        // An inventory item object cannot be filled from the IDs
                                        // here, so the whole overload is rejected.
                                        return null; // Never construct a fake InventoryItem.
                              } else if (type.Name.Contains("GroupNotice", StringComparison.OrdinalIgnoreCase)) {
                                        object? notice = BuildGroupNoticeObject(type, groupId, subject, body, attachment);
                                        if (notice == null) return null;
                                        args[i] = notice;
                                        sawNoticeObject = true;
                              } else if (p.HasDefaultValue) {
                                        args[i] = p.DefaultValue;
                              } else {
                                        return null;
                              }
                    }

                    // Besides the group ID, the overload must carry the text somehow: through a
                    // notice object, two positional strings, or a parameter named with subject.
                    // For example, (UUID groupID, string subject, string message) passes, and
                    // (UUID g, string a, string b) passes with a as subject. (UUID g, string msg)
                    // fails because it only places the body.
                    if (!sawGroupId || (!sawNoticeObject && stringsAssigned < 2 && !parameters.Any(p => (p.Name ?? string.Empty).Contains("subject", StringComparison.OrdinalIgnoreCase)))) return null;
                    return args;
          }


          /// <summary>
          /// Enum names are scanned in Enum.GetNames order, and a name matches on equality or
          /// containment in either direction, ignoring case. So an earlier name that is merely
          /// contained in the text wins over a later exact match.
          /// </summary>
          private static object ResolveNoticeEnumValue(Type enumType, string attachmentType) {
                    if (!string.IsNullOrWhiteSpace(attachmentType)) {
                              foreach (string name in Enum.GetNames(enumType)) {
                                        if (name.Equals(attachmentType, StringComparison.OrdinalIgnoreCase) ||
                                            attachmentType.Contains(name, StringComparison.OrdinalIgnoreCase) ||
                                            name.Contains(attachmentType, StringComparison.OrdinalIgnoreCase)) {
                                                  return Enum.Parse(enumType, name);
                                        }
                              }
                    }

                    // When no name matches the attachment type, or there is none, the first of
                    // these names that the enum defines is used.
                    string[] preferred = { "Unknown", "None", "Notecard", "Object" };
                    foreach (string preferredName in preferred) {
                              if (Enum.GetNames(enumType).Any(x => x.Equals(preferredName, StringComparison.OrdinalIgnoreCase))) {
                                        return Enum.Parse(enumType, preferredName);
                              }
                    }

                    return Enum.GetValues(enumType).GetValue(0)!;
          }

          /// <summary>
          /// Needs a type Activator can create without arguments, and a failed creation yields null
          /// so the overload is rejected. Each value is offered under several member names through
          /// TrySetMemberValue so that whichever names the type defines can receive it.
          /// </summary>
          private static object? BuildGroupNoticeObject(Type noticeType, UUID groupId, string subject, string body, QuickGroupNoticeAttachmentInfo? attachment) {
                    object? notice;
                    try { notice = Activator.CreateInstance(noticeType); }
                    catch { return null; }
                    if (notice == null) return null;

                    TrySetMemberValue(notice, "GroupID", groupId);
                    TrySetMemberValue(notice, "GroupId", groupId);
                    TrySetMemberValue(notice, "Subject", subject);
                    TrySetMemberValue(notice, "Title", subject);
                    TrySetMemberValue(notice, "Message", body);
                    TrySetMemberValue(notice, "Body", body);
                    TrySetMemberValue(notice, "Text", body);
                    // Each of the three ID names gets its own UUID.Random call, so the values
                    // differ from one another.
                    TrySetMemberValue(notice, "ID", UUID.Random());
                    TrySetMemberValue(notice, "NoticeID", UUID.Random());
                    TrySetMemberValue(notice, "NoticeId", UUID.Random());
                    TrySetMemberValue(notice, "HasAttachment", attachment != null);
                    TrySetMemberValue(notice, "AttachmentName", attachment?.Name ?? string.Empty);
                    TrySetMemberValue(notice, "AttachmentType", attachment?.Type ?? string.Empty);
                    TrySetMemberValue(notice, "InventoryName", attachment?.Name ?? string.Empty);
                    TrySetMemberValue(notice, "ItemName", attachment?.Name ?? string.Empty);
                    // Item and asset member names are only offered when the attachment's text
                    // parses as a UUID.
                    if (attachment != null && UUID.TryParse(attachment.ItemId, out UUID itemId)) {
                              TrySetMemberValue(notice, "AttachmentID", itemId);
                              TrySetMemberValue(notice, "AttachmentItemID", itemId);
                              TrySetMemberValue(notice, "ItemID", itemId);
                              TrySetMemberValue(notice, "ItemId", itemId);
                              TrySetMemberValue(notice, "InventoryID", itemId);
                    }
                    if (attachment != null && UUID.TryParse(attachment.AssetId, out UUID assetId)) {
                              TrySetMemberValue(notice, "AssetID", assetId);
                              TrySetMemberValue(notice, "AssetId", assetId);
                    }
                    return notice;
          }

          /// <summary>
          /// Fills a GroupNoticeAddPacket by dotted field paths and sends it. It succeeds only if
          /// at least one subject path and one body path were accepted, and the out path always
          /// names this packet route. Any exception becomes the error text with a false result.
          /// </summary>
          private bool TrySendGroupNoticeAddPacket(UUID groupId, string subject, string body, QuickGroupNoticeAttachmentInfo? attachment, out string path, out string? error) {
                    path = "GroupNoticeAddPacket";
                    error = string.Empty;
                    try {
                              AgentManager? agent = _client.Self;
                              NetworkManager? network = _client.Network;
                              if (agent == null || network == null) {
                                        error = "network/session is unavailable";
                                        return false;
                              }

                              GroupNoticeAddPacket packet = new();
                              // Without an attachment, both IDs stay UUID.Zero for the alias
                              // writes below.
                              UUID attachmentItemId = UUID.Zero;
                              UUID attachmentAssetId = UUID.Zero;
                              if (attachment != null) {
                                        UUID.TryParse(attachment.ItemId, out attachmentItemId);
                                        UUID.TryParse(attachment.AssetId, out attachmentAssetId);
                              }
                              // The single | keeps all three writes running even after one has
                              // succeeded.
                              bool wroteAgent = SetPacketPathValue(packet, "AgentData.AgentID", agent.AgentID) |
                                               SetPacketPathValue(packet, "AgentData.SessionID", agent.SessionID) |
                                               SetPacketPathValue(packet, "AgentData.GroupID", groupId);
                              SetPacketPathValue(packet, "AgentData.GroupId", groupId);
                              bool wroteSubject = false;
                              bool wroteBody = false;
                              // Every value is tried under each of these block names and several
                              // field aliases. Writes whose path the packet lacks only matter
                              // through the subject and body flags.
                              string[] roots = { "MessageBlock", "MessageData", "NoticeData", "Data", "Notice" };
                              foreach (string root in roots) {
                                        wroteSubject |= SetPacketPathValue(packet, root + ".Subject", subject);
                                        wroteSubject |= SetPacketPathValue(packet, root + ".Title", subject);
                                        wroteBody |= SetPacketPathValue(packet, root + ".Message", body);
                                        wroteBody |= SetPacketPathValue(packet, root + ".Body", body);
                                        wroteBody |= SetPacketPathValue(packet, root + ".Text", body);
                                        SetPacketPathValue(packet, root + ".GroupID", groupId);
                                        SetPacketPathValue(packet, root + ".GroupId", groupId);
                                        SetPacketPathValue(packet, root + ".HasAttachment", attachment != null);
                                        SetPacketPathValue(packet, root + ".AttachmentName", attachment?.Name ?? string.Empty);
                                        SetPacketPathValue(packet, root + ".InventoryName", attachment?.Name ?? string.Empty);
                                        SetPacketPathValue(packet, root + ".Name", attachment?.Name ?? string.Empty);
                                        SetPacketPathValue(packet, root + ".AttachmentID", attachmentItemId);
                                        SetPacketPathValue(packet, root + ".AttachmentItemID", attachmentItemId);
                                        SetPacketPathValue(packet, root + ".ItemID", attachmentItemId);
                                        SetPacketPathValue(packet, root + ".ItemId", attachmentItemId);
                                        SetPacketPathValue(packet, root + ".InventoryID", attachmentItemId);
                                        SetPacketPathValue(packet, root + ".AssetID", attachmentAssetId);
                                        SetPacketPathValue(packet, root + ".AssetId", attachmentAssetId);
                                        SetPacketPathValue(packet, root + ".InventoryType", attachment?.Type ?? string.Empty);
                                        SetPacketPathValue(packet, root + ".AttachmentType", attachment?.Type ?? string.Empty);
                                        SetPacketPathValue(packet, root + ".BinaryBucket", BuildGroupNoticeAttachmentBucket(attachment));
                              }

                              // The error includes the packet's fields to two levels, to show
                              // which paths the packet actually offers.
                              if (!wroteSubject || !wroteBody) {
                                        error = $"could not map GroupNoticeAddPacket fields. Packet shape: {DescribePacketShape(packet, 2)}";
                                        return false;
                              }

                              StatusChanged?.Invoke($"[group-notice-debug] R111 sending GroupNoticeAddPacket; attachment={(attachment is null ? "none" : attachment.Name)}; packet shape: {DescribePacketShape(packet, 1)}");
                              network.SendPacket(packet);
                              return true;
                    } catch (Exception ex) {
                              error = ex.Message;
                              return false;
                    }
          }

          /// <summary>
          /// Returns an empty array when there is no attachment or its item ID is blank. Otherwise
          /// it returns UTF-8 text of key=value pairs joined by '|', such as
          /// item=abc|asset=|name=Card|type=Notecard, where empty fields stay empty.
          /// </summary>
          private static byte[] BuildGroupNoticeAttachmentBucket(QuickGroupNoticeAttachmentInfo? attachment) {
                    if (attachment is null || string.IsNullOrWhiteSpace(attachment.ItemId)) return Array.Empty<byte>();
                    string text = $"item={attachment.ItemId}|asset={attachment.AssetId}|name={attachment.Name}|type={attachment.Type}";
                    return System.Text.Encoding.UTF8.GetBytes(text);
          }

          /// <summary>
          /// Lists up to 25 distinct signatures of methods whose names contain Notice, written as
          /// Name(Type param, ...). A reflection failure returns the exception message instead.
          /// </summary>
          private static string DescribeGroupNoticeMethods(object groups) {
                    try {
                              List<string> parts = groups.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                                        .Where(m => m.Name.Contains("Notice", StringComparison.OrdinalIgnoreCase))
                                        .Select(m => m.Name + "(" + string.Join(", ", m.GetParameters().Select(p => p.ParameterType.Name + " " + p.Name)) + ")")
                                        .Distinct()
                                        .Take(25)
                                        .ToList();
                              return parts.Count == 0 ? "no notice-like methods" : string.Join("; ", parts);
                    } catch (Exception ex) { return ex.Message; }
          }

          /// <summary>
          /// Visited objects are tracked by reference rather than by Equals, and the output is
          /// capped at the first 40 entries.
          /// </summary>
          private static string DescribePacketShape(object packet, int depth) {
                    try {
                              List<string> parts = new();
                              DescribePacketShape(packet, packet.GetType().Name, depth, parts, new HashSet<object>(ReferenceEqualityComparer.Instance));
                              return string.Join("; ", parts.Take(40));
                    } catch (Exception ex) { return ex.Message; }
          }

          /// <summary>
          /// Lists up to 30 public fields of the value as path.Name:Type and descends while depth
          /// stays above zero. Properties are listed but never descended into, and reference
          /// objects already seen are skipped to stop cycles. For example, depth 1 on a packet
          /// lists its fields, then lists its blocks' fields without going further.
          /// </summary>
          private static void DescribePacketShape(object? value, string path, int depth, List<string> parts, HashSet<object> visited) {
                    if (value == null || depth < 0) return;
                    if (!value.GetType().IsValueType && !visited.Add(value)) return;
                    Type type = value.GetType();
                    foreach (FieldInfo field in type.GetFields(BindingFlags.Instance | BindingFlags.Public).Take(30)) {
                              parts.Add($"{path}.{field.Name}:{field.FieldType.Name}");
                              if (depth > 0) {
                                        // A field whose getter throws is treated as null and not
                                        // descended into.
                                        object? child = null; try { child = field.GetValue(value); } catch { }
                                        // Only the first element of an array is described, and an
                                        // empty array is not descended into.
                                        if (child is System.Array arr && arr.Length > 0) child = arr.GetValue(0);
                                        if (child != null && !field.FieldType.IsPrimitive && field.FieldType != typeof(string) && field.FieldType != typeof(byte[]) && field.FieldType != typeof(UUID)) DescribePacketShape(child, path + "." + field.Name, depth - 1, parts, visited);
                              }
                    }
                    foreach (PropertyInfo prop in type.GetProperties(BindingFlags.Instance | BindingFlags.Public).Where(p => p.GetIndexParameters().Length == 0).Take(30)) {
                              parts.Add($"{path}.{prop.Name}:{prop.PropertyType.Name}");
                    }
          }

          /// <summary>
          /// Coordinates default to 128, 128, 25 before parsing, so a link without a z keeps 25.
          /// </summary>
          private static bool TryParseSlurl(string input, out string region, out float x, out float y, out float z, out string? error) {
                    region = string.Empty;
                    x = 128f;
                    y = 128f;
                    z = 25f;
                    error = string.Empty;

                    string s = input.Trim();
                    // Matches maps.secondlife.com or slurl.com links, with or without an http or
                    // https scheme, in the form /secondlife/region/x/y with an optional /z.
                    // Coordinates accept digits with an optional decimal part, so negative values
                    // never match.
                    Match m = Regex.Match(s, @"(?:https?://)?(?:maps\.secondlife\.com|slurl\.com)/secondlife/(?<region>[^/\s]+)/(?<x>\d+(?:\.\d+)?)/(?<y>\d+(?:\.\d+)?)(?:/(?<z>\d+(?:\.\d+)?))?", RegexOptions.IgnoreCase);
                    if (!m.Success) m = Regex.Match(s, @"secondlife:///app/teleport/(?<region>[^/\s]+)/(?<x>\d+(?:\.\d+)?)/(?<y>\d+(?:\.\d+)?)(?:/(?<z>\d+(?:\.\d+)?))?", RegexOptions.IgnoreCase);
                    if (!m.Success) {
                              error = "not a recognized SLURL format";
                              return false;
                    }

                    // '+' is turned into a space before percent-decoding, so Some+Region and
                    // Some%20Region both become Some Region, while %2B still decodes to a literal
                    // plus.
                    region = Uri.UnescapeDataString(m.Groups["region"].Value.Replace('+', ' '));
                    // Coordinates are read with the invariant culture, since a link writes them with
                    // a dot whatever the machine's culture. If parsing fails, TryParse sets the out
                    // value to 0 rather than keeping the 128 default.
                    _ = float.TryParse(m.Groups["x"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out x);
                    _ = float.TryParse(m.Groups["y"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out y);
                    if (m.Groups["z"].Success) _ = float.TryParse(m.Groups["z"].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out z);

                    // Success depends only on the region being non-blank after decoding.
                    return !string.IsNullOrWhiteSpace(region);
          }

          /// <summary>
          /// The watchdog is stopped first, and a network logout is only requested while connected.
          /// The login flag and action-object state are cleared either way, so a disconnected
          /// session still ends in the logged-out state.
          /// </summary>
          public void Logout() {
                    StopSessionWatchdog();
                    if (_client.Network.Connected) {
                              _client.Network.Logout();
                    }

                    _loginSucceeded = false;
                    ClearActionObjectState("logout", false);
                    StatusChanged?.Invoke("Logged out.");
          }

          /// <summary>
          /// Static, so this lock and the timestamp below are shared by every session instance in
          /// the process.
          /// </summary>
          private static readonly object s_sitActionGlobalLock = new();
          /// <summary>
          /// Starts at DateTime.MinValue.
          /// </summary>
          private static DateTime s_lastGlobalSitActionStartedUtc = DateTime.MinValue;
          /// <summary>
          /// Produces compact JSON without indentation.
          /// </summary>
          private static readonly System.Text.Json.JsonSerializerOptions InventoryCacheJsonOptions = new() { WriteIndented = false };

        /// <summary>
        /// A UUID value is returned as is. Any other value is checked through its ToString text
        /// with LooksLikeUuid and parsed, and null or anything else gives UUID.Zero.
        /// </summary>
        internal static UUID UuidFromObject(object? value) {
            if (value is UUID uuid) return uuid;
            string? text = value?.ToString();
            return !string.IsNullOrWhiteSpace(text) && LooksLikeUuid(text!) ? new UUID(text!) : UUID.Zero;
        }

        /// <summary>
        /// LastSeenUtc defaults to the moment the instance is created, and the IDs are kept as
        /// strings.
        /// </summary>
        private sealed class CachedWorldObjectInfo {
                    public string Id { get; set; } = string.Empty;
                    public string LocalId { get; set; } = string.Empty;
                    public string Name { get; set; } = string.Empty;
                    public string Description { get; set; } = string.Empty;
                    public double DistanceMeters { get; set; }
                    public string TechnicalType { get; set; } = string.Empty;
                    public DateTime LastSeenUtc { get; set; } = DateTime.UtcNow;
          }

          private sealed class PendingSitRequest {
                    public PendingSitRequest(string label, int sequence, DateTime requestSentUtc) {
                              Label = label;
                              Sequence = sequence;
                              RequestSentUtc = requestSentUtc;
                              // RunContinuationsAsynchronously keeps code awaiting ResponseSeen
                              // from running inline on the thread that completes it.
                              ResponseSeen = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
                    }

                    public string Label { get; }
                    public int Sequence { get; }
                    public DateTime RequestSentUtc { get; }
                    public TaskCompletionSource<bool> ResponseSeen { get; }
                    public bool AgentSitSent { get; set; }
                    public bool AllowAgentSitOnResponse { get; set; }
          }

          /// <summary>
          /// Null subject or body are stored as empty strings, and ExpiresUtc is set once at
          /// construction.
          /// </summary>
          private sealed class PendingGroupNoticeRoute {
                    public PendingGroupNoticeRoute(QuickGroupInfo group, string subject, string body, DateTime expiresUtc) {
                              Group = group;
                              Subject = subject ?? string.Empty;
                              Body = body ?? string.Empty;
                              ExpiresUtc = expiresUtc;
                    }

                    public QuickGroupInfo Group { get; }
                    public string Subject { get; }
                    public string Body { get; }
                    public DateTime ExpiresUtc { get; }
          }
}
