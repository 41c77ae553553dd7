// Stand-in for the Steamworks.NET plug-in (Steamworks): not the Steam client or its API; no Steam client runs
// here, so the user is not logged in (SteamID 0), nothing is owned or installed, and every asynchronous call
// fails at once (its CallResult reports an I/O failure instead of waiting for a callback that never comes).
// A test's own call may sign a user in (Steamworks.StandIn.SteamClient.SignIn): the API then starts, and the
// achievements that the game sets are recorded.
using System;
using System.Collections.Generic;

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

    public struct CSteamID : IEquatable<CSteamID>
    {
        public static readonly CSteamID Nil = new CSteamID();
        public ulong m_SteamID;
        public CSteamID(ulong id) { m_SteamID = id; }
        public bool Equals(CSteamID other) => m_SteamID == other.m_SteamID;
        public override bool Equals(object obj) => obj is CSteamID o && Equals(o);
        public override int GetHashCode() => m_SteamID.GetHashCode();
        public override string ToString() => m_SteamID.ToString();
        public static bool operator ==(CSteamID a, CSteamID b) => a.m_SteamID == b.m_SteamID;
        public static bool operator !=(CSteamID a, CSteamID b) => a.m_SteamID != b.m_SteamID;
    }

    public struct SteamAPICall_t : IEquatable<SteamAPICall_t>
    {
        public static readonly SteamAPICall_t Invalid = new SteamAPICall_t(0);
        public ulong m_SteamAPICall;
        public SteamAPICall_t(ulong value) { m_SteamAPICall = value; }
        public bool Equals(SteamAPICall_t other) => m_SteamAPICall == other.m_SteamAPICall;
        public override bool Equals(object obj) => obj is SteamAPICall_t o && Equals(o);
        public override int GetHashCode() => m_SteamAPICall.GetHashCode();
    }

    public struct SteamLeaderboard_t { public ulong m_SteamLeaderboard; public SteamLeaderboard_t(ulong value) { m_SteamLeaderboard = value; } }
    public struct SteamLeaderboardEntries_t { public ulong m_SteamLeaderboardEntries; public SteamLeaderboardEntries_t(ulong value) { m_SteamLeaderboardEntries = value; } }

    public enum ELeaderboardDataRequest
    {
        k_ELeaderboardDataRequestGlobal = 0,
        k_ELeaderboardDataRequestGlobalAroundUser = 1,
        k_ELeaderboardDataRequestFriends = 2,
        k_ELeaderboardDataRequestUsers = 3,
    }

    public enum ELeaderboardUploadScoreMethod
    {
        k_ELeaderboardUploadScoreMethodNone = 0,
        k_ELeaderboardUploadScoreMethodKeepBest = 1,
        k_ELeaderboardUploadScoreMethodForceUpdate = 2,
    }

    public struct LeaderboardFindResult_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
    }

    public struct LeaderboardScoresDownloaded_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public SteamLeaderboardEntries_t m_hSteamLeaderboardEntries;
        public int m_cEntryCount;
    }

    public struct LeaderboardScoreUploaded_t
    {
        public SteamLeaderboard_t m_hSteamLeaderboard;
        public int m_nScore;
    }

    public struct LeaderboardEntry_t
    {
        public CSteamID m_steamIDUser;
        public int m_nGlobalRank;
        public int m_nScore;
    }

    /// <summary>Waits for the result of one asynchronous Steam call. With no client every call handle is
    /// invalid, so Set reports an I/O failure to the callback at once.</summary>
    public sealed class CallResult<T> : IDisposable where T : struct
    {
        public delegate void APIDispatchDelegate(T param, bool bIOFailure);

        private APIDispatchDelegate _func;
        private SteamAPICall_t _handle = SteamAPICall_t.Invalid;

        public CallResult(APIDispatchDelegate func = null) { _func = func; }

        public bool IsActive() => !_handle.Equals(SteamAPICall_t.Invalid);

        public void Set(SteamAPICall_t hAPICall, APIDispatchDelegate func = null)
        {
            if (func != null) _func = func;
            _handle = hAPICall;
            if (hAPICall.Equals(SteamAPICall_t.Invalid))
            {
                _handle = SteamAPICall_t.Invalid;
                _func?.Invoke(default, true);
            }
        }

        public void Cancel() { _handle = SteamAPICall_t.Invalid; }

        public void Dispose() { Cancel(); _func = null; }
    }

    public static class SteamUser
    {
        /// <summary>Not logged in: the nil id.</summary>
        public static CSteamID GetSteamID() => CSteamID.Nil;

        public static bool BLoggedOn() => StandIn.SteamClient.SignedIn;

        /// <summary>No client to issue a ticket: the invalid handle.</summary>
        public static HAuthTicket GetAuthTicketForWebApi(string pchIdentity) => HAuthTicket.Invalid;

        public static void CancelAuthTicket(HAuthTicket hAuthTicket) { }
    }

    public static class SteamFriends
    {
        public static string GetFriendPersonaName(CSteamID steamIDFriend) => string.Empty;

        public static string GetPersonaName() => string.Empty;
    }

    /// <summary>The Steam API's start: with no client running (no user signed in), Init fails.</summary>
    public static class SteamAPI
    {
        public static bool Init() => StandIn.SteamClient.SignedIn;
        public static void RunCallbacks() { }
        public static void Shutdown() { }
    }

    public struct HAuthTicket : IEquatable<HAuthTicket>
    {
        public static readonly HAuthTicket Invalid = new HAuthTicket(0);
        public uint m_HAuthTicket;
        public HAuthTicket(uint value) { m_HAuthTicket = value; }
        public bool Equals(HAuthTicket other) => m_HAuthTicket == other.m_HAuthTicket;
        public override bool Equals(object obj) => obj is HAuthTicket o && Equals(o);
        public override int GetHashCode() => m_HAuthTicket.GetHashCode();
        public static bool operator ==(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket == b.m_HAuthTicket;
        public static bool operator !=(HAuthTicket a, HAuthTicket b) => a.m_HAuthTicket != b.m_HAuthTicket;
    }

    public enum EResult
    {
        k_EResultNone = 0,
        k_EResultOK = 1,
        k_EResultFail = 2,
    }

    public struct GetTicketForWebApiResponse_t
    {
        public HAuthTicket m_hAuthTicket;
        public EResult m_eResult;
        public int m_cubTicket;
        public byte[] m_rgubTicket;
    }

    /// <summary>Listens for one kind of Steam callback. With no client no callback is ever posted, so the
    /// listener is only kept until disposed.</summary>
    public sealed class Callback<T> : IDisposable where T : struct
    {
        public delegate void DispatchDelegate(T param);

        private DispatchDelegate _func;

        private Callback(DispatchDelegate func) { _func = func; }

        public static Callback<T> Create(DispatchDelegate func) => new Callback<T>(func);

        public void Unregister() { _func = null; }

        public void Dispose() { Unregister(); }
    }

    public static class SteamApps
    {
        /// <summary>Not owned, not installed.</summary>
        public static bool BIsDlcInstalled(AppId_t appID) => false;
    }

    public static class SteamUtils
    {
        public static bool IsSteamRunningOnSteamDeck() => false;
    }

    public static class SteamUserStats
    {
        /// <summary>No client: nothing is set or stored. Signed in: the achievement is recorded.</summary>
        public static bool SetAchievement(string pchName)
        {
            if (!StandIn.SteamClient.SignedIn) return false;
            StandIn.SteamClient.Achievements.Add(pchName);
            return true;
        }

        public static bool StoreStats() => StandIn.SteamClient.SignedIn;

        public static SteamAPICall_t FindLeaderboard(string pchLeaderboardName) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t DownloadLeaderboardEntries(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardDataRequest eLeaderboardDataRequest, int nRangeStart, int nRangeEnd) => SteamAPICall_t.Invalid;

        public static SteamAPICall_t UploadLeaderboardScore(SteamLeaderboard_t hSteamLeaderboard, ELeaderboardUploadScoreMethod eLeaderboardUploadScoreMethod, int nScore, int[] pScoreDetails, int cScoreDetailsCount) => SteamAPICall_t.Invalid;

        public static bool GetDownloadedLeaderboardEntry(SteamLeaderboardEntries_t hSteamLeaderboardEntries, int index, out LeaderboardEntry_t pLeaderboardEntry, int[] pDetails, int cDetailsMax)
        {
            pLeaderboardEntry = default;
            return false;
        }
    }
}

namespace Steamworks.StandIn
{
    /// <summary>The Steam client: not running unless a test's own call signs a user in; the achievements set since.</summary>
    public static class SteamClient
    {
        public static bool SignedIn { get; private set; }
        public static readonly HashSet<string> Achievements = new HashSet<string>();

        public static void SignIn() => SignedIn = true;

        public static void SignOut()
        {
            SignedIn = false;
            Achievements.Clear();
        }
    }
}
