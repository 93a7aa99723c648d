// Stand-in for Steamworks.NET (Steamworks): Steam is not running on this host. Calls answer as the client does when
// absent: no DLC installed, overlay disabled, no achievements, no auth tickets, and no callbacks are ever dispatched.
using System;

namespace Steamworks
{
    public struct AppId_t : IEquatable<AppId_t>
    {
        public uint m_AppId;
        public AppId_t(uint value) { m_AppId = value; }
        public bool Equals(AppId_t other) => m_AppId == other.m_AppId;
        public override bool Equals(object obj) => obj is AppId_t o && Equals(o);
        public override int GetHashCode() => m_AppId.GetHashCode();
        public override string ToString() => m_AppId.ToString();
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => !(a == b);
        public bool Equals(HAuthTicket other) => this == other;
        public override bool Equals(object obj) => obj is HAuthTicket o && this == o;
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
    }

    public struct SteamNetworkingIdentity { }

    public enum EOverlayToStoreFlag { k_EOverlayToStoreFlag_None = 0, k_EOverlayToStoreFlag_AddToCart = 1, k_EOverlayToStoreFlag_AddToCartAndShow = 2 }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    /// <summary>A callback registration; with no Steam client nothing is ever dispatched to it.</summary>
    public sealed class Callback<T> : IDisposable
    {
        public delegate void DispatchDelegate(T param);
        DispatchDelegate _func;

        Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Dispose() => _func = null;
    }

    /// <summary>
    /// Every Steam call in this stub returns false, an invalid ticket or nothing. Steamworks.NET
    /// instead throws InvalidOperationException when these are called before SteamAPI is
    /// initialized.
    /// </summary>
    public static class SteamApps
    {
        public static bool BIsDlcInstalled(AppId_t appID) => false;
    }

    public static class SteamUtils
    {
        public static bool IsOverlayEnabled() => false;
    }

    public static class SteamFriends
    {
        public static void ActivateGameOverlayToStore(AppId_t nAppID, EOverlayToStoreFlag eFlag) { }
    }

    public static class SteamUserStats
    {
        public static bool GetAchievement(string pchName, out bool pbAchieved)
        {
            pbAchieved = false;
            return false;
        }

        public static bool SetAchievement(string pchName) => false;
    }

    public static class SteamUser
    {
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity) => HAuthTicket.Invalid;

        public static HAuthTicket GetAuthSessionTicket(byte[] pTicket, int cbMaxTicket, out uint pcbTicket, ref SteamNetworkingIdentity pSteamNetworkingIdentity)
        {
            pcbTicket = 0;
            return HAuthTicket.Invalid;
        }

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }
}
