/*
 * Sends grab, sit and touch actions for a target object to the current simulator, either by
 * calling OpenMetaverse manager methods found through reflection or by building and sending
 * packets directly. The grab route tries an exact GrabObject(Simulator, UUID) overload first and
 * falls back to a raw ObjectGrab packet keyed by the object's LocalID. The sit routes are a
 * reflected RequestSit call, Self.Sit with or without a raw AgentSit fallback, and direct
 * AgentRequestSit/AgentSit packets. Touch packets are filled by dotted member paths through
 * SetPacketPathValue and ConvertPacketValue, then sent through SendPacketReflective. Methods whose
 * names begin with Try catch their exceptions and report failure as false or as a failed result
 * with a message, while StatusChanged receives progress lines.
 */
using OpenMetaverse;
using System.Reflection;
using System.Text;

namespace QuickSL.Core;

public sealed partial class QuickSlSession
{
        /// <summary>
        /// Writes one StatusChanged line per public instance method on the manager whose name
        /// contains "Grab" in any case. The list is sorted by name and then by parameter count, so
        /// the overloads of one name appear together from shortest to longest. A null manager
        /// produces a single "unavailable" line.
        /// </summary>
        private void LogGrabMethodsForManager(string label, object? manager)
        {
            if (manager is null)
            {
                StatusChanged?.Invoke($"[sit-debug] {label}: unavailable");
                return;
            }

            var type = manager.GetType();
            // Falls back to the short type name when FullName is null.
            StatusChanged?.Invoke($"[sit-debug] {label} type: {type.FullName ?? type.Name}");

            var grabMethods = type
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name.Contains("Grab", StringComparison.OrdinalIgnoreCase))
                .OrderBy(m => m.Name, StringComparer.OrdinalIgnoreCase)
                .ThenBy(m => m.GetParameters().Length)
                .ToList();

            if (grabMethods.Count == 0)
            {
                StatusChanged?.Invoke($"[sit-debug] {label}: no public instance methods containing 'Grab'.");
                return;
            }

