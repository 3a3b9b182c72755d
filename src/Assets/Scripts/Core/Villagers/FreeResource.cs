/*
 * Defines a world resource item, such as a tree, stone or wheat pile, that villagers can claim,
 * carry on their shoulder and drop back on the ground. Each live instance sits in the static
 * freeResources list from Init until Shutdown. Setting Holder adds the item to FreeResourceManager
 * as a provider when it is set to null and removes it when it is set to a villager. The
 * IResourceProvider methods let the manager match the item by type and let one villager claim it
 * at a time.
 */
using Assets.Code;
using Assets.Code.Interface;
using DG.Tweening;
using System;
using UnityEngine;

namespace Assets
{
    public class FreeResource : PooledObject, IResourceProvider
    {
        /// <summary>
        /// Vertical size of the mesh bounds, measured in Create. Villager.PickupResource sums these
        /// values to stack carried items.
        /// </summary>
        public float boundsHeight;

        public Material material;
        public Assets.Code.ResourceAmount initAmount;
        public FreeResourceType type;

        internal Assets.Code.ResourceAmount currAmount;

        /// <summary>
        /// Registry of all live instances, filled by Init and emptied by Shutdown.
        /// </summary>
        public static ArrayExt<FreeResource> freeResources = new ArrayExt<FreeResource>(500);

        [Serializable]
        public class FreeResourceSaveData : SaveClass<FreeResource, FreeResourceSaveData>
        {
            public FreeResourceSaveData()
            {
            }

            public SerializableVector3 position;
            public SerializableQuaternion rotation;
            public FreeResourceType type;

            /// <summary>
            /// Stores only the transform and the type; amounts, claim and holder are not saved.
            /// </summary>
            public override FreeResourceSaveData Pack(FreeResource f)
            {
                this.position = f.transform.position;
                this.rotation = f.transform.rotation;
                this.type = f.type;
                return this;
            }

            public override FreeResource Unpack(FreeResource f)
            {
                f.transform.position = this.position;
                f.transform.rotation = this.rotation;
                return f;
            }
        }

        private Villager holder;
        public Villager Holder
        {
            get
            {
                return holder;
            }
            // The registeredAsProvider flag makes each add or remove happen once per state change.
            // Setting null twice in a row adds the provider only once.
            set
            {
                if (value == null)
                {
                    if (!registeredAsProvider)
                    {
                        FreeResourceManager.inst.AddResourceProvider(this);
                    }
                    registeredAsProvider = true;
                }
                else
                {
                    if (registeredAsProvider)
                    {
                        FreeResourceManager.inst.RemoveResourceProvider(this);
                    }
                    registeredAsProvider = false;
                }
                holder = value;
            }
        }
        private bool registeredAsProvider;

        private Villager claim;
        private bool HasClaim
        {
            get
            {
                return claim != null;
            }
        }

        void Awake()
        {
            disableBuiltInTickable = true;
        }

        /// <summary>
        /// Called on a prefab instance. It takes a pooled copy, gives it this prefab's material and
        /// measures the copy's mesh height after that.
        /// </summary>
        public FreeResource Create(Vector3 pos)
        {
            FreeResource ret = Alloc(pos) as FreeResource;
            ret.GetComponentInChildren<MeshRenderer>().material = material;
            ret.boundsHeight = ret.GetComponentInChildren<MeshRenderer>().bounds.size.y;
            return ret;
        }

        /// <summary>
        /// Replaces the amount that Amount() later reports for this copy.
        /// </summary>
        public FreeResource Create(Vector3 pos, Assets.Code.ResourceAmount resourceValueOverride)
        {
            FreeResource ret = this.Create(pos);
            ret.currAmount = resourceValueOverride;
            return ret;
        }

        /// <summary>
        /// Sets holder directly rather than through the property, so a fresh item is not a manager
        /// provider until something sets Holder to null.
        /// </summary>
        public override void Init()
        {
            currAmount = initAmount;
            registeredAsProvider = false;
            freeResources.Add(this);
            Util.SetLayers(this.gameObject, 0);
            holder = null;
            claim = null;
        }

        public override void Shutdown()
        {
            if (registeredAsProvider)
            {
                FreeResourceManager.inst.RemoveResourceProvider(this);
            }
            freeResources.Remove(this);
        }

        public Vector3 Position(FreeResourceType type)
        {
            return transform.position;
        }

        public Assets.Code.ResourceAmount Amount()
        {
            return currAmount;
        }

        public Assets.FreeResource ProvideResource(FreeResourceType type)
        {
            return this;
        }

        public bool ProvidesType(FreeResourceType t)
        {
            return t == type;
        }

        /// <summary>
        /// The requested type is ignored. An item is available only when nobody has claimed it and
        /// nobody is carrying it.
        /// </summary>
        public bool Available(FreeResourceType type)
        {
            return !HasClaim && Holder == null;
        }

        /// <summary>
        /// Returns 1 if this call took the claim and 0 if it was already taken. The count is
        /// ignored because one item is a single unit.
        /// </summary>
        public int MakeClaim(FreeResourceType forType, int count, Villager claimer)
        {
            if (!this.claim)
            {
                claim = claimer;
                return 1;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Clears the claim whatever claimer is passed.
        /// </summary>
        public void ReleaseClaim(FreeResourceType forType, Villager claimer)
        {
            claim = null;
        }
    }
}
