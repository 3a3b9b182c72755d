/*
 * Draws a bouncing marker mesh at up to 50 points, gathered each frame through Clear, AddPoint and
 * then Draw. Markers grow and bounce higher as the camera pulls back, and instancing is used when
 * the hardware supports it.
 */
using UnityEngine;

namespace Assets {
	public class MarkerDrawer : MonoBehaviour {

		Matrix4x4[] points = new Matrix4x4[50];
		Vector3[] pointVec = new Vector3[50];
		int count;

		public float markerBounceSpeed = 8.0f;
		public float markerBounceMagnitude = 0f;
		public Mesh personMarkerMesh;
		public Material personMarkerMaterial;

		public static MarkerDrawer inst = null;

		float totalTime;
		// Use this for initialization
		void Awake() {
			inst = this;
		}

		/// <summary>
		/// The arrays hold 50, so a 51st point added before Clear throws.
		/// </summary>
		public void AddPoint(Vector3 position) {  //max 50 points;
			pointVec[count++] = position;
		}

		public void Clear() {
			count = 0;
		}

		public void Draw() {
			// Uses scaled delta time, so the bounce nearly stops while the game is paused. At
			// camera distance 60 the scale is 2 and the bounce height ranges from 0 to magnitude +
			// 1.2.
			totalTime += Time.deltaTime;

			float markerOffset = (Mathf.Sin(totalTime * markerBounceSpeed) + 1) * 0.5f;
			markerOffset *= (markerBounceMagnitude + Cam.inst.dist / 50.0f);
			float scale = Mathf.Max(0.75f, Cam.inst.dist / 30.0f);
			Vector3 scaleVec = new Vector3(scale, scale, scale);

			for (int i = 0; i < count; i++) {
				Mathff.SetTS(ref points[i], pointVec[i] + new Vector3(0, markerOffset, 0), scaleVec);
			}

			if (SystemInfo.supportsInstancing) {
				Graphics.DrawMeshInstanced(personMarkerMesh, 0, personMarkerMaterial, points, count);
			}
			else {
				for (int i = 0; i < count; ++i) {
					Graphics.DrawMesh(personMarkerMesh, points[i], personMarkerMaterial, 0);
				}
			}
		}
	}
}
