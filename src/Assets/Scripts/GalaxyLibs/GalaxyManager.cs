/*
 * Wraps the Galaxy SDK for the game. OnEnable initializes it with the client credentials, creates
 * the callback listeners, signs in and starts two coroutines that keep requesting stats,
 * achievements and leaderboards until the matching listener reports success. FixedUpdate pumps the
 * SDK, and OnDestroy disposes the listeners before shutting the SDK down. The public stat,
 * achievement and leaderboard-entry methods check the listeners' retrieved flags first; while data
 * is missing they restart the polling coroutine and return without acting, except SetAchievement,
 * which also queues the key so the coroutine sets it once stats arrive. Leaderboard results and
 * counts go into static dictionaries shared by all instances.
 */
using System.Collections;
using System.Collections.Generic;
using Galaxy.Api;
using UnityEngine;

namespace Assets {
    public class GalaxyManager : MonoBehaviour {

        /// <summary>
        /// Both credentials are read only in OnEnable, so they must be assigned before the
        /// component is first enabled.
        /// </summary>
        [HideInInspector]
        public string clientID   = string.Empty;
        [HideInInspector]
        public string clientSecret = string.Empty;

        /// <summary>
        /// Filled by GetAchievement, which overwrites the entry for a key on every call; emptied by
        /// ResetAchievements.
        /// </summary>
        public Dictionary<string, bool>  achList        = new Dictionary<string, bool>();
        /// <summary>
        /// Unlike achList, both stat caches keep only the first value read for each key; later
        /// reads are logged but not stored. Both are emptied by ResetAchievements.
        /// </summary>
        private Dictionary<string, float> statFloatList = new Dictionary<string, float>();
        private Dictionary<string, int>   statIntList   = new Dictionary<string, int>();
        /// <summary>
        /// The queue can hold the same key more than once if SetAchievement is called repeatedly
        /// before retrieval.
        /// </summary>
        private List<string>              pendingAchievements = new List<string>(); // set before the stats came: set once they do

        /// <summary>
        /// Keyed by leaderboard name; the first count stored for a name is kept.
        /// </summary>
        private static Dictionary<string, uint>           leaderboardsEntriesCounts = new Dictionary<string, uint>();
        /// <summary>
        /// Each entry is an object array of rank (uint), score (int) and GalaxyID, in that order.
        /// Only the first list received for a leaderboard name is stored.
        /// </summary>
        private static Dictionary<string, List<object[]>> leaderboardsEntries = new Dictionary<string, List<object[]>>();

        /// <summary>
        /// Its auth_result is polled by both coroutines before they send any request.
        /// </summary>
        private AuthenticationListener authListener;

        /// <summary>
        /// Its retrieved flag gates every stat and achievement method in this class.
        /// </summary>
        private UserStatsAndAchievementsRetrieveListener achRetrieveListener;
        private AchievementChangeListener        achChangeListener;
        private StatsAndAchievementsStoreListener achStoreListener;

        /// <summary>
        /// Its retrieved flag gates the two leaderboard entry request methods.
        /// </summary>
        private LeaderboardsRetrieveListener         leadRetrieveListener;
        private LeaderboardEntriesRetrieveListener   leadEntriesRetrieveListener;
        private LeaderboardScoreUpdateListener       leadScoreUpdateListener;

        /// <summary>
        /// Set only when GalaxyInstance.Init returns without throwing; the listeners exist only in
        /// that case, which is why DisposeListeners checks it.
        /// </summary>
        private bool initSuccess;
        public bool  InitSuccess {
            get { return initSuccess; }
        }

        private void Awake() {
            // Keeps this object across scene loads, so a scene change does not run OnDestroy and
            // shut the SDK down.
            DontDestroyOnLoad(gameObject);
        }

        private void OnEnable() {
            try {
                InitParams initParams = new InitParams(clientID, clientSecret);
                GalaxyInstance.Init(initParams);
                initSuccess = true;

                // Must run before SignIn and the coroutines: each coroutine's first pass reads
                // authListener and the retrieved flags, and the sign-in result is recorded by
                // authListener.
                ListenersInit();

                SignIn();
                // Started by name, so the strings must match the coroutine method names exactly.
                StartCoroutine("RequestUserStatsAndAchievements");
                StartCoroutine("RequestLeaderboards");
            } catch (GalaxyInstance.Error e) {
                // On failure only a warning is logged; initSuccess stays false and no listeners,
                // sign-in or coroutines are started.
                Debug.LogWarning(e);
            }
        }

        private void FixedUpdate() {
            // Pumps the SDK every physics step; the listener flags polled by the coroutines are
            // set from its callbacks.
            GalaxyInstance.ProcessData();
        }

