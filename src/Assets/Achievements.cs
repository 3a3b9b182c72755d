/*
 * Reports and clears platform achievements by fixed string IDs through whichever integration
 * IntegrationManager installed. Each public Achieve method forwards one ID to Try, which asks the
 * integration to set it only when UseAchievements is true. ClearAllAchievements resets the same
 * twelve IDs under that same check. Callers reach the component through the static inst.
 */
using UnityEngine;

namespace Assets
{
    class Achievements : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the most recently awakened Achievements component is the one callers
        /// reach.
        /// </summary>
        public static Achievements inst;

        private void Awake()
        {
            inst = this;
        }

        public void AchieveFirstHamlet()
        {
            Try("first_hamlet");
        }

        public void AchieveFirstVillage()
        {
            Try("first_village");
        }

        public void AchieveFirstTown()
        {
            Try("first_town");
        }

        public void AchieveFirstCity()
        {
            Try("first_city");
        }

        public void AchieveFirstHumbleKingdom()
        {
            Try("first_humblekingdom");
        }

        public void AchieveFirstThrivingKingdom()
        {
            Try("first_thrivingkingdom");
        }

        public void AchieveFirstDignifiedKingdom()
        {
            Try("first_dignifiedkingdom");
        }

        public void AchieveFirstMagnificentKingdom()
        {
            Try("first_magnificentkingdom");
        }

        public void AchieveFirstKingdomOfTheGods()
        {
            Try("first_kingdomofthegods");
        }

        public void AchieveTowerOfBabel()
        {
            Try("towerofbabel");
        }

        public void AchieveFirstDragonKill()
        {
            Try("first_dragonkill");
        }

        public void AchieveFirstOgreKill()
        {
            Try("first_ogrekill");
        }

        /// <summary>
        /// Every unlock goes through this check, so an integration that reports UseAchievements as
        /// false turns each Achieve call into a no-op.
        /// </summary>
        private void Try(string achievement)
        {
            if (IntegrationManager.inst.UseAchievements())
            {
                IntegrationManager.inst.SetAchievement(achievement);
            }
        }

        /// <summary>
        /// The IDs below must match the ones passed to Try above, or a matching unlock would
        /// survive the reset.
        /// </summary>
        public void ClearAllAchievements()
        {
            if (!IntegrationManager.inst.UseAchievements())
            {
                return;
            }
            IntegrationManager.inst.ClearAchievement("first_hamlet");
            IntegrationManager.inst.ClearAchievement("first_village");
            IntegrationManager.inst.ClearAchievement("first_town");
            IntegrationManager.inst.ClearAchievement("first_city");
            IntegrationManager.inst.ClearAchievement("first_humblekingdom");
            IntegrationManager.inst.ClearAchievement("first_thrivingkingdom");
            IntegrationManager.inst.ClearAchievement("first_dignifiedkingdom");
            IntegrationManager.inst.ClearAchievement("first_magnificentkingdom");
            IntegrationManager.inst.ClearAchievement("first_kingdomofthegods");
            IntegrationManager.inst.ClearAchievement("towerofbabel");
            IntegrationManager.inst.ClearAchievement("first_dragonkill");
            IntegrationManager.inst.ClearAchievement("first_ogrekill");
        }
    }
}
