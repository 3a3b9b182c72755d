/*
 * Listens for season changes and, when summer comes, may spawn one DragonController, keeping each
 * live one in currentDragons. Each frame it destroys those that report IsCompleted, so this path
 * never starts a visit while one is still under way. Other code asks it for the closest living
 * dragon, and the camera tracks the first one.
 */
using UnityEngine;
using System.Collections.Generic;

namespace Assets.Code {
    // Decides when dragons visit (at the new year), creates them and clears them away once their visit is over.
    public class DragonSpawn : MonoBehaviour, ICamTrackable {
        public static DragonSpawn inst;

        public DragonController dragonPrefab;
        public int firstVisitYear = 10;
        public int firstAttackYear = 20;
        public float visitChance = 0.3f;

        internal List<DragonController> currentDragons = new List<DragonController>();

        /// <summary>
        /// With no dragon about, the camera falls back to the keep.
        /// </summary>
        Vector3 ICamTrackable.GetDesiredTrackingPos() {
            return currentDragons.Count > 0 ? currentDragons[0].transform.position : Player.inst.keep.transform.position;
        }

        void Awake() {
            inst = this;
        }

        void Start() {
            Weather.inst.OnSeasonChange += OnSeasonChange;
        }

        void OnSeasonChange(object sender, Weather.SeasonChangeArgs args) {
            // No visit happens while any dragon remains, on Peaceful difficulty, or during the
            // safe-year bonus.
            if (args.season != Weather.Season.Summer || currentDragons.Count > 0 || Player.inst.difficulty == Player.Difficulty.Peaceful || StreamerUI.inst.activeBonus == TwitchBonuses.SafeYear) {
                return;
            }
            if (StreamerUI.inst.activeBonus == TwitchBonuses.Dragon) {
                // The dragon bonus forces a burning visit regardless of year or chance. Otherwise,
                // from year 10 on by default, each summer has a 0.3 chance of a visit. Before year
                // 20 that visit is a fly-over; after it, Random.Range(1, 3) picks style 1 or 2,
                // because its integer top bound is exclusive.
                DragonVisit(1);
            } else if (args.year >= firstVisitYear && Random.value < visitChance) {
                // the first visits only fly over as a warning; later ones burn, some with a big dragon
                DragonVisit(args.year < firstAttackYear ? 0 : Random.Range(1, 3));
            }
        }

        // style 0: a harmless fly-over, 1: a dragon burns two buildings, 2: a big dragon burns four, three cells at a time
        public void DragonVisit(int style) {
            bool big = style == 2;
            DragonController dragon = Instantiate(dragonPrefab);
            dragon.dragonType = big ? DragonController.DragonType.BigDragon : DragonController.DragonType.Dragon;
            // style * 2 gives 0, 2 or 4 for the three styles.
            dragon.Init(style * 2, big ? 40f : 20f, 120f, big ? DragonController.BurnType.LeftCenterRight : DragonController.BurnType.SingleTarget, 6f, 9f, big ? 2f : 1f);
            currentDragons.Add(dragon);
        }

        void Update() {
            // Walks backwards so RemoveAt does not skip the next dragon.
            for (int i = currentDragons.Count - 1; i >= 0; i--) {
                if (currentDragons[i].IsCompleted()) {
                    Destroy(currentDragons[i].gameObject);
                    currentDragons.RemoveAt(i);
                }
            }
        }

        public DragonController ClosestDragon(Vector3 pos) {
            DragonController closest = null;
            float closestDist = float.MaxValue;
            for (int i = 0; i < currentDragons.Count; i++) {
                float dist = (currentDragons[i].transform.position - pos).sqrMagnitude;
                // Dead dragons are skipped, and null comes back when none is alive. Squared
                // distances are enough for comparing.
                if (currentDragons[i].GetState() != DragonController.DragonState.Dead && dist < closestDist) {
                    closestDist = dist;
                    closest = currentDragons[i];
                }
            }
            return closest;
        }

        /// <summary>
        /// Destroys every dragon whatever its state and empties the list.
        /// </summary>
        public void Reset() {
            for (int i = 0; i < currentDragons.Count; i++) {
                Destroy(currentDragons[i].gameObject);
            }
            currentDragons.Clear();
        }
    }
}