        private void OnDestroy() {
            Debug.Log("Disposing listeners");
            // Listeners are disposed before GalaxyInstance.Shutdown runs in Dispose.
            DisposeListeners();

            Debug.Log("Shutting down GalaxyPeer");
            Dispose();
        }

        /***** Callbacks *****/

        public class AuthenticationListener : GlobalAuthListener {
            /// <summary>
            /// Polled by both request coroutines; a failure or a lost session sets it back to
            /// false, so those coroutines stop sending requests.
            /// </summary>
            public bool auth_result = false;

            public override void OnAuthSuccess() {
                auth_result = true;
                Debug.Log("Successfully signed in");
            }

            public override void OnAuthFailure(IAuthListener.FailureReason failureReason) {
                auth_result = false;
                Debug.LogWarning("Failed to sign in for reason " + failureReason);
            }

            public override void OnAuthLost() {
                auth_result = false;
                Debug.LogWarning("OnAuthLost");
            }
        }

        public class UserStatsAndAchievementsRetrieveListener : GlobalUserStatsAndAchievementsRetrieveListener {
            /// <summary>
            /// A failure callback resets the flag, so the methods that check it fall back to
            /// restarting the request coroutine.
            /// </summary>
            public bool retrieved = false;

            public override void OnUserStatsAndAchievementsRetrieveSuccess(GalaxyID userID) {
                retrieved = true;
                Debug.Log("OnUserStatsAndAchievementsRetrieveSuccess UserID: " + userID);
            }

            public override void OnUserStatsAndAchievementsRetrieveFailure(GalaxyID userID, IUserStatsAndAchievementsRetrieveListener.FailureReason failureReason) {
                retrieved = false;
                Debug.LogWarning("OnUserStatsAndAchievementsRetrieveFailure: " + failureReason);
            }
        }

        public class StatsAndAchievementsStoreListener : GlobalStatsAndAchievementsStoreListener {
            public override void OnUserStatsAndAchievementsStoreFailure(IStatsAndAchievementsStoreListener.FailureReason failureReason) {
                Debug.LogWarning("OnUserStatsAndAchievementsStoreFailure: " + failureReason);
            }

            public override void OnUserStatsAndAchievementsStoreSuccess() {
                Debug.Log("OnUserStatsAndAchievementsStoreSuccess");
            }
        }

        public class AchievementChangeListener : GlobalAchievementChangeListener {
            public override void OnAchievementUnlocked(string name) {
                Debug.Log("OnAchievementUnlocked: " + name);
            }
        }

        public class LeaderboardsRetrieveListener : GlobalLeaderboardsRetrieveListener {
            public bool retrieved = false;

            public override void OnLeaderboardsRetrieveSuccess() {
                retrieved = true;
                Debug.Log("OnLeaderboardsRetrieveSuccess");
            }

            public override void OnLeaderboardsRetrieveFailure(ILeaderboardsRetrieveListener.FailureReason failureReason) {
                retrieved = false;
                Debug.LogWarning("OnLeaderboardsRetrieveFailure: " + failureReason);
            }
        }

        public class LeaderboardEntriesRetrieveListener : GlobalLeaderboardEntriesRetrieveListener {
            public override void OnLeaderboardEntriesRetrieveSuccess(string leaderboardName, uint entryCount) {
                Debug.Log("OnLeaderboardEntriesRetrieveSuccess leaderboardID: " + leaderboardName);
                Debug.Log("Entry count: " + entryCount);
                // Collects the entries of the result that has just arrived, from index 0 up to
                // entryCount - 1.
                List<object[]> entries = new List<object[]>();

                for (uint i = 0; i < entryCount; i++) {
                    GalaxyID userID = new GalaxyID();
                    uint rank = 0;
                    int score = 0;

                    // rank, score and userID are output parameters filled for index i of the
                    // result that has just arrived.
                    GalaxyInstance.Stats().GetRequestedLeaderboardEntry(i, ref rank, ref score, ref userID);

                    object[] entry = new object[] { rank, score, userID };

                    entries.Add(entry);

                    Debug.Log("rank: " + entry[0] + " score: " + entry[1] + " userID: " + entry[2]);
                }

                // If the name is already present, the new entries are logged but discarded, even
                // when they cover a different range, such as another page or a request around
                // another user.
                if (!leaderboardsEntries.ContainsKey(leaderboardName)) {
                    leaderboardsEntries.Add(leaderboardName, entries);
                }
            }

            public override void OnLeaderboardEntriesRetrieveFailure(string leaderboardName, ILeaderboardEntriesRetrieveListener.FailureReason failureReason) {
                Debug.LogWarning("OnLeaderboardEntriesRetrieveFailure: " + failureReason);
            }
        }

        public class LeaderboardScoreUpdateListener : GlobalLeaderboardScoreUpdateListener {
            public override void OnLeaderboardScoreUpdateSuccess(string leaderboardName, int score, uint oldRank, uint newRank) {
                Debug.Log("OnLeaderboardScoreUpdateSuccess leaderboard " + leaderboardName);
            }

