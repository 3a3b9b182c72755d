/*
 * Holds one building's stock of each resource type together with per-type claims by villagers. A
 * claim reserves units so that Available, MakeClaim and UnclaimedResources count only what nobody
 * has reserved. ReleaseClaim gives back every unit one villager holds of a type. ProvideResource
 * takes one unit out of the stock and spawns its object.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Code
{
    public class ResourceAmountClaimable
    {
        public ResourceAmount Capacity;
        public ResourceAmount Amount;
        public ResourceAmount Claimed;

        /// <summary>
        /// One list of claimers per resource type, indexed by the type's integer value. A villager
        /// appears once for each unit it holds.
        /// </summary>
        List<List<Villager>> resourceClaims;

        public ResourceAmountClaimable(ResourceAmount Capacity)
        {
            this.Capacity = Capacity;

            Amount = new ResourceAmount();
            resourceClaims = new List<List<Villager>>(8);


            for (int i = 0; i < 8; i++)
            {
                resourceClaims.Add(new List<Villager>());
            }
        }

        public bool Available(FreeResourceType type)
        {
            return Amount.Get(type) > Claimed.Get(type);
        }

        public ResourceAmount UnclaimedResources()
        {
            return Amount - Claimed;
        }


        public int MakeClaim(FreeResourceType type, int count, Villager claimer)
        {
            List<Villager> claims = resourceClaims[(int)type];

            if (claims == null)
            {
                claims = new List<Villager>();
                resourceClaims[(int)type] = claims;
            }

            // Grants as many as are unclaimed, up to the request. For example, 5 held, 3 claimed
            // and 4 asked for grants 2, and the claimer is listed twice.
            int granted = Mathf.Min(Amount.Get(type) - Claimed.Get(type), count);

            for (int i = 0; i < granted; i++)
            {
                claims.Add(claimer);
            }

            Claimed.Add(type, granted);

            return granted;
        }

        public void ReleaseClaim(FreeResourceType type, Villager claimer)
        {
            List<Villager> claims = resourceClaims[(int)type];

            if (claims == null)
            {
                return;
            }

            // Removes every entry matching the claimer's guid and lowers Claimed once per entry.
            // The i-- re-checks the index that RemoveAt shifted into.
            for (int i = 0; i < claims.Count; i++)
            {
                if (claims[i].guid == claimer.guid)
                {
                    claims.RemoveAt(i);
                    Claimed.Add(type, -1);
                    i--;
                }
            }
        }

        public FreeResource ProvideResource(FreeResourceType type)
        {
            FreeResource ret = null;
            {
                // Takes one unit from Amount without touching Claimed. The object is created at
                // the origin, and ProducerBasePlural moves it to the pickup point.
                Amount.Add(type, -1);

                ret = FreeResourceManager.inst.GetPrefabFor(type).Create(Vector3.zero);
            }

            return ret;
        }
    }
}
