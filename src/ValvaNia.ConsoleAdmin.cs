/*
 * Runs a console skill-administration command set on the host and reaches connected clients
 * through routed RPCs. A console call validates its arguments. On the host it then dispatches
 * directly. On a client it packages the request for the server peer, which checks the sender's
 * admin status before dispatching. Dispatch either applies the action to the host's own character,
 * or records a ticketed pending entry and sends an operation to the target client. That client
 * applies the operation locally and reports back, and the host matches the report to its ticket
 * and relays the text to the original requester. The registered router and the pending table are
 * static state shared by all handlers.
 */
using BepInEx;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace Dordetor.UnifiedSkills
{
    // Host-authorized server/test administration. Commands are parsed only on a
    // loaded host. Remote clients receive a host-initiated request and send a
    // acknowledgement. No arbitrary command text is reflected to any target.
    internal static class DordetorSkillAdmin
    {
        /// <summary>
        /// Written as the first int of every package; a receiver that reads a different value
        /// ignores the package or answers with a mismatch message.
        /// </summary>
        private const int Protocol = 2;
        /// <summary>
        /// Sentinel requester meaning the host's own console: Reply shows the text locally instead
        /// of routing it to a peer.
        /// </summary>
        private const long LocalHostRequester = long.MinValue;
        /// <summary>
        /// Message flow: AdminRequest goes client to host, ClientOperation host to target,
        /// ClientReport target to host, AdminResult host to requester. Sender and receiver must
        /// register identical strings for a routed call to reach its handler.
        /// </summary>
        private const string AdminRequest = "DordetorUS_AdminRequest_v2";
        private const string ClientOperation = "DordetorUS_ClientOperation_v2";
        private const string ClientReport = "DordetorUS_ClientReport_v2";
        private const string AdminResult = "DordetorUS_AdminResult_v2";

        /// <summary>
        /// Both patches call Register after ZNet and ZNetScene wake; Register skips a router it
        /// already recorded, so the second call does nothing while the instance is unchanged.
        /// </summary>
        [HarmonyPatch(typeof(ZNet), "Awake")]
        private static class ZNetRegisterPatch
        {
            [HarmonyPostfix]
            private static void Postfix() { Register(ZRoutedRpc.instance); }
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        private static class SceneRegisterPatch
        {
            [HarmonyPostfix]
            private static void Postfix() { Register(ZRoutedRpc.instance); }
        }

        /// <summary>
        /// The router the handlers were last registered on, compared by reference so a new
        /// ZRoutedRpc instance is registered again.
        /// </summary>
        private static ZRoutedRpc _registered;
        /// <summary>
        /// Per-operation ticket counter, only advanced on the host inside Dispatch.
        /// </summary>
        private static int _nextTicket;

        private static void Register(ZRoutedRpc rpc)
        {
            if (rpc == null || _registered == rpc) return;
            try
            {
                rpc.Register<ZPackage>(AdminRequest, OnAdminRequest);
                rpc.Register<ZPackage>(ClientOperation, OnClientOperation);
                rpc.Register<ZPackage>(ClientReport, OnClientReport);
                rpc.Register<ZPackage>(AdminResult, OnAdminResult);
                // Recorded only after all four registrations succeed; if one throws, this keeps
                // its old value and the next Register call tries again.
                _registered = rpc;
                // Pending entries made under an earlier router point at peers of that session, so
                // they are dropped with it.
                PendingOperations.Clear();
                ValvaNia.Instance.AdminLog("Host-authorized skill administration RPC endpoints registered.");
            }
            catch (Exception e)
            {
                ValvaNia.Instance.AdminWarn("Cannot register skill admin RPCs (remote management unavailable): " + e);
            }
        }

        /// <summary>
        /// Console entry point. It refuses to run until the plugin is active, a world is loaded and
        /// the router is registered. It then checks arguments per action and either runs Dispatch
        /// on the host or forwards the raw strings to the server peer.
        /// </summary>
        internal static void ExecuteConsole(Terminal terminal, string action, string target, string skillName, string rawLevel)
        {
            if (!ValvaNia.Instance.ActiveForAdmin) { terminal.AddString("Skill administration disabled: plugin initialization failed."); return; }
            if (ZNet.instance == null || ZRoutedRpc.instance == null || Player.m_localPlayer == null)
            {
                terminal.AddString("Enter a hosted or joined world before using skill admin commands.");
                return;
            }

            // Registers here as well in case the patches ran before a router existed; a mismatch
            // afterwards means registration threw.
            Register(ZRoutedRpc.instance);
            if (_registered != ZRoutedRpc.instance)
            {
                terminal.AddString("Admin RPC registration failed; see LogOutput.log. No changes made.");
                return;
            }

            // Every action except "players", including unknown ones, needs a target at this point;
            // Dispatch rejects unknown action names later.
            if (action != "players" && string.IsNullOrWhiteSpace(target))
            {
                terminal.AddString("Specify a player: kskills " + action + " <player name or peer UID>. Use 'kskills players' to see connected players.");
                return;
            }
            if (action == "set" && (string.IsNullOrWhiteSpace(skillName) || string.IsNullOrWhiteSpace(rawLevel)))
            {
                terminal.AddString("Usage: kskills set <player> <existing skill ID/name> <level>.");
                return;
            }

            // On the host the result is returned synchronously; with LocalHostRequester as
            // requester, a later remote result is shown on this same console.
            if (ZNet.instance.IsServer())
            {
                string result = Dispatch(LocalHostRequester, action, target, skillName, rawLevel);
                terminal.AddString(result);
                return;
            }

            // Field order is protocol, action, target, skill, level, matching the reads in
            // OnAdminRequest; nulls are written as empty strings.
            var request = new ZPackage();
            request.Write(Protocol);
            request.Write(action);
            request.Write(target ?? "");
            request.Write(skillName ?? "");
            request.Write(rawLevel ?? "");
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null) { terminal.AddString("Cannot identify the host connection; no request sent."); return; }
            Send(server.m_uid, AdminRequest, request);
            // The host's answer arrives later through OnAdminResult.
            terminal.AddString("Requested '" + action + "' from host. Only server-approved admins can use these commands. Await response.");
        }

        /// <summary>
        /// Host-side handler for forwarded console requests. Authorization is checked before the
        /// package is read, so a denied peer gets a refusal without its payload being parsed. Any
        /// read exception is answered with a generic rejection.
        /// </summary>
        private static void OnAdminRequest(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            if (!IsAuthorizedOnServer(sender))
            {
                ValvaNia.Instance.AdminWarn("Rejected unauthorized remote kskills request from peer " + sender);
                Reply(sender, "Denied: only the host or players authorized in Valheim's server admin list can manage skills.");
                return;
            }
            try
            {
                if (package.ReadInt() != Protocol) { Reply(sender, "Skill admin protocol mismatch. Install the same Dordetor mod version on all clients."); return; }
                string action = package.ReadString();
                string target = package.ReadString();
                string skill = package.ReadString();
                string value = package.ReadString();
                Reply(sender, Dispatch(sender, action, target, skill, value));
            }
            catch (Exception e)
            {
                ValvaNia.Instance.AdminWarn("Malformed skill admin request from " + sender + ": " + e);
                Reply(sender, "Malformed administration request rejected.");
            }
        }

        /// <summary>
        /// Returns true only for a currently connected peer whose admin status ZNet confirms. It
        /// prefers a PlayerIsAdmin(long) method found by reflection, and otherwise calls
        /// IsAdmin(string) with the host name of the peer's socket. A missing method, a non-bool
        /// return, an empty host name or any exception all yield false.
        /// </summary>
        private static bool IsAuthorizedOnServer(long sender)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return false;
            ZNetPeer peer = ZNet.instance.GetPeers().FirstOrDefault(p => p.m_uid == sender);
            if (peer == null) return false;
            try
            {
                var isAdmin = AccessTools.Method(typeof(ZNet), "PlayerIsAdmin", new[] { typeof(long) });
                if (isAdmin != null && isAdmin.ReturnType == typeof(bool))
                    return (bool)isAdmin.Invoke(ZNet.instance, new object[] { sender });
                var isAdminByHost = AccessTools.Method(typeof(ZNet), "IsAdmin", new[] { typeof(string) });
                if (isAdminByHost == null || isAdminByHost.ReturnType != typeof(bool)) return false;
                string host = peer.m_rpc?.GetSocket()?.GetHostName();
                return !string.IsNullOrWhiteSpace(host) && (bool)isAdminByHost.Invoke(ZNet.instance, new object[] { host });
            }
            catch (Exception e) { ValvaNia.Instance.AdminWarn("Admin authorization check unavailable (DENIED): " + e.Message); return false; }
        }

        /// <summary>
        /// Validates the action and its arguments on the host and resolves the target. It then
        /// applies the action to the host character or queues a ticketed operation for a client,
        /// returning the text to show the requester.
        /// </summary>
        private static string Dispatch(long requester, string action, string target, string skill, string value)
        {
            if (action != "players" && action != "inspect" && action != "preview" && action != "half" && action != "reset" && action != "set")
                return "Unknown admin command. Use players, inspect, preview, half, reset or set.";
            if (action == "players")
            {
                var names = new List<string>();
                Player localPlayer = Player.m_localPlayer;
                string hostName = localPlayer == null ? "Host" : SafeName(localPlayer);
                names.Add("Host: " + hostName + " [me]");
                // The host is listed first as "[me]", then each peer with its numeric UID; a peer
                // without a name yet shows as "(connecting)".
                foreach (var peer in ZNet.instance.GetPeers()) names.Add((peer.m_playerName ?? "(connecting)") + " [" + peer.m_uid.ToString(CultureInfo.InvariantCulture) + "]");
                return "Connected characters: " + string.Join("; ", names.ToArray());
            }
            if (string.IsNullOrWhiteSpace(target) || target.Length > 128) return "Specify one connected player name or peer UID; use kskills players.";
            // An empty skill here means a bulk reset or preview, so the length limit applies only
            // when a skill is given.
            if ((action == "reset" || action == "preview") && !string.IsNullOrWhiteSpace(skill) && skill.Length > 80)
                return "Skill ID/name is too long. Use the exact skill name or numeric ID.";
            if (action == "set")
            {
                // Checked on the host, because Dispatch only runs there. The parsed value is
                // discarded; ApplyToLocal parses the string again on whichever machine applies it.
                // "NaN" and "Infinity" parse but are rejected.
                if (!ValvaNia.AllowHostTestSet.Value) return "kskills set is disabled on the host. Enable 'Allow Host Test Set Command' for testing.";
                float parsedLevel;
                if (string.IsNullOrWhiteSpace(skill) || skill.Length > 80 || !float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out parsedLevel) || float.IsNaN(parsedLevel) || float.IsInfinity(parsedLevel))
                    return "Usage: kskills set <player> <existing skill ID/name> <finite raw level>.";
            }

            // "me", or the host's own name in any case, selects the host's character.
            bool toSelf = target.Equals("me", StringComparison.OrdinalIgnoreCase);
            Player local = Player.m_localPlayer;
            if (!toSelf && local != null && target.Equals(SafeName(local), StringComparison.OrdinalIgnoreCase)) toSelf = true;
            // A peer matches on its exact UID string or on a case-insensitive player name.
            var matches = ZNet.instance.GetPeers().Where(peer => peer.m_uid.ToString(CultureInfo.InvariantCulture) == target || string.Equals(peer.m_playerName, target, StringComparison.OrdinalIgnoreCase)).ToList();
            // If a name fits both the host and a peer, or two peers, nothing is sent. For example,
            // a target "Ana" with a host and a peer both named Ana is refused, and the numeric UID
            // must be used.
            if ((toSelf && matches.Count > 0) || matches.Count > 1) return "Ambiguous player name. Use kskills players and target a numeric peer UID.";
            if (!toSelf && matches.Count == 0) return "Player not connected: " + target + ". Use kskills players. Offline characters cannot be edited.";

            if (toSelf)
            {
                if (local == null || local.GetSkills() == null) return "Host character is not available.";
                string result = ApplyToLocal(action, skill, value);
                ValvaNia.Instance.AdminLog("Host kskills " + action + " on " + SafeName(local) + ": " + result);
                return result;
            }

            ZNetPeer player = matches[0];
            // Zero is skipped because OnClientOperation reports ticket 0 when reading fails before
            // the ticket field, so such a report never matches a live entry.
            int ticket = ++_nextTicket;
            if (ticket == 0) ticket = ++_nextTicket;
            float now = Time.realtimeSinceStartup;
            // Entries older than 30 seconds of real time are pruned; a late report for one is then
            // ignored by OnClientReport.
            foreach (int stale in PendingOperations.Where(entry => now - entry.Value.SentAt > 30f).Select(entry => entry.Key).ToArray())
                PendingOperations.Remove(stale);
            // At most 64 unanswered operations are held at once.
            if (PendingOperations.Count >= 64) return "Too many outstanding skill operations; check if target clients have this mod installed.";
            // Requester is kept to relay the eventual report; Target is kept so only that peer's
            // report is accepted.
            PendingOperations[ticket] = new Pending { Requester = requester, Target = player.m_uid, Action = action, SentAt = now };

            // The target is not sent because the receiver is the target; the order is protocol,
            // ticket, action, skill, value.
            var request = new ZPackage();
            request.Write(Protocol);
            request.Write(ticket);
            request.Write(action);
            request.Write(skill ?? "");
            request.Write(value ?? "");
            Send(player.m_uid, ClientOperation, request);
            ValvaNia.Instance.AdminLog("Host authorized kskills " + action + " on " + player.m_playerName + " (UID " + player.m_uid + ") request=" + ticket);
            return "Sent '" + action + "' to " + player.m_playerName + " (" + player.m_uid + "), request #" + ticket + ". Await result; player must have v0.2.4 installed.";
        }

        /// <summary>
        /// Client-side handler that applies a host-requested operation and reports the outcome.
        /// Only packages routed from the server peer are accepted. A protocol mismatch returns
        /// without any report, so the host's pending entry just expires.
        /// </summary>
        private static void OnClientOperation(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid)
            {
                ValvaNia.Instance.AdminWarn("Rejected skill modification RPC from NON-SERVER peer " + sender);
                return;
            }
            int ticket = 0;
            string result;
            try
            {
                if (package.ReadInt() != Protocol) return;
                ticket = package.ReadInt();
                string action = package.ReadString();
                string skill = package.ReadString();
                string value = package.ReadString();
                // The action is checked against the list again here, since this client acts only
                // on what it reads from the package.
                result = action == "inspect" || action == "preview" || action == "half" || action == "reset" || action == "set"
                    ? ApplyToLocal(action, skill, value)
                    : "Rejected unknown operation";
            }
            catch (Exception e) { ValvaNia.Instance.AdminWarn("Failed host-requested skill operation: " + e); result = "Target error: " + e.Message; }
            var report = new ZPackage();
            report.Write(Protocol);
            report.Write(ticket);
            // The report text is cut to 3500 characters before sending.
            report.Write(result.Length > 3500 ? result.Substring(0, 3500) : result);
            Send(sender, ClientReport, report);
        }


        /// <summary>
        /// Finds a skill among entries with non-null records. An integer string is matched only as
        /// a numeric ID and never falls back to names. Any other text is normalized and compared
        /// case-insensitively with both the enum name and the display name. Exactly one matching
        /// record is required.
        /// </summary>
        private static bool TryResolveExistingSkill(List<KeyValuePair<Skills.SkillType, Skills.Skill>> entries, string requested, out KeyValuePair<Skills.SkillType, Skills.Skill> resolved, out string error)
        {
            resolved = default(KeyValuePair<Skills.SkillType, Skills.Skill>);
            error = "";
            if (string.IsNullOrWhiteSpace(requested)) { error = "Specify an exact skill name or numeric ID."; return false; }
            string trimmed = requested.Trim();
            int numericId;
            if (int.TryParse(trimmed, NumberStyles.Integer, CultureInfo.InvariantCulture, out numericId))
            {
                foreach (var entry in entries)
                {
                    if (entry.Value != null && (int)entry.Key == numericId) { resolved = entry; return true; }
                }
                error = "Skill ID " + numericId + " is not recorded on the target character. No change made.";
                return false;
            }
            string normalized = NormalizeSkillName(trimmed);
            if (normalized.Length == 0) { error = "Invalid skill name; no change made."; return false; }
            var matches = new List<KeyValuePair<Skills.SkillType, Skills.Skill>>();
            foreach (var entry in entries)
            {
                if (entry.Value == null) continue;
                string enumName = NormalizeSkillName(entry.Key.ToString());
                string displayName = NormalizeSkillName(DordetorSkillSorting.GetSkillDisplayName(entry.Value));
                if (string.Equals(normalized, enumName, StringComparison.OrdinalIgnoreCase) || string.Equals(normalized, displayName, StringComparison.OrdinalIgnoreCase))
                    matches.Add(entry);
            }
            // More than one match can happen when different records share a normalized enum or
            // display name.
            if (matches.Count != 1)
            {
                error = matches.Count == 0 ? "Skill not found on target: " + trimmed + ". Use its numeric ID from kskills inspect <player>." : "Ambiguous skill name: " + trimmed + ". Use its numeric skill ID from kskills inspect <player>.";
                return false;
            }
            resolved = matches[0];
            return true;
        }

        /// <summary>
        /// Keeps only letters and digits, so "Wood-Cutting 2" becomes "WoodCutting2"; null becomes
        /// an empty string.
        /// </summary>
        private static string NormalizeSkillName(string value)
        {
            return new string((value ?? "").Where(char.IsLetterOrDigit).ToArray());
        }

        /// <summary>
        /// Acts on this machine's local player, which is the host's own character or the target
        /// client's. "set" and a named reset or preview touch one resolved skill; inspect, half and
        /// unnamed reset or preview walk all records.
        /// </summary>
        private static string ApplyToLocal(string action, string skillName, string rawLevel)
        {
            Player player = Player.m_localPlayer;
            if (player == null || player.GetSkills() == null) return "Target character is not loaded; no change made.";
            Skills skills = player.GetSkills();
            List<KeyValuePair<Skills.SkillType, Skills.Skill>> entries = ValvaNia.GetSkillEntries(skills);
            if (entries == null) return "Skill records unavailable; no change made.";
            if (action == "set")
            {
                float requested;
                // Validated again because a client receives the level as raw text from the host.
                if (string.IsNullOrEmpty(skillName) || !float.TryParse(rawLevel, NumberStyles.Float, CultureInfo.InvariantCulture, out requested) || float.IsNaN(requested) || float.IsInfinity(requested))
                    return "Invalid set value; no change made.";
                KeyValuePair<Skills.SkillType, Skills.Skill> resolved;
                string error;
                if (!TryResolveExistingSkill(entries, skillName, out resolved, out error)) return error;
                // The old level is read before the change; the message's new level comes from
                // TrySetSkillLevel's out value, not the requested number.
                float old = resolved.Value.m_level;
                float newLevel;
                if (!ValvaNia.Instance.TrySetSkillLevel(skills, resolved.Key, requested, out newLevel)) return "Balrond rejected set; no change made.";
                return "Set " + DordetorSkillSorting.GetSkillDisplayName(resolved.Value) + " (" + (int)resolved.Key + ") " + FormatLevel(old) + " -> " + FormatLevel(newLevel) + " for " + SafeName(player);
            }
            // Without a skill name, reset and preview fall through to the bulk path below, where
            // preview changes nothing and lists every level above 0.
            if ((action == "reset" || action == "preview") && !string.IsNullOrWhiteSpace(skillName))
            {
                KeyValuePair<Skills.SkillType, Skills.Skill> resolved;
                string error;
                if (!TryResolveExistingSkill(entries, skillName, out resolved, out error)) return error;
                float old = resolved.Value.m_level;
                if (float.IsNaN(old) || float.IsInfinity(old)) return "Invalid stored skill level; no change made.";
                string label = DordetorSkillSorting.GetSkillDisplayName(resolved.Value) + " (ID " + (int)resolved.Key + ")";
                if (action == "preview") return "Preview: reset " + label + " on " + SafeName(player) + ": " + FormatLevel(old) + " -> 0 (NO change made).";
                // A skill already at exactly 0 is reported without calling TrySetSkillLevel.
                if (old == 0f) return "Skill " + label + " on " + SafeName(player) + " is already at 0; no change made.";
                float newSingleLevel;
                if (!ValvaNia.Instance.TrySetSkillLevel(skills, resolved.Key, 0f, out newSingleLevel)) return "Balrond rejected reset of " + label + "; no change made.";
                string singleResult = "Reset ONLY " + label + " on " + SafeName(player) + ": " + FormatLevel(old) + " -> " + FormatLevel(newSingleLevel) + ". Other skills unchanged.";
                ValvaNia.Instance.AdminLog(singleResult);
                return singleResult;
            }

            // Inspect selects every finite record. Every other bulk action selects only records
            // whose finite level is above 0. The list is ordered by numeric skill ID so output is
            // stable between calls.
            var ordered = entries.Where(entry => entry.Value != null && !float.IsNaN(entry.Value.m_level) && !float.IsInfinity(entry.Value.m_level) && (action == "inspect" || entry.Value.m_level > 0f)).OrderBy(entry => (int)entry.Key).ToList();
            // Counted separately so the summary shows how many TrySetSkillLevel calls succeeded
            // and failed.
            int changed = 0;
            int failed = 0;
            var parts = new List<string>();
            foreach (var entry in ordered)
            {
                float old = entry.Value.m_level;
                if (action == "half" || action == "reset")
                {
                    // Half requests 50 percent of the current level, for example 37 becomes a
                    // request for 18.5; reset requests 0.
                    float requested = action == "reset" ? 0f : old * 0.5f;
                    float newLevel;
                    if (ValvaNia.Instance.TrySetSkillLevel(skills, entry.Key, requested, out newLevel)) { changed++; parts.Add(entry.Key + "[" + (int)entry.Key + "]:" + FormatLevel(old) + "->" + FormatLevel(newLevel)); }
                    else failed++;
                }
                else if (parts.Count < 24) parts.Add(entry.Key + "[" + (int)entry.Key + "]=" + FormatLevel(old));
            }
            // Both the listing and the change lines are capped at 24 entries, while the record,
            // changed and failed counts cover every selected record.
            string result = "kskills " + action + " on " + SafeName(player) + ": " + ordered.Count + " records; changed " + changed + ", failed " + failed + ". " + string.Join(", ", parts.Take(24).ToArray());
            ValvaNia.Instance.AdminLog(result);
            return result;
        }

        /// <summary>
        /// Host-side handler for a client's result. It is accepted only if its ticket is still
        /// pending and it comes from the peer that ticket was sent to. Reports from any other peer,
        /// or for expired tickets, are dropped silently.
        /// </summary>
        private static void OnClientReport(long sender, ZPackage package)
        {
            if (ZNet.instance == null || !ZNet.instance.IsServer()) return;
            try
            {
                if (package.ReadInt() != Protocol) return;
                int ticket = package.ReadInt();
                string result = package.ReadString();
                Pending pending;
                if (!PendingOperations.TryGetValue(ticket, out pending) || pending.Target != sender) return;
                // Removed before relaying so a repeated report for the same ticket is ignored.
                PendingOperations.Remove(ticket);
                Reply(pending.Requester, "Remote " + pending.Action + " completed [#" + ticket + "]: " + result);
            }
            catch (Exception e) { ValvaNia.Instance.AdminWarn("Malformed target result: " + e); }
        }

        /// <summary>
        /// Outstanding remote operations by ticket, used only on the host: cleared on
        /// re-registration, pruned after 30 seconds in Dispatch, removed when reported.
        /// </summary>
        private static readonly Dictionary<int, Pending> PendingOperations = new Dictionary<int, Pending>();

        private struct Pending
        {
            public long Target;
            public long Requester;
            public string Action;
            /// <summary>
            /// Seconds of Time.realtimeSinceStartup when the operation was sent, compared against
            /// the 30-second limit.
            /// </summary>
            public float SentAt;
        }

        /// <summary>
        /// Client-side handler that shows the host's answer, accepted only from the server peer and
        /// with a matching protocol.
        /// </summary>
        private static void OnAdminResult(long sender, ZPackage package)
        {
            if (ZNet.instance == null || ZNet.instance.IsServer() || ZRoutedRpc.instance == null) return;
            ZNetPeer server = ZNet.instance.GetServerPeer();
            if (server == null || sender != server.m_uid) return;
            try { if (package.ReadInt() != Protocol) return; ShowResult(package.ReadString()); }
            catch (Exception e) { ValvaNia.Instance.AdminWarn("Malformed admin response: " + e); }
        }

        /// <summary>
        /// A LocalHostRequester reply is shown on this console; any other requester gets the
        /// message, cut to 3700 characters, as an AdminResult.
        /// </summary>
        private static void Reply(long requester, string message)
        {
            if (requester == LocalHostRequester) { ShowResult(message); return; }
            var package = new ZPackage();
            package.Write(Protocol);
            package.Write(message.Length > 3700 ? message.Substring(0, 3700) : message);
            Send(requester, AdminResult, package);
        }

        /// <summary>
        /// Does nothing when no router exists, so a message is lost rather than throwing.
        /// </summary>
        private static void Send(long target, string method, ZPackage package)
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.InvokeRoutedRPC(target, method, new object[] { package });
        }

        /// <summary>
        /// Always logs first. It then looks up a type named Console and its static "instance"
        /// field, or a property if the field yields nothing, and prints there when that object is a
        /// Terminal. Failures in the lookup are swallowed, so the log line remains the only output.
        /// </summary>
        private static void ShowResult(string message)
        {
            ValvaNia.Instance.AdminLog(message);
            try
            {
                Type consoleType = AccessTools.TypeByName("Console");
                FieldInfo field = consoleType == null ? null : AccessTools.Field(consoleType, "instance");
                object instance = field == null ? null : field.GetValue(null);
                if (instance == null && consoleType != null)
                {
                    PropertyInfo prop = AccessTools.Property(consoleType, "instance");
                    if (prop != null) instance = prop.GetValue(null, null);
                }
                Terminal terminal = instance as Terminal;
                if (terminal != null) terminal.AddString(message);
            }
            catch { }
        }

        /// <summary>
        /// Calls GetPlayerName through reflection and falls back to "Host" when the method is
        /// missing, returns null or throws; on a client, a target's name in messages can therefore
        /// read "Host".
        /// </summary>
        private static string SafeName(Player player)
        {
            try { MethodInfo m = AccessTools.Method(typeof(Player), "GetPlayerName", Type.EmptyTypes); if (m != null) return m.Invoke(player, null) as string ?? "Host"; } catch { }
            return "Host";
        }

        /// <summary>
        /// At most three decimals with invariant formatting, so 12.34567 prints as "12.346" and 5
        /// as "5".
        /// </summary>
        private static string FormatLevel(float value) { return value.ToString("0.###", CultureInfo.InvariantCulture); }
    }
}
