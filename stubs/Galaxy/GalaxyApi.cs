// Stand-in for the GOG Galaxy SDK (Galaxy.Api): a local sign-in service. It signs in the local user, keeps stats and
// achievements for the run, has leaderboards without entries, and answers the registered listeners in ProcessData.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Galaxy.Api
{
    public class GalaxyID
    {
        readonly ulong id;
        public GalaxyID() { }
        public GalaxyID(ulong id) { this.id = id; }
        public override string ToString() { return id.ToString(); }
    }

    public class InitParams
    {
        public string clientID, clientSecret;
        public InitParams(string clientID, string clientSecret) { this.clientID = clientID; this.clientSecret = clientSecret; }
    }

    public interface IAuthListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnAuthSuccess();
        void OnAuthFailure(FailureReason failureReason);
        void OnAuthLost();
    }
    public interface IUserStatsAndAchievementsRetrieveListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
        void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, FailureReason failureReason);
    }
    public interface IStatsAndAchievementsStoreListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnUserStatsAndAchievementsStoreSuccess();
        void OnUserStatsAndAchievementsStoreFailure(FailureReason failureReason);
    }
    public interface IAchievementChangeListener
    {
        void OnAchievementUnlocked(string name);
    }
    public interface ILeaderboardsRetrieveListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnLeaderboardsRetrieveSuccess();
        void OnLeaderboardsRetrieveFailure(FailureReason failureReason);
    }
    public interface ILeaderboardEntriesRetrieveListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount);
        void OnLeaderboardEntriesRetrieveFailure(string name, FailureReason failureReason);
    }
    public interface ILeaderboardScoreUpdateListener
    {
        enum FailureReason { FAILURE_REASON_UNDEFINED }
        void OnLeaderboardScoreUpdateSuccess(string name, int score, uint oldRank, uint newRank);
        void OnLeaderboardScoreUpdateFailure(string name, int score, FailureReason failureReason);
    }

    // A global listener is registered while it lives, until Dispose.
    public abstract class GalaxyListener : IDisposable
    {
        protected GalaxyListener() { GalaxyInstance.listeners.Add(this); }
        public void Dispose() { GalaxyInstance.listeners.Remove(this); }
    }
    public abstract class GlobalAuthListener : GalaxyListener, IAuthListener
    {
        public abstract void OnAuthSuccess();
        public abstract void OnAuthFailure(IAuthListener.FailureReason failureReason);
        public abstract void OnAuthLost();
    }
    public abstract class GlobalUserStatsAndAchievementsRetrieveListener : GalaxyListener, IUserStatsAndAchievementsRetrieveListener
    {
        public abstract void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID);
        public abstract void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason);
    }
    public abstract class GlobalStatsAndAchievementsStoreListener : GalaxyListener, IStatsAndAchievementsStoreListener
    {
        public abstract void OnUserStatsAndAchievementsStoreSuccess();
        public abstract void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason);
    }
    public abstract class GlobalAchievementChangeListener : GalaxyListener, IAchievementChangeListener
    {
        public abstract void OnAchievementUnlocked(string name);
    }
    public abstract class GlobalLeaderboardsRetrieveListener : GalaxyListener, ILeaderboardsRetrieveListener
    {
        public abstract void OnLeaderboardsRetrieveSuccess();
        public abstract void OnLeaderboardsRetrieveFailure(ILeaderboardsRetrieveListener.FailureReason failureReason);
    }
    public abstract class GlobalLeaderboardEntriesRetrieveListener : GalaxyListener, ILeaderboardEntriesRetrieveListener
    {
        public abstract void OnLeaderboardEntriesRetrieveSuccess(string name, uint entryCount);
        public abstract void OnLeaderboardEntriesRetrieveFailure(string name, ILeaderboardEntriesRetrieveListener.FailureReason failureReason);
    }
    public abstract class GlobalLeaderboardScoreUpdateListener : GalaxyListener, ILeaderboardScoreUpdateListener
    {
        public abstract void OnLeaderboardScoreUpdateSuccess(string name, int score, uint oldRank, uint newRank);
        public abstract void OnLeaderboardScoreUpdateFailure(string name, int score, ILeaderboardScoreUpdateListener.FailureReason failureReason);
    }

    public static class GalaxyInstance
    {
        public class Error : Exception { public Error(string message) : base(message) { } }

        internal static readonly List<GalaxyListener> listeners = new List<GalaxyListener>();
        static readonly Queue<Action> pending = new Queue<Action>();
        static bool initialized;
        static readonly User user = new User();
        static readonly Stats stats = new Stats();
        static readonly Apps apps = new Apps();
        static readonly Friends friends = new Friends();

        // Answers reach the listeners of that kind in the next ProcessData, as the service's replies would.
        internal static void Notify<T>(Action<T> call) { pending.Enqueue(() => { foreach (T l in listeners.OfType<T>().ToList()) call(l); }); }

        /// <summary>
        /// The client ID and secret are ignored and nothing connects; the real SDK uses them to
        /// identify the game to the Galaxy service.
        /// </summary>
        public static void Init(InitParams initParams) { initialized = true; }
        public static void ProcessData() { while (pending.Count > 0) pending.Dequeue()(); }
        public static void Shutdown() { initialized = false; user.signedIn = false; pending.Clear(); }

        static T Get<T>(T api) { if (!initialized) throw new Error("Galaxy is not initialized"); return api; }
        public static User User() { return Get(user); }
        public static Stats Stats() { return Get(stats); }
        public static Apps Apps() { return Get(apps); }
        public static Friends Friends() { return Get(friends); }
    }

    public class User
    {
        internal bool signedIn;
        public void SignIn() { signedIn = true; GalaxyInstance.Notify<IAuthListener>(l => l.OnAuthSuccess()); }
        public bool SignedIn() { return signedIn; }
        public bool IsLoggedOn() { return signedIn; }
    }

    public class Friends
    {
        /// <summary>
        /// Gives the operating-system account name, not the user's Galaxy persona name.
        /// </summary>
        public string GetPersonaName() { return Environment.UserName; }
    }

    public class Apps
    {
        public bool IsDlcInstalled(ulong productID) { return false; } // this build ships no DLC
    }

    public class Stats
    {
        readonly Dictionary<string, uint> unlocked = new Dictionary<string, uint>(); // achievement -> unlock time (unix seconds)
        readonly HashSet<string> unlockedSinceStore = new HashSet<string>();
        readonly Dictionary<string, float> floats = new Dictionary<string, float>();
        readonly Dictionary<string, int> ints = new Dictionary<string, int>();

        /// <summary>
        /// Always reports success, for GalaxyID 1, and fetches nothing: stats and achievements
        /// exist only in this process, whereas the real call loads them from the service and can
        /// fail.
        /// </summary>
        public void RequestUserStatsAndAchievements() { GalaxyInstance.Notify<IUserStatsAndAchievementsRetrieveListener>(l => l.OnUserStatsAndAchievementsRetrieveSuccess(new GalaxyID(1))); }

        public void StoreStatsAndAchievements()
        {
            string[] newly = unlockedSinceStore.ToArray();
            unlockedSinceStore.Clear();
            // Always succeeds without saving anything, so every stat and achievement is lost when
            // the process ends; the real call stores them on the service.
            GalaxyInstance.Notify<IStatsAndAchievementsStoreListener>(l => l.OnUserStatsAndAchievementsStoreSuccess());
            foreach (string name in newly) GalaxyInstance.Notify<IAchievementChangeListener>(l => l.OnAchievementUnlocked(name));
        }

        public void SetAchievement(string name)
        {
            if (unlocked.ContainsKey(name)) return;
            unlocked[name] = (uint)DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            unlockedSinceStore.Add(name);
        }
        public void GetAchievement(string name, ref bool isUnlocked, ref uint unlockTime) { isUnlocked = unlocked.TryGetValue(name, out unlockTime); }
        public string GetAchievementDescription(string name) { return name; } // no descriptions are configured: the key stands for it
        public void ClearAchievement(string name) { unlocked.Remove(name); unlockedSinceStore.Remove(name); }
        public void ResetStatsAndAchievements() { unlocked.Clear(); unlockedSinceStore.Clear(); floats.Clear(); ints.Clear(); }

        public float GetStatFloat(string name) { float v; floats.TryGetValue(name, out v); return v; }
        public int GetStatInt(string name) { int v; ints.TryGetValue(name, out v); return v; }
        public void SetStatFloat(string name, float value) { floats[name] = value; }
        public void SetStatInt(string name, int value) { ints[name] = value; }

        // Leaderboards: the service holds no entries.
        public void RequestLeaderboards() { GalaxyInstance.Notify<ILeaderboardsRetrieveListener>(l => l.OnLeaderboardsRetrieveSuccess()); }
        public void RequestLeaderboardEntriesGlobal(string name, uint rangeStart, uint rangeEnd) { AnswerEntries(name); }
        public void RequestLeaderboardEntriesAroundUser(string name, uint countBefore, uint countAfter, GalaxyID userID) { AnswerEntries(name); }
        void AnswerEntries(string name) { GalaxyInstance.Notify<ILeaderboardEntriesRetrieveListener>(l => l.OnLeaderboardEntriesRetrieveSuccess(name, 0)); }
        /// <summary>
        /// Always 0, and GetRequestedLeaderboardEntry throws for every index, where the real SDK
        /// returns the entries of the last request.
        /// </summary>
        public uint GetLeaderboardEntryCount(string name) { return 0; }
        public void GetRequestedLeaderboardEntry(uint index, ref uint rank, ref int score, ref GalaxyID userID) { throw new GalaxyInstance.Error("No leaderboard entry " + index); }
        /// <summary>
        /// Reports success with old and new rank 0 whatever the score and forceUpdate, and keeps
        /// nothing.
        /// </summary>
        public void SetLeaderboardScore(string name, int score, bool forceUpdate) { GalaxyInstance.Notify<ILeaderboardScoreUpdateListener>(l => l.OnLeaderboardScoreUpdateSuccess(name, score, 0, 0)); }
    }
}