            foreach (var method in grabMethods)
            {
                // Each parameter is shown as its full type name and its name, so a method with a
                // Simulator parameter called sim and a UUID parameter called id is logged as
                // "label.GrabObject(OpenMetaverse.Simulator sim, OpenMetaverse.UUID id)".
                var parameterText = string.Join(", ", method.GetParameters().Select(param =>
                    (param.ParameterType.FullName ?? param.ParameterType.Name) + " " + param.Name));

                StatusChanged?.Invoke($"[sit-debug] {label}.{method.Name}({parameterText})");
            }
        }

        /// <summary>
        /// Sends one grab of the target ahead of a sit and stops at the first route that succeeds.
        /// The exact GrabObject overload on the Objects manager is tried first, and a raw
        /// ObjectGrab packet is tried only if that fails and a nonzero LocalID was given. On total
        /// failure the error joins the reasons from both routes.
        /// </summary>
        private bool TryGrabObjectForSit(string uuid, string localIdText, out string error)
        {
            error = string.Empty;

            try
            {
                // Runs before any validation, so the diagnostics are emitted even when the UUID is
                // invalid or no simulator is connected.
                LogGrabMethodDiagnosticsOnce();

                // A null from TryMakeUuid fails this pattern, so nothing is sent for an
                // unparseable key.
                if (TryMakeUuid(uuid) is not UUID target)
                {
                    error = "invalid UUID/key";
                    return false;
                }

                var sim = _client.Network?.CurrentSim;
                if (sim is null)
                {
                    error = "current simulator is unavailable";
                    return false;
                }

                // The parse result is ignored, so text that does not parse, such as "" or "abc",
                // leaves localId at 0. That disables the raw packet fallback below and selects the
                // "no LocalID available" detail.
                uint.TryParse(localIdText, out var localId);
                // Both start empty because each out error is assigned only when its route actually
                // runs. For example, when Objects is null the exact route never runs and no
                // exact-GrabObject detail is added.
                var exactGrabError = string.Empty;
                var rawGrabError = string.Empty;

                var objectManager = _client.Objects;
                if (objectManager is not null && TryInvokeExactGrabObject(objectManager, sim, target, out exactGrabError))
                {
                    StatusChanged?.Invoke("[sit] GrabObject(CurrentSim, UUID/key) sent.");
                    return true;
                }

                // Reached only after the exact overload failed or could not be tried, so at most
                // one grab is ever sent.
                if (localId != 0 && TrySendObjectGrabPacketForSit(localId, out rawGrabError))
                {
                    StatusChanged?.Invoke($"[sit] Exact GrabObject overload unavailable; sent raw ObjectGrab packet using LocalID {localId}.");
                    return true;
                }

                var detailParts = new List<string>();
                if (!string.IsNullOrWhiteSpace(exactGrabError))
                {
                    detailParts.Add("exact GrabObject(CurrentSim, UUID): " + exactGrabError);
                }

                // A nonzero localId means the raw route was attempted, so its error text is the
                // real reason it failed.
                if (localId != 0)
                {
                    detailParts.Add("raw ObjectGrab packet: " + rawGrabError);
                }
                else
                {
                    detailParts.Add("raw ObjectGrab packet: no LocalID available");
                }

                // A typical message is "no strict sit grab path was found (exact
                // GrabObject(CurrentSim, UUID): <reason>; raw ObjectGrab packet: no LocalID
                // available)".
                error = "no strict sit grab path was found (" + string.Join("; ", detailParts) + ")";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Accepts only public methods named GrabObject in any case that take exactly two
        /// parameters: a Simulator first and a UUID-like type second, as judged by
        /// TypeLooksLikeUuid. The candidates are invoked in turn, and the first one that does not
        /// throw wins. Otherwise the error holds the message of the last exception.
        /// </summary>
        private bool TryInvokeExactGrabObject(object manager, Simulator sim, UUID targetUuid, out string error)
        {
            error = string.Empty;

            try
            {
                var candidates = manager.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name.Equals("GrabObject", StringComparison.OrdinalIgnoreCase))
                    .Where(m =>
                    {
                        var parameters = m.GetParameters();
                        return parameters.Length == 2
                               && (parameters[0].ParameterType == typeof(Simulator)
                                   || parameters[0].ParameterType.Name.Equals("Simulator", StringComparison.OrdinalIgnoreCase))
                               && TypeLooksLikeUuid(parameters[1].ParameterType);
                    })
                    .ToList();

                if (candidates.Count == 0)
                {
                    error = "exact two-argument GrabObject(Simulator, UUID/key) overload not found";
                    return false;
                }

                Exception? lastException = null;
                foreach (var method in candidates)
                {
                    try
                    {
                        // The second argument comes from UuidArgumentFor, given that parameter's
                        // declared type, so UUID-like parameter types other than UUID can be
                        // served.
                        method.Invoke(manager, new object?[] { sim, UuidArgumentFor(method.GetParameters()[1].ParameterType, targetUuid) });
                        return true;
                    }
                    catch (TargetInvocationException tie)
                    {
                        // Reflection wraps exceptions thrown inside the invoked method in
                        // TargetInvocationException. Unwrapping keeps the inner message for the
                        // error text.
                        lastException = tie.InnerException ?? tie;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }

                error = lastException?.Message ?? "exact GrabObject overload could not be invoked";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// A broader grab search than the exact route. It takes methods named Grab or GrabUpdate,
        /// or any name containing GrabObject or ObjectGrab, ranked by GetGrabObjectMethodPriority
        /// and then by fewest parameters. For each method it tries to fill every parameter from its
        /// type and name; a method with any unfillable parameter is skipped. The first usable
        /// method that invokes without throwing is reported to StatusChanged and ends the search.
        /// </summary>
        private bool TryInvokeGrabMethodsOnManager(object manager, Simulator sim, UUID targetUuid, uint localId, out string error)
        {
            error = string.Empty;

            try
            {
                var grabMethods = manager.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m =>
                        m.Name.Equals("GrabObject", StringComparison.OrdinalIgnoreCase)
                        || m.Name.Equals("Grab", StringComparison.OrdinalIgnoreCase)
                        || m.Name.Equals("ObjectGrab", StringComparison.OrdinalIgnoreCase)
                        || m.Name.Equals("GrabUpdate", StringComparison.OrdinalIgnoreCase)
                        || m.Name.Contains("GrabObject", StringComparison.OrdinalIgnoreCase)
                        || m.Name.Contains("ObjectGrab", StringComparison.OrdinalIgnoreCase))
                    .OrderBy(m => GetGrabObjectMethodPriority(m))
                    .ThenBy(m => m.GetParameters().Length)
                    .ToList();

                if (grabMethods.Count == 0)
                {
                    error = $"{manager.GetType().Name} exposes no public grab-style methods";
                    return false;
                }

                Exception? lastException = null;
                foreach (var method in grabMethods)
                {
                    var parameters = method.GetParameters();
                    var values = new object?[parameters.Length];
                    var usable = true;

                    // Fills parameters left to right. The first rule that matches a parameter's
                    // type decides its value, and falling through every rule makes the whole
                    // method unusable.
                    for (var i = 0; i < parameters.Length; i++)
                    {
                        var type = parameters[i].ParameterType;
                        // Lowercased so the name checks below match regardless of casing, such as
                        // "Normal" and "normal".
                        var name = (parameters[i].Name ?? string.Empty).ToLowerInvariant();

                        if (type == typeof(Simulator) || type.Name.Equals("Simulator", StringComparison.OrdinalIgnoreCase))
                        {
                            values[i] = sim;
                            continue;
                        }

                        if (TypeLooksLikeUuid(type))
                        {
                            values[i] = UuidArgumentFor(type, targetUuid);
                            continue;
                        }

                        if (type == typeof(Vector3))
                        {
                            // A Vector3 whose name contains "normal" gets UnitZ (0,0,1), and every
                            // other Vector3 gets Zero. For example, "surfaceNormal" gets UnitZ,
                            // while "binormal" and "grabOffset" get Zero.
                            values[i] = name.Contains("normal") && !name.Contains("binormal")
                                ? Vector3.UnitZ
                                : Vector3.Zero;
                            continue;
                        }

                        if (type == typeof(Vector3d))
                        {
                            values[i] = Vector3d.Zero;
                            continue;
                        }

                        // A uint parameter is taken to be the LocalID. Without a LocalID the
                        // method is skipped rather than called with 0.
                        if (type == typeof(uint))
                        {
                            if (localId == 0)
                            {
                                usable = false;
                                break;
                            }

                            values[i] = localId;
                            continue;
                        }

                        if (type == typeof(int))
                        {
                            // An int parameter whose name contains "face" gets 0. Any other int
                            // gets the LocalID cast to int, or 0 when there is none.
                            values[i] = name.Contains("face") ? 0 : (localId == 0 ? 0 : (int)localId);
                            continue;
                        }

                        if (type == typeof(bool))
                        {
                            values[i] = false;
                            continue;
                        }

                        if (type.IsEnum)
                        {
                            // Uses the first value that Enum.GetValues returns. An enum with no
                            // members makes GetValue(0) throw, and the outer catch then ends the
                            // whole search with that message.
                            values[i] = Enum.GetValues(type).GetValue(0);
                            continue;
                        }

                        if (type == typeof(string))
                        {
                            // A string parameter receives the target UUID's text form.
                            values[i] = targetUuid.ToString();
                            continue;
                        }

                        // Any other type uses the parameter's declared default if it has one;
                        // otherwise the method cannot be filled.
                        if (parameters[i].HasDefaultValue)
                        {
                            values[i] = parameters[i].DefaultValue;
                            continue;
                        }

                        usable = false;
                        break;
                    }

                    // Skipped methods record no exception, so if every candidate is skipped the
                    // error reads "no usable overload on <TypeName>".
                    if (!usable)
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(manager, values);
                        StatusChanged?.Invoke($"[sit] Grab method used: {manager.GetType().Name}.{method.Name}({parameters.Length} arg(s)).");
                        return true;
                    }
                    catch (TargetInvocationException tie)
                    {
                        lastException = tie.InnerException ?? tie;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }

                error = lastException?.Message ?? $"no usable overload on {manager.GetType().Name}";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Ranks a grab method for ordering, with lower values tried first. An exact (Simulator,
        /// UUID) pair ranks 0, Simulator plus UUID with extra parameters ranks 1, UUID without
        /// Simulator ranks 2, Simulator plus an integer ID ranks 3, an integer ID alone ranks 4,
        /// and anything else ranks 99. For example, GrabObject(Simulator, UUID, Vector3) ranks 1
        /// and ObjectGrab(uint) ranks 4.
        /// </summary>
        private static int GetGrabObjectMethodPriority(System.Reflection.MethodInfo method)
        {
            var parameters = method.GetParameters();
            var hasSimulator = parameters.Any(p => p.ParameterType == typeof(Simulator)
                                                   || p.ParameterType.Name.Equals("Simulator", StringComparison.OrdinalIgnoreCase));
            // Only the exact UUID type counts here, unlike the TypeLooksLikeUuid check used when
            // filling arguments. A method taking another UUID-like type can therefore still be
            // called, but it ranks as if it had no UUID.
            var hasUuid = parameters.Any(p => p.ParameterType == typeof(UUID));
            var hasLocalId = parameters.Any(p => p.ParameterType == typeof(uint) || p.ParameterType == typeof(int));

            if (hasSimulator && hasUuid && parameters.Length == 2)
            {
                return 0;
            }

            if (hasSimulator && hasUuid)
            {
                return 1;
            }

            if (hasUuid)
            {
                return 2;
            }

            if (hasSimulator && hasLocalId)
            {
                return 3;
            }

            if (hasLocalId)
            {
                return 4;
            }

            return 99;
        }

        /// <summary>
        /// Builds an ObjectGrab packet for the LocalID with the shared touch settings and sends it
        /// through the reflective SendPacket lookup. Any exception, including a missing SendPacket
        /// method, becomes the error.
        /// </summary>
        private bool TrySendObjectGrabPacketForSit(uint localId, out string error)
        {
            error = string.Empty;

            try
            {
                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    error = "network/session is unavailable";
                    return false;
                }

                var packet = Activator.CreateInstance(typeof(OpenMetaverse.Packets.ObjectGrabPacket));
                if (packet is null)
                {
                    error = "ObjectGrab packet type is unavailable";
                    return false;
                }

                ConfigureTouchPacket(packet, self.AgentID, self.SessionID, localId);
                SendPacketReflective(network, packet);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Invokes a RequestSit-style method on Self through reflection. Candidates are public
        /// methods whose name contains RequestSit and that take at least one UUID-like parameter,
        /// with the exact name first and then the fewest parameters. The first overload whose
        /// arguments can be built and that invokes without throwing wins.
        /// </summary>
        private bool TryInvokeLibraryRequestSit(string uuid, out string error)
        {
            error = string.Empty;

            try
            {
                // The UUID is only validated here. The original string is what is passed to the
                // argument builder.
                if (TryMakeUuid(uuid) is null)
                {
                    error = "invalid UUID/key";
                    return false;
                }

                var self = _client.Self;
                if (self is null)
                {
                    error = "Self manager is unavailable";
                    return false;
                }

                var candidates = self.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .Where(m => m.Name.Equals("RequestSit", StringComparison.OrdinalIgnoreCase)
                                 || m.Name.Contains("RequestSit", StringComparison.OrdinalIgnoreCase))
                    .Where(m => m.GetParameters().Any(p => TypeLooksLikeUuid(p.ParameterType)))
                    .OrderBy(m => m.Name.Equals("RequestSit", StringComparison.OrdinalIgnoreCase) ? 0 : 1)
                    .ThenBy(m => m.GetParameters().Length)
                    .ToList();

                if (candidates.Count == 0)
                {
                    error = "Self.RequestSit(UUID, offset) was not found in this OpenMetaverse build";
                    return false;
                }

                Exception? lastException = null;
                foreach (var method in candidates)
                {
                    // A null argument array skips the overload without recording an exception. If
                    // every overload is skipped, the error falls back to the generic message.
                    var args = BuildWorldActionArgumentsUuidFirst(method, uuid, string.Empty, true);
                    if (args is null)
                    {
                        continue;
                    }

                    try
                    {
                        method.Invoke(self, args);
                        return true;
                    }
                    catch (TargetInvocationException tie)
                    {
                        lastException = tie.InnerException ?? tie;
                    }
                    catch (Exception ex)
                    {
                        lastException = ex;
                    }
                }

                error = lastException?.Message ?? "no usable Self.RequestSit overload accepted UUID/key + zero offset";
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Calls the first public parameterless Sit method found on Self and reports an error
        /// instead of sending any packet when there is none.
        /// </summary>
        private bool TryInvokeSelfSitOnlyNoRaw(out string error)
        {
            error = string.Empty;

            try
            {
                var self = _client.Self;
                if (self is null)
                {
                    error = "Self manager is unavailable";
                    return false;
                }

                var sitMethod = self.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name.Equals("Sit", StringComparison.OrdinalIgnoreCase)
                                         && m.GetParameters().Length == 0);

                if (sitMethod is null)
                {
                    error = "Self.Sit() was not found. Raw AgentSitPacket is intentionally disabled.";
                    return false;
                }

                sitMethod.Invoke(self, Array.Empty<object?>());
                return true;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                error = tie.InnerException.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Calls a parameterless Self.Sit when one exists and otherwise sends a raw AgentSit packet
        /// for the target. The path output names the route taken: it stays "Self.Sit" when that
        /// method was found, even if invoking it throws, and becomes "raw AgentSitPacket" once the
        /// fallback is reached, whether or not the fallback succeeds.
        /// </summary>
        private bool TryInvokeSelfSitOrRawAgentSit(string uuid, out string error, out string path)
        {
            error = string.Empty;
            path = "Self.Sit";

            try
            {
                var self = _client.Self;
                if (self is null)
                {
                    error = "Self manager is unavailable";
                    return false;
                }

                var sitMethod = self.GetType()
                    .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                    .FirstOrDefault(m => m.Name.Equals("Sit", StringComparison.OrdinalIgnoreCase)
                                         && m.GetParameters().Length == 0);

                if (sitMethod is not null)
                {
                    sitMethod.Invoke(self, Array.Empty<object?>());
                    StatusChanged?.Invoke("[sit] Self.Sit sent immediately after RequestSit.");
                    return true;
                }

                // Set before the attempt so the caller can tell which route failed.
                path = "raw AgentSitPacket";
                if (TrySendRawAgentSitPacket(uuid, out var rawError))
                {
                    StatusChanged?.Invoke("[sit] Raw AgentSitPacket sent immediately after RequestSit because Self.Sit() was unavailable.");
                    return true;
                }

                error = "Self.Sit() was not found, and raw AgentSitPacket failed: " + rawError;
                return false;
            }
            catch (TargetInvocationException tie) when (tie.InnerException is not null)
            {
                error = tie.InnerException.Message;
                return false;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends an AgentSit packet carrying the agent and session IDs, and the target ID when the
        /// packet exposes a TargetObject member. The target is looked up and set by name. When the
        /// lookup gives null, or the set does not take, the packet is still sent without the
        /// target, because TrySetMemberValue's result is not checked.
        /// </summary>
        private bool TrySendRawAgentSitPacket(string uuid, out string error)
        {
            error = string.Empty;

            try
            {
                if (TryMakeUuid(uuid) is not UUID targetId)
                {
                    error = "invalid UUID/key";
                    return false;
                }

                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    error = "network/session is unavailable";
                    return false;
                }

                var packet = new OpenMetaverse.Packets.AgentSitPacket();
                packet.AgentData.AgentID = self.AgentID;
                packet.AgentData.SessionID = self.SessionID;

                var target = GetMemberValue(packet, "TargetObject");
                if (target is not null)
                {
                    TrySetMemberValue(target, "TargetID", targetId);
                }

                network.SendPacket(packet);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Sends one AgentRequestSit packet for the target at a zero offset, with no follow-up sit.
        /// A failure is both returned as the error and written to StatusChanged.
        /// </summary>
        private bool TrySendAgentRequestSitOnly(string uuid, out string error)
        {
            error = string.Empty;

            try
            {
                if (TryMakeUuid(uuid) is not UUID targetId)
                {
                    error = "invalid UUID/key";
                    return false;
                }

                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    error = "network/session is unavailable";
                    return false;
                }

                var packet = new OpenMetaverse.Packets.AgentRequestSitPacket();
                packet.AgentData.AgentID = self.AgentID;
                packet.AgentData.SessionID = self.SessionID;
                packet.TargetObject.TargetID = targetId;
                packet.TargetObject.Offset = Vector3.Zero;

                network.SendPacket(packet);
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                StatusChanged?.Invoke("[sit] AgentRequestSit packet failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends an AgentSit packet carrying only the agent and session IDs, with no target. Both
        /// success and failure are written to StatusChanged.
        /// </summary>
        private bool TrySendAgentSitOnly(out string error)
        {
            error = string.Empty;

            try
            {
                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    error = "network/session is unavailable";
                    return false;
                }

                var packet = new OpenMetaverse.Packets.AgentSitPacket();
                packet.AgentData.AgentID = self.AgentID;
                packet.AgentData.SessionID = self.SessionID;
                network.SendPacket(packet);

                StatusChanged?.Invoke("[sit] AgentSit sent.");
                return true;
            }
            catch (Exception ex)
            {
                error = ex.Message;
                StatusChanged?.Invoke("[sit] AgentSit packet failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Sends AgentRequestSit for the target at a zero offset, then AgentSit. An invalid UUID or
        /// a missing session returns false silently; only exceptions are written to StatusChanged.
        /// </summary>
        private bool TrySendDirectSitPackets(string uuid)
        {
            try
            {
                if (TryMakeUuid(uuid) is not UUID targetId)
                {
                    return false;
                }

                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    return false;
                }

                var requestSit = new OpenMetaverse.Packets.AgentRequestSitPacket();
                requestSit.AgentData.AgentID = self.AgentID;
                requestSit.AgentData.SessionID = self.SessionID;
                requestSit.TargetObject.TargetID = targetId;
                requestSit.TargetObject.Offset = Vector3.Zero;
                network.SendPacket(requestSit);

                // Blocks the calling thread for 250 ms, so the request packet goes out a quarter
                // second before the sit packet.
                System.Threading.Thread.Sleep(250);

                var sit = new OpenMetaverse.Packets.AgentSitPacket();
                sit.AgentData.AgentID = self.AgentID;
                sit.AgentData.SessionID = self.SessionID;
                network.SendPacket(sit);

                return true;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Direct sit packet failed: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Simulates a click by sending ObjectGrab and then ObjectDeGrab for the same LocalID, each
        /// configured identically, 120 ms apart on the calling thread. The LocalID text must parse
        /// to a nonzero uint: "42" yields "Sent touch/click to &lt;label&gt; using LocalID 42.",
        /// while "" or "0" yields the no-usable-LocalID failure.
        /// </summary>
        private QuickWorldActionResult TrySendDirectTouchPackets(string localIdText, string label)
        {
            try
            {
                if (!uint.TryParse(localIdText, out var localId) || localId == 0)
                {
                    return new QuickWorldActionResult(false, "Cannot touch " + label + ": no usable simulator LocalID.");
                }

                var self = _client.Self;
                var network = _client.Network;
                if (self is null || network is null)
                {
                    return new QuickWorldActionResult(false, "Cannot touch " + label + ": network/session is unavailable.");
                }

                var grabPacket = Activator.CreateInstance(typeof(OpenMetaverse.Packets.ObjectGrabPacket));
                var deGrabPacket = Activator.CreateInstance(typeof(OpenMetaverse.Packets.ObjectDeGrabPacket));
                if (grabPacket is null || deGrabPacket is null)
                {
                    return new QuickWorldActionResult(false, "Cannot touch " + label + ": touch packet type is unavailable.");
                }

                ConfigureTouchPacket(grabPacket, self.AgentID, self.SessionID, localId);
                ConfigureTouchPacket(deGrabPacket, self.AgentID, self.SessionID, localId);

                SendPacketReflective(network, grabPacket);
                System.Threading.Thread.Sleep(120);
                SendPacketReflective(network, deGrabPacket);

                return new QuickWorldActionResult(true, $"Sent touch/click to {label} using LocalID {localId}.");
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke("Direct touch packet failed: " + ex.Message);
                return new QuickWorldActionResult(false, "Touch failed for " + label + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Fills the agent and session IDs and the LocalID, a zero grab offset, and surface info
        /// with Normal set to UnitZ and every other surface vector zero at face 0. Each path's bool
        /// result is ignored, so a path missing on a packet type is skipped and the remaining
        /// fields are still set.
        /// </summary>
        private static void ConfigureTouchPacket(object packet, UUID agentId, UUID sessionId, uint localId)
        {
            SetPacketPathValue(packet, "AgentData.AgentID", agentId);
            SetPacketPathValue(packet, "AgentData.SessionID", sessionId);
            SetPacketPathValue(packet, "ObjectData.LocalID", localId);
            SetPacketPathValue(packet, "ObjectData.GrabOffset", Vector3.Zero);
            SetPacketPathValue(packet, "SurfaceInfo.Binormal", Vector3.Zero);
            SetPacketPathValue(packet, "SurfaceInfo.Normal", Vector3.UnitZ);
            SetPacketPathValue(packet, "SurfaceInfo.Position", Vector3.Zero);
            SetPacketPathValue(packet, "SurfaceInfo.STCoord", Vector3.Zero);
            SetPacketPathValue(packet, "SurfaceInfo.FaceIndex", 0);
        }

        /// <summary>
        /// Finds a public SendPacket method on the network manager whose first parameter accepts
        /// the packet, passes the packet first, and fills any further parameters with their
        /// defaults. It throws InvalidOperationException when none qualifies; the callers shown
        /// invoke it inside their own try blocks.
        /// </summary>
        private static void SendPacketReflective(object network, object packet)
        {
            var packetType = packet.GetType();
            var sendMethod = network.GetType()
                .GetMethods(BindingFlags.Instance | BindingFlags.Public)
                .Where(m => m.Name.Equals("SendPacket", StringComparison.OrdinalIgnoreCase))
                .Where(m => m.GetParameters().Length >= 1)
                .OrderBy(m => m.GetParameters()[0].ParameterType.IsAssignableFrom(packetType) ? 0 : 1)
                .Where(m => m.GetParameters()[0].ParameterType.IsAssignableFrom(packetType) || m.GetParameters()[0].ParameterType == typeof(object))
                .FirstOrDefault();

            if (sendMethod is null)
            {
                throw new InvalidOperationException("Network.SendPacket method was not found.");
            }

            var parameters = sendMethod.GetParameters();
            var args = new object?[parameters.Length];
            args[0] = packet;
            for (var i = 1; i < parameters.Length; i++)
            {
                // Invoke accepts Type.Missing only for optional parameters, so a required extra
                // parameter makes Invoke throw into the caller's catch.
                args[i] = parameters[i].HasDefaultValue ? parameters[i].DefaultValue : Type.Missing;
            }

            sendMethod.Invoke(network, args);
        }

        /// <summary>
        /// Walks a dotted path such as "SurfaceInfo.Normal" from root. Each intermediate step reads
        /// a member through GetMemberValue and, when the member is an array, steps into its first
        /// element. A null result or an empty array returns false. The last segment is set as a
        /// writable public property if there is one, otherwise as a public field, with the value
        /// converted to the member type; no matching member returns false.
        /// </summary>
        private static bool SetPacketPathValue(object root, string path, object value)
        {
            var parts = path.Split('.');
            object? current = root;

            for (var i = 0; i < parts.Length - 1; i++)
            {
                current = GetMemberValue(current, parts[i]);
                if (current is Array arr)
                {
                    current = arr.Length > 0 ? arr.GetValue(0) : null;
                }

                if (current is null)
                {
                    return false;
                }
            }

            // The loop already unwraps arrays at each step, so this matters when the path has a
            // single segment and root itself is an array.
            if (current is Array terminalArray)
            {
                current = terminalArray.Length > 0 ? terminalArray.GetValue(0) : null;
            }

            if (current is null)
            {
                return false;
            }

            var memberName = parts[^1];
            var type = current.GetType();
            var prop = type.GetProperty(memberName, BindingFlags.Instance | BindingFlags.Public);

            if (prop is not null && prop.CanWrite)
            {
                prop.SetValue(current, ConvertPacketValue(value, prop.PropertyType));
                return true;
            }

            var field = type.GetField(memberName, BindingFlags.Instance | BindingFlags.Public);
            if (field is not null)
            {
                field.SetValue(current, ConvertPacketValue(value, field.FieldType));
                return true;
            }

            return false;
        }

        /// <summary>
        /// Coerces a value to a member type, trying the rules in order. Null passes through, and a
        /// value already of the type is returned as is. A string becomes UTF-8 bytes for byte[], a
        /// UUID when it parses, or an enum by loose name match. An int and a uint reinterpret their
        /// bits, a double narrows to float, and everything else goes through Convert.ChangeType.
        /// </summary>
        private static object? ConvertPacketValue(object? value, Type targetType)
        {
            if (value is null)
            {
                return null;
            }

            if (targetType.IsInstanceOfType(value))
            {
                return value;
            }

            if (targetType == typeof(byte[]) && value is string bytesText)
            {
                return Encoding.UTF8.GetBytes(bytesText);
            }

            if (targetType == typeof(UUID) && value is string uuidText && UUID.TryParse(uuidText, out var parsedUuid))
            {
                return parsedUuid;
            }

            if (targetType.IsEnum && value is string enumText)
            {
                foreach (var name in Enum.GetNames(targetType))
                {
                    // The first declared name that equals the text, is contained in it, or
                    // contains it wins. For an enum declaring A then AB, the text "AB" matches A
                    // first, because "AB" contains "A".
                    if (name.Equals(enumText, StringComparison.OrdinalIgnoreCase)
                        || enumText.Contains(name, StringComparison.OrdinalIgnoreCase)
                        || name.Contains(enumText, StringComparison.OrdinalIgnoreCase))
                    {
                        return Enum.Parse(targetType, name);
                    }
                }

                // Text that matches no name yields the first value that Enum.GetValues returns
                // instead of failing.
                return Enum.GetValues(targetType).GetValue(0);
            }

            if (targetType == typeof(uint) && value is int intValue)
            {
                // Reinterprets the bits, so -1 becomes 4294967295 rather than throwing.
                return unchecked((uint)intValue);
            }

            if (targetType == typeof(int) && value is uint uintValue)
            {
                return unchecked((int)uintValue);
            }

            if (targetType == typeof(float) && value is double doubleValue)
            {
                return (float)doubleValue;
            }

            // Convert.ChangeType throws for types it cannot convert, and the exception propagates
            // out of SetPacketPathValue to the caller's catch.
            return Convert.ChangeType(value, targetType);
        }
}