            public override void OnLeaderboardScoreUpdateFailure(string name, int score, ILeaderboardScoreUpdateListener.FailureReason failureReason) {
                Debug.LogWarning("OnLeaderboardScoreUpdateFailure: " + failureReason);
            }
        }

        /***** Methods *****/

        private void ListenersInit() {
            Debug.Log("Init listeners");
            authListener = new AuthenticationListener();

            achRetrieveListener   = new UserStatsAndAchievementsRetrieveListener();
            achChangeListener     = new AchievementChangeListener();
            achStoreListener      = new StatsAndAchievementsStoreListener();

            leadRetrieveListener      = new LeaderboardsRetrieveListener();
            leadEntriesRetrieveListener = new LeaderboardEntriesRetrieveListener();
            leadScoreUpdateListener     = new LeaderboardScoreUpdateListener();
        }

        private void SignIn() {
            Debug.Log("Signing in");
            GalaxyInstance.User().SignIn();
        }

        /// <summary>
        /// Makes at most 10 passes, 2 seconds apart, so it gives up after about 20 seconds. Each
        /// pass first checks whether retrieval has succeeded; if so it flushes the queued
        /// achievements and stops. Otherwise it sends a new request only when signed in, so a pass
        /// before sign-in just waits.
        /// </summary>
        private IEnumerator RequestUserStatsAndAchievements() {
            const int retryCount = 10;
            for (int i = 0; i < retryCount; ++i) {
                if (achRetrieveListener.retrieved) {
                    // Because retrieved is already true here, SetAchievement takes its direct path
                    // and never adds to pendingAchievements while this loop is walking it.
                    foreach (string achKey in pendingAchievements) {
                        SetAchievement(achKey);
                    }
                    pendingAchievements.Clear();
                    break;
                }

                if (authListener.auth_result) {
                    Debug.Log("Requesting Stats and Achievements");
                    // Re-sent on every pass until the success callback sets retrieved, so several
                    // requests can be outstanding.
                    GalaxyInstance.Stats().RequestUserStatsAndAchievements();
                }

                yield return new WaitForSeconds(2);
            }
        }

        /// <summary>
        /// Same 10 passes at 2-second intervals as the stats coroutine, but with no queue to flush
        /// on success.
        /// </summary>
        private IEnumerator RequestLeaderboards() {
            const int retryCount = 10;
            for (int i = 0; i < retryCount; ++i) {
                if (leadRetrieveListener.retrieved) {
                    break;
                }

                if (authListener.auth_result) {
                    Debug.Log("Requesting Leaderboards");
                    GalaxyInstance.Stats().RequestLeaderboards();
                }

                yield return new WaitForSeconds(2);
            }
        }

        public bool SignedIn() {
            return GalaxyInstance.User().SignedIn();
        }

        public bool IsLoggedOn() {
            return GalaxyInstance.User().IsLoggedOn();
        }

        /// <summary>
        /// The result is only logged; callers get nothing back.
        /// </summary>
        public void IsDlcInstalled(ulong productID) {
            bool isDlcInstalled = GalaxyInstance.Apps().IsDlcInstalled(productID);
            Debug.Log("IsDLCInstalled:" + isDlcInstalled);
        }

        public string GetPersonaName() {
            return GalaxyInstance.Friends().GetPersonaName();
        }

        /***** Stats and Achievements *****/

        public void SetAchievement(string achKey) {
            // Each call before retrieval starts another coroutine, so several can run at once.
            // Whichever sees retrieved first flushes the whole queue, and the others then stop on
            // their next pass.
            if (!achRetrieveListener.retrieved) {
                pendingAchievements.Add(achKey);
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            GalaxyInstance.Stats().SetAchievement(achKey);
            // Every unlock is stored right away, one store call per achievement.
            GalaxyInstance.Stats().StoreStatsAndAchievements();
        }

        /// <summary>
        /// Returns nothing; the unlocked state ends up in achList under achKey.
        /// </summary>
        public void GetAchievement(string achKey) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            bool unlocked = false;
            uint unlockTime = 0;
            GalaxyInstance.Stats().GetAchievement(achKey, ref unlocked, ref unlockTime);

            string achDesc = GalaxyInstance.Stats().GetAchievementDescription(achKey);
            // Logs the achievement's description text, not its key.
            Debug.Log("Achievement with name '" + achDesc + "' unlocked state: " + unlocked);

            achList[achKey] = unlocked;
        }

        public void ClearAchievement(string achKey) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            GalaxyInstance.Stats().ClearAchievement(achKey);
            GalaxyInstance.Stats().StoreStatsAndAchievements();
        }

