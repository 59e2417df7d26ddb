/*
 * Carries the mod's network traffic as pipe-delimited text messages in Steam lobby chat. Each
 * Request method acts directly when this peer is the Mirror server. Otherwise it sends a message
 * that the host applies under the chat sender's Steam id. Broadcast methods run only on the
 * server. OnLobbyChat is registered by EnsureInitialized and filters by current lobby, prefix and
 * sender. It then routes host-bound requests (PICKUP, DROP, ACTIVATE/CLAIM, FIRE, EXIT) to the
 * spawner and sortie controller. Client-bound state (CASES, SPEECH, START, SHOT, HIT, END) is
 * accepted only from the host.
 */
using Mirror;
using Steamworks;
using GaltaRia.Combat;
using GaltaRia.World;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace GaltaRia.Net
{
    public static class Ac130NetSync
    {
        /// <summary>
        /// Marks mod messages so other lobby chat is ignored. Because the text is split on '|',
        /// p[0] is the prefix's own field and p[1] is always the message kind.
        /// </summary>
        private const string Prefix = "SWAC130|";
        /// <summary>
        /// A single receive buffer is reused for every incoming chat entry. SendRaw refuses
        /// payloads over 3900 bytes, so outgoing mod messages fit in it.
        /// </summary>
        private static readonly byte[] _buf = new byte[4096];
        /// <summary>
        /// Holding the callback keeps the lobby chat handler registered. Null means it is not
        /// registered yet, or has been disposed.
        /// </summary>
        private static Callback<LobbyChatMsg_t> _callback;

        /// <summary>
        /// Can be called repeatedly. It registers nothing until Steam is initialized, and only once
        /// after that.
        /// </summary>
        public static void EnsureInitialized()
        {
            if (_callback == null && SteamManager.Initialized)
                _callback = Callback<LobbyChatMsg_t>.Create(OnLobbyChat);
        }

        /// <summary>
        /// Clears the handle so a later EnsureInitialized can register the handler again.
        /// </summary>
        public static void Dispose()
        {
            _callback?.Dispose();
            _callback = null;
        }

        /// <summary>
        /// Prefers a non-zero id from the platform service, then the Steam user id, and finally
        /// returns 1 when neither is available.
        /// </summary>
        public static ulong GetOwnSteamId()
        {
            if (PlatformServices.Instance != null)
            {
                ulong id = PlatformServices.Instance.GetOwnPlayerId();
                if (id != 0)
                    return id;
            }
            if (SteamManager.Initialized)
                return SteamUser.GetSteamID().m_SteamID;
            return 1UL;
        }

        /// <summary>
        /// Tries four sources in order: the platform service name, the matching local player's
        /// playerName, the Steam persona name (only for ids above 1000), and then the fixed "A
        /// Dwarf".
        /// </summary>
        public static string GetPlayerName(ulong steamId)
        {
            if (steamId != 0 && PlatformServices.Instance != null)
            {
                string name = PlatformServices.Instance.GetPlayerName(steamId);
                if (!string.IsNullOrWhiteSpace(name))
                    return name;
            }
            var local = Ac130DamageResolver.FindPlayerBySteamId(steamId);
            if (local != null && !string.IsNullOrWhiteSpace(local.playerName))
                return local.playerName;
            if (SteamManager.Initialized && steamId > 1000UL)
            {
                string fallback = SteamFriends.GetFriendPersonaName(new CSteamID(steamId));
                if (!string.IsNullOrWhiteSpace(fallback))
                    return fallback;
            }
            return "A Dwarf";
        }

        /// <summary>
        /// Sends to the whole lobby, and receivers do their own filtering. The message is silently
        /// dropped when Steam is down, there is no lobby, or the UTF-8 payload exceeds 3900 bytes.
        /// </summary>
        private static void SendRaw(string msg)
        {
            if (!SteamManager.Initialized || LobbyService.Instance == null || LobbyService.Instance.CurrentLobbyId == 0)
                return;
            byte[] bytes = Encoding.UTF8.GetBytes(msg);
            if (bytes.Length > 3900)
                return;
            SteamMatchmaking.SendLobbyChatMsg(new CSteamID(LobbyService.Instance.CurrentLobbyId), bytes, bytes.Length);
        }

        /// <summary>
        /// Uses two decimals in the invariant culture, so the decimal separator is always '.' and
        /// never collides with the ',' field separator in CASES. For example, 12.3456f becomes
        /// "12.35".
        /// </summary>
        private static string F(float v) => v.ToString("F2", CultureInfo.InvariantCulture);
        /// <summary>
        /// Any unparsable field becomes 0 instead of throwing, so a malformed coordinate yields the
        /// origin.
        /// </summary>
        private static float P(string s)
        {
            return float.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? v : 0f;
        }

        /// <summary>
        /// Produces SWAC130|CASES|count|id,state,x,y,z,yaw,carrier|... For example, one case with
        /// id 4, state 1, at (1,2,3), yaw 90 and no carrier becomes
        /// "SWAC130|CASES|1|4,1,1.00,2.00,3.00,90.00,0". The receiver skips the count field.
        /// </summary>
        public static void BroadcastBriefcases(IReadOnlyList<Ac130BriefcaseSpawner.CaseRecord> cases)
        {
            if (!NetworkServer.active) return;
            var sb = new StringBuilder(384);
            sb.Append(Prefix).Append("CASES|").Append(cases.Count);
            for (int i = 0; i < cases.Count; i++)
            {
                var c = cases[i];
                sb.Append('|').Append(c.Id).Append(',').Append((int)c.State).Append(',')
                    .Append(F(c.Position.x)).Append(',').Append(F(c.Position.y)).Append(',').Append(F(c.Position.z)).Append(',')
                    .Append(F(c.Yaw)).Append(',').Append(c.CarrierSteamId);
            }
            SendRaw(sb.ToString());
        }

        /// <summary>
        /// The client payload carries no player id. The host uses the chat entry's sender id, so a
        /// peer can only act as itself.
        /// </summary>
        public static void RequestPickupBriefcase(int caseId)
        {
            ulong me = GetOwnSteamId();
            if (NetworkServer.active) { Ac130BriefcaseSpawner.Instance?.ServerTryPickupCase(caseId, me); return; }
            SendRaw($"{Prefix}PICKUP|{caseId}");
        }

        /// <summary>
        /// Drop position and yaw travel in fields 3–6, and the host's parser requires all of them.
        /// </summary>
        public static void RequestDropBriefcase(int caseId, Vector3 dropPos, float yaw)
        {
            ulong me = GetOwnSteamId();
            if (NetworkServer.active) { Ac130BriefcaseSpawner.Instance?.ServerTryDropCarriedCase(caseId, me, dropPos, yaw); return; }
            SendRaw($"{Prefix}DROP|{caseId}|{F(dropPos.x)}|{F(dropPos.y)}|{F(dropPos.z)}|{F(yaw)}");
        }

        public static void RequestActivateBriefcase(int caseId)
        {
            ulong me = GetOwnSteamId();
            if (NetworkServer.active) { Ac130BriefcaseSpawner.Instance?.ServerTryActivateCase(caseId, me); return; }
            SendRaw($"{Prefix}ACTIVATE|{caseId}");
        }

        /// <summary>
        /// startAngle is narrowed to float and rounded to two decimals on the wire.
        /// </summary>
        public static void BroadcastSortieStart(int caseId, ulong gunnerSteamId, Vector3 center, float radius, float altitude, float duration, double startAngle)
        {
            if (!NetworkServer.active) return;
            SendRaw($"{Prefix}START|{caseId}|{gunnerSteamId}|{F(center.x)}|{F(center.y)}|{F(center.z)}|{F(radius)}|{F(altitude)}|{F(duration)}|{F((float)startAngle)}");
        }

        /// <summary>
        /// The weapon is sent as its integer enum value and cast back on the host without a range
        /// check.
        /// </summary>
        public static void RequestOrFireShot(Ac130Weapon weapon, Vector3 targetPos)
        {
            ulong me = GetOwnSteamId();
            if (NetworkServer.active) { Ac130SortieController.Instance?.ServerFireWeapon(me, weapon, targetPos); return; }
            SendRaw($"{Prefix}FIRE|{(int)weapon}|{F(targetPos.x)}|{F(targetPos.y)}|{F(targetPos.z)}");
        }

        public static void BroadcastShotConfirmed(ulong gunnerSteamId, Ac130Weapon weapon, Vector3 muzzlePos, Vector3 targetPos)
        {
            if (!NetworkServer.active) return;
            SendRaw($"{Prefix}SHOT|{gunnerSteamId}|{(int)weapon}|{F(muzzlePos.x)}|{F(muzzlePos.y)}|{F(muzzlePos.z)}|{F(targetPos.x)}|{F(targetPos.y)}|{F(targetPos.z)}");
        }

        /// <summary>
        /// A local gunner, on either host or client, gets the confirmation directly. Otherwise only
        /// the host sends HIT, and every client checks the gunner id on receipt.
        /// </summary>
        public static void SendHitConfirm(ulong gunnerSteamId, int hits, int kills, Ac130Weapon weapon)
        {
            if (gunnerSteamId == GetOwnSteamId()) { Ac130SortieController.Instance?.OnLocalGunnerHitConfirm(hits, kills, weapon); return; }
            if (NetworkServer.active) SendRaw($"{Prefix}HIT|{gunnerSteamId}|{hits}|{kills}|{(int)weapon}");
        }

        /// <summary>
        /// The host parser looks only at the EXIT kind, so the trailing field is ignored.
        /// </summary>
        public static void RequestEarlyExit()
        {
            ulong me = GetOwnSteamId();
            if (NetworkServer.active) { Ac130SortieController.Instance?.ServerEndSortie(me, false); return; }
            SendRaw($"{Prefix}EXIT|1");
        }

        /// <summary>
        /// END|2 asks clients for immediate cleanup, and END|1 asks for the normal end.
        /// </summary>
        public static void BroadcastSortieEnd(bool immediate = false)
        {
            if (!NetworkServer.active) return;
            SendRaw($"{Prefix}END|{(immediate ? 2 : 1)}");
        }

        public static void BroadcastKingSpeech(string text)
        {
            if (!NetworkServer.active) return;
            // Pipes are replaced so the whole text stays in p[2]. Otherwise the speech would be
            // cut at its first '|'.
            SendRaw($"{Prefix}SPEECH|{text.Replace('|', ' ')}");
        }

        private static void OnLobbyChat(LobbyChatMsg_t cb)
        {
            try
            {
                ulong lobby = LobbyService.Instance != null ? LobbyService.Instance.CurrentLobbyId : 0UL;
                // Drops messages from other lobbies and everything received while not in a lobby.
                if (lobby == 0 || cb.m_ulSteamIDLobby != lobby) return;

                // Non-chat entry types and empty reads are ignored.
                int read = SteamMatchmaking.GetLobbyChatEntry(new CSteamID(lobby), (int)cb.m_iChatID, out CSteamID userId, _buf, _buf.Length, out EChatEntryType entryType);
                if (read <= 0 || entryType != EChatEntryType.k_EChatEntryTypeChatMsg) return;

                string text = Encoding.UTF8.GetString(_buf, 0, read);
                if (!text.StartsWith(Prefix, StringComparison.Ordinal)) return;

                ulong sender = userId.m_SteamID;
                // Skips this peer's own messages, since Request and Broadcast methods already
                // acted locally.
                if (sender == GetOwnSteamId()) return;

                string[] p = text.Split('|');
                if (p.Length < 2) return;
                string kind = p[1];

                // On the host, messages are treated as requests from the sender. Unknown kinds
                // fall through, and the return means the host never applies client-bound kinds.
                if (NetworkServer.active)
                {
                    // CLAIM is accepted as an alias for ACTIVATE.
                    if (kind == "PICKUP" && p.Length >= 3 && int.TryParse(p[2], out int pickupId))
                        Ac130BriefcaseSpawner.Instance?.ServerTryPickupCase(pickupId, sender);
                    else if (kind == "DROP" && p.Length >= 7 && int.TryParse(p[2], out int dropId))
                    {
                        Vector3 dp = new Vector3(P(p[3]), P(p[4]), P(p[5]));
                        float yaw = P(p[6]);
                        Ac130BriefcaseSpawner.Instance?.ServerTryDropCarriedCase(dropId, sender, dp, yaw);
                    }
                    else if ((kind == "ACTIVATE" || kind == "CLAIM") && p.Length >= 3 && int.TryParse(p[2], out int actId))
                        Ac130BriefcaseSpawner.Instance?.ServerTryActivateCase(actId, sender);
                    else if (kind == "FIRE" && p.Length >= 6 && int.TryParse(p[2], out int w))
                    {
                        Vector3 target = new Vector3(P(p[3]), P(p[4]), P(p[5]));
                        Ac130SortieController.Instance?.ServerFireWeapon(sender, (Ac130Weapon)w, target);
                    }
                    else if (kind == "EXIT")
                        Ac130SortieController.Instance?.ServerEndSortie(sender, false);
                    return;
                }

                // A peer that is neither server nor Mirror client applies nothing.
                if (!NetworkClient.active) return;

                string hostAddress = SteamMatchmaking.GetLobbyData(new CSteamID(lobby), "HostAdress");
                CSteamID owner = SteamMatchmaking.GetLobbyOwner(new CSteamID(lobby));
                // A message passes when the HostAdress lobby data is empty, when it matches the
                // sender, or when the sender is the lobby owner. Anything else is dropped.
                if (!string.IsNullOrEmpty(hostAddress) && sender.ToString() != hostAddress && sender != owner.m_SteamID) return;

                if (kind == "CASES" && p.Length >= 3)
                {
                    var list = new List<Ac130BriefcaseSpawner.CaseRecord>();
                    // Parsing starts at index 3 to skip prefix, kind and count. Entries with fewer
                    // than seven fields, or a bad id or state, are skipped rather than aborting
                    // the list.
                    for (int i = 3; i < p.Length; i++)
                    {
                        string[] f = p[i].Split(',');
                        if (f.Length < 7) continue;
                        if (!int.TryParse(f[0], out int id) || !int.TryParse(f[1], out int st)) continue;
                        // A failed parse leaves carrier at 0.
                        ulong.TryParse(f[6], out ulong carrier);
                        list.Add(new Ac130BriefcaseSpawner.CaseRecord
                        {
                            Id = id,
                            State = (BriefcaseState)st,
                            Position = new Vector3(P(f[2]), P(f[3]), P(f[4])),
                            Yaw = P(f[5]),
                            CarrierSteamId = carrier
                        });
                    }
                    Ac130BriefcaseSpawner.Instance?.ClientSyncCases(list);
                }
                else if (kind == "SPEECH" && p.Length >= 3)
                    Ac130BriefcaseSpawner.ShowLocalKingSpeech(p[2]);
                else if (kind == "START" && p.Length >= 11)
                {
                    // Failed parses leave the values at 0.
                    int.TryParse(p[2], out int caseId);
                    ulong.TryParse(p[3], out ulong gunner);
                    Vector3 c = new Vector3(P(p[4]), P(p[5]), P(p[6]));
                    float r = P(p[7]), alt = P(p[8]), dur = P(p[9]), ang = P(p[10]);
                    // The activated case is shown as consumed before the sortie visuals and seat
                    // start.
                    Ac130BriefcaseSpawner.Instance?.MarkCaseConsumedVisual(caseId);
                    Ac130SortieController.Instance?.StartSortieVisualAndSeat(gunner, c, r, alt, dur, ang);
                }
                else if (kind == "SHOT" && p.Length >= 10)
                {
                    ulong.TryParse(p[2], out ulong g);
                    int.TryParse(p[3], out int w);
                    Vector3 muzzle = new Vector3(P(p[4]), P(p[5]), P(p[6]));
                    Vector3 target = new Vector3(P(p[7]), P(p[8]), P(p[9]));
                    Ac130SortieController.Instance?.ClientReceiveShot(g, (Ac130Weapon)w, muzzle, target);
                }
                else if (kind == "HIT" && p.Length >= 6)
                {
                    ulong.TryParse(p[2], out ulong g);
                    // HIT messages meant for another gunner are ignored here.
                    if (g != GetOwnSteamId()) return;
                    int.TryParse(p[3], out int hits); int.TryParse(p[4], out int kills); int.TryParse(p[5], out int w);
                    Ac130SortieController.Instance?.OnLocalGunnerHitConfirm(hits, kills, (Ac130Weapon)w);
                }
                else if (kind == "END")
                {
                    // Only the exact value "2" triggers immediate cleanup. "1", any other value or
                    // a missing field runs the normal end for all.
                    if (p.Length >= 3 && p[2] == "2")
                        Ac130SortieController.Instance?.CleanupImmediateAndStopPlaneSounds();
                    else
                        Ac130SortieController.Instance?.EndSortieAll();
                }
            }
            catch (Exception ex)
            {
                // Any parse or handler exception is logged here rather than escaping the Steam
                // callback.
                Plugin.Log.LogWarning($"AC130 LobbyChat error: {ex.Message}");
            }
        }
    }
}
