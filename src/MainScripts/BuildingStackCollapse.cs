/*
 * Sinks every structure in a cell into the ground with growing speed, shifting each mesh's break
 * offset by the same amount. Once all of them are below ground, it wrecks the bottom structure and
 * removes this component.
 */
using UnityEngine;

namespace Assets.Code
{
	class BuildingStackCollapse : MonoBehaviour
	{
		Cell c;
		float gravity = 1.2f;
		bool collapse = false;
		float downVelocity = 0;
		string nameOfTopBuilding;

		public void Collapse(Cell c) {
			this.c = c;
			collapse = true;
			downVelocity = 0;

            if(c.TopStructure)
            {
				nameOfTopBuilding = c.TopStructure.FriendlyName;
            }

            if(c.BottomStructure)
            {
                // The bottom structure explodes at once and is pushed below ground, so the falling
                // loop skips it.
                BuildingExplode(c.BottomStructure);
            }
        }

        void Update() {
			if (collapse) {
				downVelocity += gravity*Time.deltaTime;

				var allBuildings = c.OccupyingStructure;
				var all_done = true;

				for (var i = 0; i < allBuildings.Count; i++) {
					allBuildings[i].GruesomeVillagerDeath();
					if(allBuildings[i].transform.position.y >= 0 ) {
						all_done = false;
						var offset = new Vector3(0,downVelocity*Time.deltaTime, 0);
						allBuildings[i].transform.position -= offset;
						var newbreak = allBuildings[i].GetComponentInChildren<MeshRenderer>().material.GetVector("_BreakOffset");
						newbreak += new Vector4(0, offset.y, 0, 0);
						allBuildings[i].GetComponentInChildren<MeshRenderer>().material.SetVector("_BreakOffset", newbreak);



						if (allBuildings[i].transform.position.y < 0) {
							// Damps the speed on each impact: at 0.6 the drop is 1 - 0.5 = 0.5,
							// leaving 0.1; at 1.2 or more nothing is subtracted.
							downVelocity -= (1 - Mathf.Clamp01 (downVelocity / gravity));
							BuildingExplode(allBuildings[i]);
						}
					}
				}

			
				if(all_done)
				{
					if (c.BottomStructure != null) {
						World.inst.WreckBuilding(c.BottomStructure);	
					}

					collapse =false;
					// Removes only this component; the structures stay where they were left.
					Destroy(this);
				}

			}
        }

        public void BuildingExplode(Building b) {
			EffectsMan.inst.BuildingCollapseExplode.CreateAndPlay(b.Center());
			SfxSystem.inst.PlayFromBank("buildingcollapse", b.Center());

			// Height -20 keeps the building below zero, so later frames treat it as finished.
			b.transform.position = b.transform.position.xz() + new Vector3(0,-20,0);
		}
    }
}