        public void ResetAchievements() {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            GalaxyInstance.Stats().ResetStatsAndAchievements();
            // The local caches are emptied too, so they do not report values from before the
            // reset.
            achList.Clear();
            statFloatList.Clear();
            statIntList.Clear();
        }

        public void GetStatFloat(string statKey) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }

            float statValue = GalaxyInstance.Stats().GetStatFloat(statKey);
            Debug.Log("Stat with key " + statKey + " has value " + statValue);
            // An existing entry is never updated, so a changed stat is logged with its new value
            // while the cache keeps the old one.
            if (statFloatList.ContainsKey(statKey) == false) {
                statFloatList.Add(statKey, statValue);
            }
        }

        public void GetStatInt(string statKey) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            int statValue = GalaxyInstance.Stats().GetStatInt(statKey);
            Debug.Log("Stat with key " + statKey + " has value " + statValue);
            if (statIntList.ContainsKey(statKey) == false) {
                statIntList.Add(statKey, statValue);
            }
        }

        public void SetStatFloat(string statKey, float statValue) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            try
            {
                // The value is stored immediately after it is set; an SDK error from either call
                // is logged rather than propagated.
                GalaxyInstance.Stats().SetStatFloat(statKey, statValue);
                GalaxyInstance.Stats().StoreStatsAndAchievements();
                Debug.Log("Stat " + statKey + " set to " + statValue);
            }
            catch (GalaxyInstance.Error e)
            {
                Debug.LogWarning(e);
            }
        }

        public void SetStatInt(string statKey, int statValue) {
            if (!achRetrieveListener.retrieved) {
                StartCoroutine(RequestUserStatsAndAchievements());
                return;
            }
            try
            {
                GalaxyInstance.Stats().SetStatInt(statKey, statValue);
                GalaxyInstance.Stats().StoreStatsAndAchievements();
                Debug.Log("Stat " + statKey + " set to " + statValue);
            }
            catch (GalaxyInstance.Error e)
            {
                Debug.LogWarning(e);
            }
        }

        /***** Leaderboards *****/

        public void RequestLeaderboardEntriesGlobal(string leaderboardName, uint rangeStart, uint rangeEnd) {
            // Before leaderboards are retrieved, this only restarts that coroutine and the request
            // is dropped, so the caller must ask again later. Results arrive through
            // LeaderboardEntriesRetrieveListener into leaderboardsEntries.
            if (!leadRetrieveListener.retrieved) {
                StartCoroutine(RequestLeaderboards());
                return;
            }
            GalaxyInstance.Stats().RequestLeaderboardEntriesGlobal(leaderboardName, rangeStart, rangeEnd);
        }

        public void RequestLeaderboardEntriesAroundUser(string leaderboardName, uint countBefore, uint countAfter, GalaxyID userID) {
            if (!leadRetrieveListener.retrieved) {
                StartCoroutine(RequestLeaderboards());
                return;
            }

            GalaxyInstance.Stats().RequestLeaderboardEntriesAroundUser(leaderboardName, countBefore, countAfter, userID);
        }

        /// <summary>
        /// Unlike the entry requests, this does not check the leaderboards flag; an SDK error is
        /// caught and logged instead.
        /// </summary>
        public void GetLeaderboardEntryCount(string leaderboardName) {
            try {
                uint entryCount = GalaxyInstance.Stats().GetLeaderboardEntryCount(leaderboardName);
                Debug.Log("Entry count for leaderboard " + leaderboardName + ": " + entryCount);
                if (leaderboardsEntriesCounts.ContainsKey(leaderboardName) == false) {
                    leaderboardsEntriesCounts.Add(leaderboardName, entryCount);
                }
            }
            catch (GalaxyInstance.Error e)
            {
                Debug.LogWarning(e);
            }
        }

        public void SetLeaderboardScore(string leaderboardName, int score, bool forceUpdate = false) {
            try {
                // Also skips the retrieved check. forceUpdate is passed through unchanged, and the
                // result is reported to LeaderboardScoreUpdateListener.
                GalaxyInstance.Stats().SetLeaderboardScore(leaderboardName, score, forceUpdate);
            }
            catch (GalaxyInstance.Error e)
            {
                Debug.LogWarning(e);
            }
        }

        /***** GalaxyListeners *****/

        private void Dispose() {
            GalaxyInstance.Shutdown();
        }

        private void DisposeListeners() {
            // The listeners are created only after a successful Init, so this guard skips disposal
            // when Init threw.
            if (initSuccess) {
                authListener.Dispose();

                achRetrieveListener.Dispose();
                achChangeListener.Dispose();
                achStoreListener.Dispose();

                leadRetrieveListener.Dispose();
                leadEntriesRetrieveListener.Dispose();
                leadScoreUpdateListener.Dispose();
            }
        }
    }
}
