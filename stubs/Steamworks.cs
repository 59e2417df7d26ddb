// Stand-in for Steamworks: this user, persona names and lobbies kept in memory. A chat message is
// stored under its sender and delivered at once to every registered LobbyChatMsg_t callback.
// SteamStandIn is the host's side (not a Steamworks API): it sets who this user is, opens lobbies
// and posts chat as another lobby member.
using System;
using System.Collections.Generic;
using System.Text;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public override string ToString() => m_SteamID.ToString();
    }

    public enum EChatEntryType { k_EChatEntryTypeInvalid = 0, k_EChatEntryTypeChatMsg = 1 }

    public struct LobbyChatMsg_t
    {
        public ulong m_ulSteamIDLobby;
        public ulong m_ulSteamIDUser;
        public byte m_eChatEntryType;
        public uint m_iChatID;
    }

    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        internal static readonly List<Callback<T>> registered = [];
        private readonly DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func)
        {
            var cb = new Callback<T>(func);
            registered.Add(cb);
            return cb;
        }

        public void Dispose() => registered.Remove(this);

        internal static void Dispatch(T param)
        {
            foreach (var cb in registered.ToArray()) cb._func(param);
        }
    }

    public static class SteamStandIn
    {
        public sealed class Lobby
        {
            public ulong Owner;
            public readonly Dictionary<string, string> Data = [];
            public readonly List<(ulong Sender, byte[] Body)> Chat = [];
        }

        public static ulong OwnId { get; set; }
        public static readonly Dictionary<ulong, string> PersonaNames = [];
        public static readonly Dictionary<ulong, Lobby> Lobbies = [];

        public static Lobby CreateLobby(ulong lobbyId, ulong ownerId) => Lobbies[lobbyId] = new Lobby { Owner = ownerId };

        /// <summary>Posts a chat message as the given member and delivers it.</summary>
        public static void PostChat(ulong lobbyId, ulong senderId, string text) => Post(lobbyId, senderId, Encoding.UTF8.GetBytes(text));

        internal static bool Post(ulong lobbyId, ulong senderId, byte[] body)
        {
            if (!Lobbies.TryGetValue(lobbyId, out var lobby)) return false;
            lobby.Chat.Add((senderId, body));
            // Calls every registered LobbyChatMsg_t callback at once, inside PostChat or
            // SendLobbyChatMsg, before the send returns. In Steamworks the callback arrives later,
            // when SteamAPI.RunCallbacks runs.
            Callback<LobbyChatMsg_t>.Dispatch(new LobbyChatMsg_t
            {
                m_ulSteamIDLobby = lobbyId,
                m_ulSteamIDUser = senderId,
                m_eChatEntryType = (byte)EChatEntryType.k_EChatEntryTypeChatMsg,
                m_iChatID = (uint)(lobby.Chat.Count - 1)
            });
            return true;
        }
    }

    public static class SteamUser
    {
        public static CSteamID GetSteamID() => new(SteamStandIn.OwnId);
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID steamIDFriend) =>
            SteamStandIn.PersonaNames.TryGetValue(steamIDFriend.m_SteamID, out var name) ? name : "";
    }

    public static class SteamMatchmaking
    {
        public static bool SendLobbyChatMsg(CSteamID steamIDLobby, byte[] pvMsgBody, int cubMsgBody)
        {
            var body = new byte[cubMsgBody];
            Array.Copy(pvMsgBody, body, cubMsgBody);
            return SteamStandIn.Post(steamIDLobby.m_SteamID, SteamStandIn.OwnId, body);
        }

        public static int GetLobbyChatEntry(CSteamID steamIDLobby, int iChatID, out CSteamID steamIDUser, byte[] pvData, int cubData, out EChatEntryType peChatEntryType)
        {
            steamIDUser = default;
            peChatEntryType = EChatEntryType.k_EChatEntryTypeInvalid;
            if (!SteamStandIn.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) || iChatID < 0 || iChatID >= lobby.Chat.Count) return 0;
            var (sender, body) = lobby.Chat[iChatID];
            int n = Math.Min(cubData, body.Length);
            Array.Copy(body, pvData, n);
            steamIDUser = new CSteamID(sender);
            peChatEntryType = EChatEntryType.k_EChatEntryTypeChatMsg;
            return n;
        }

        public static string GetLobbyData(CSteamID steamIDLobby, string pchKey) =>
            SteamStandIn.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) && lobby.Data.TryGetValue(pchKey, out var v) ? v : "";

        public static CSteamID GetLobbyOwner(CSteamID steamIDLobby) =>
            new(SteamStandIn.Lobbies.TryGetValue(steamIDLobby.m_SteamID, out var lobby) ? lobby.Owner : 0UL);
    }
}
