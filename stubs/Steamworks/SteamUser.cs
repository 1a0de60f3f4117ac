// Stand-in for Steam: the local user's id and the web-API tickets that prove it to the game's server.
using System.Text;

namespace Steamworks
{
    public struct CSteamID
    {
        public ulong m_SteamID;

        public CSteamID(ulong id) { m_SteamID = id; }
    }

    public struct HAuthTicket
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;

        public HAuthTicket(uint value) { m_HAuthTicket = value; }

        public static bool operator ==(HAuthTicket x, HAuthTicket y) => x.m_HAuthTicket == y.m_HAuthTicket;
        public static bool operator !=(HAuthTicket x, HAuthTicket y) => !(x == y);
        public override bool Equals(object other) => other is HAuthTicket t && t == this;
        public override int GetHashCode() => (int)m_HAuthTicket;
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    /// <summary>
    /// Raised by Steam when a player answers a purchase in its overlay. The stand-in has no
    /// overlay and no wallet, so it raises none and no purchase is ever authorized.
    /// </summary>
    public struct MicroTxnAuthorizationResponse_t
    {
        public uint m_unAppID;
        public ulong m_ulOrderID;
        public byte m_bAuthorized;
    }

    public static class SteamUser
    {
        private static uint _lastTicket;

        public static CSteamID GetSteamID() => new CSteamID(SteamAPI.Running ? SteamAPI.SteamId : 0);

        /// <summary>
        /// The ticket comes back through GetTicketForWebApiResponse_t at the next RunCallbacks.
        /// Its bytes are the UTF-8 text "steamid:identity:persona", which the server stand-in
        /// reads in place of Steam's signed blob.
        /// </summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity)
        {
            if (!SteamAPI.Running) return HAuthTicket.Invalid;
            var ticket = new HAuthTicket(++_lastTicket);
            byte[] bytes = Encoding.UTF8.GetBytes(SteamAPI.SteamId + ":" + pchIdentity + ":" + SteamAPI.PersonaName);
            SteamAPI.Post(new GetTicketForWebApiResponse_t
            {
                m_hAuthTicket = ticket, m_eResult = EResult.k_EResultOK, m_rgubTicket = bytes, m_cubTicket = bytes.Length,
            });
            return ticket;
        }

        /// <summary>A ticket's answer is matched to the live ticket by the game, so nothing is kept to cancel.</summary>
        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }
}
