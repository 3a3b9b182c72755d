/*
 * Builds a texture for the water material in which each pixel encodes a tile's closeness to shore.
 * Land is white. Water gets a blue value that fades from near 1 next to land to 0 at five or more
 * tiles away.
 */
using UnityEngine;

namespace Assets.Code {
	public class Water : MonoBehaviour {
		public static Water inst;
		Material waterMaterial;
		Texture2D vectorMap;
		public FilterMode mode = FilterMode.Point;
		void Awake() {
			inst = this;
			waterMaterial = GetComponent<MeshRenderer>().material;
		}

		public void UpdateWaterTexture() {
			var dims = TerrainGen.inst.GridDimensions();
			// The texture spans three grid sizes per axis, from -dims to 2·dims, so pixel x +
			// dims.x holds tile x.
			vectorMap = new Texture2D((int)dims.x * 3, (int)dims.y * 3, TextureFormat.ARGB32, false);
			for (int y = -(int)dims.y; y < dims.y * 2; ++y) {
				for (int x = -(int)dims.x; x < dims.x * 2; ++x) {
					vectorMap.SetPixel(x + (int)dims.x, y + (int)dims.y, ShoreVector(x, y));
				}
			}
			vectorMap.filterMode = mode;
			vectorMap.Apply();
			waterMaterial.mainTexture = vectorMap;
		}

		Color ShoreVector(int x, int z) {
			if (!TerrainGen.inst.IsWaterTile(x, z)) {
				return new Color(1, 1, 1, 1);
			}

			Vector3 tilePos = new Vector3(x, 0, z);
			float minDist = 5;
			// Searches squares of half-width 1 to 4 and returns at the first square that holds
			// land. Land only diagonally adjacent gives a distance of about 1.41 and a blue value
			// of 1 − 1.41/5 ≈ 0.72.
			for (float dist = 1.0f; dist < 5.0f; dist++)
				{
				float minX = tilePos.x - dist;
				float maxX = tilePos.x + dist;
				float minZ = tilePos.z - dist;
				float maxZ = tilePos.z + dist;

				for (float tx = minX; tx <= maxX; tx++) {
					for (float tz = minZ; tz <= maxZ; tz++) {
						if (!TerrainGen.inst.IsWaterTile((int)tx, (int)tz)) {
							var thisDist = Mathf.Sqrt((tx - x) * (tx - x) + (tz - z) * (tz - z));
							if (thisDist < minDist) {
								minDist = thisDist;
							}
						}
					}
				}
				if (minDist < 5) {
					return new Color(0, 0, Mathf.Lerp(1, 0, minDist/5f));
				}
			}

			return new Color(0, 0, Mathf.Lerp(1,0,minDist / 5f));
		}
	}
}
