/*
 * Runs an orbiting camera that circles a point on the ground. The camera position uses a yaw angle
 * (Theta), an elevation angle (Phi) and a distance. Input handlers never move the transform
 * directly. They write target values: DesiredTheta, DesiredPhi, DesiredDist and
 * DesiredTrackingPos. Update then smooth-damps the actual values toward those targets, clamps
 * them, places and aims the camera, and adds a spring-driven shake offset. An optional
 * ICamTrackable can supply the target point when the player is not dragging. Any explicit pan
 * through SetDesiredTrackingPos cancels it.
 */
using UnityEngine;
using System;
using System.Linq;

public class Cam : MonoBehaviour {

	public static Cam inst;


	public SSAOPro ssao;
	public UnityStandardAssets.ImageEffects.Bloom bloom;
	public UnityStandardAssets.ImageEffects.Antialiasing antialiasing;
	public UnityStandardAssets.ImageEffects.ColorCorrectionCurves colorCorrection;
	public Colorful.Levels levels;

	/// <summary>
	/// Writes through dist and desiredDist are clamped to this range, so setting 80 stores 75.
	/// </summary>
	public MinMax zoomRange = new MinMax(1, 75); 
	float DistVel = 0;
	private float Dist = 10.0f;


	/// <summary>
	/// Theta is yaw in degrees around world up. Each angle has a Desired target and a Vel field
	/// that SmoothDamp uses to carry velocity from frame to frame.
	/// </summary>
	float Theta;
	float ThetaVel;

	private float DesiredDist = 10.0f;
	private float DesiredTheta = 10.0f;

	float Phi = 20;
	float PhiVel;
	float DesiredPhi = 45;

	public Vector3 TrackingPos;
	float TrackingVelX;
	float TrackingVelY;
	float TrackingVelZ;
	/// <summary>
	/// Update stores the camera's previous world position here, not a tracking point, and uses it
	/// to compute cameraSpeed.
	/// </summary>
	internal Vector3 LastTrackingPos;
	/// <summary>
	/// Start replaces this with the grid centre whenever World.inst exists.
	/// </summary>
	internal Vector3 DesiredTrackingPos = new Vector3(12.5f, 0, 12.5f);

	public Material lineMaterial;

	public float TouchZoomSpeed = 80;
	public float ThetaSpeed = 0.5f;
	public float PhiSpeed = 0.5f;


	bool hasFocus = true;



	public float DragThresholdInches = 0.5f;
	public float zoomDrag = 10;
	public float zoomAccel = 250;
	public float posSmoothDampTime = 1f;

	bool dragging;
	Vector3 LastMousePos;
	Vector3 startDragPosition;
	Vector3 startMousePosition;
	/// <summary>
	/// Start sets this from DragThresholdInches and the screen DPI; Update compares the cursor's
	/// travel against it.
	/// </summary>
	int pixelDragThreshold;
	bool achieveThreshold;
	bool zooming;
	float startZoomDist;
	float startFingerDist;
	float startTheta;
	float cameraSpeed;
	float distVel;


	public AnimationCurve HoverSpeedToDist;
	public AnimationCurve DistToPhiOffset;

	/// <summary>
	/// Seconds the cursor has moved at most 1 pixel per frame. Edge scrolling waits until this
	/// reaches 0.05.
	/// </summary>
	float timeStill = 0;


	/// <summary>
	/// ShakeOffset is a camera-local displacement driven by a damped spring with stiffness K and
	/// damping Drag.
	/// </summary>
	Vector3 ShakeOffsetVel;
	Vector3 ShakeOffset;
	public float K = 10;
	public float Drag = 1;

	void Start() {
		inst = this;
		// With a DPI of 96, 0.5 inches gives 48 pixels. A DPI reported as 0 falls back to 72,
		// which gives 36 pixels.
		pixelDragThreshold = (int)(DragThresholdInches * (Screen.dpi != 0 ? Screen.dpi : 72));
		if (World.inst != null) {
			DesiredTrackingPos = new Vector3(World.inst.GridWidth / 2f, 0, World.inst.GridHeight / 2f);
		}
	}


    internal float dist {
        get { return Dist; }
        set { Dist = zoomRange.Clamp(value); }
    }
    

    internal float desiredDist {
        get { return DesiredDist; }
        set { DesiredDist = zoomRange.Clamp(value); }
    }
    public float desiredTheta {
        get { return DesiredTheta; }
        set { DesiredTheta = value; }
    }
    public float desiredPhi {
        get { return DesiredPhi; }
        set { DesiredPhi = value; }
    }



	/// <summary>
	/// Setting both values makes the camera jump to p instead of easing there. It also clears any
	/// override track.
	/// </summary>
	public void SetTrackingPos(Vector3 p) {
		SetDesiredTrackingPos( p );
		TrackingPos = p;
	}

	public void Rotate(float deltaTheta, float deltaPhi) {
		DesiredTheta += deltaTheta;
		DesiredPhi += deltaPhi;
	}


	/// <summary>
	/// The camera's right vector is flattened onto the XZ plane, so the tilt never moves the target
	/// up or down and the pan speed does not depend on pitch.
	/// </summary>
	public void MoveRight(float amount) {
		var right = transform.rotation * Vector3.right;
		right.y = 0;
		right.Normalize();
		SetDesiredTrackingPos( DesiredTrackingPos + right * amount );
	}


	public void MoveForward(float amount) {
		var fwd = transform.rotation * Vector3.forward;
		fwd.y = 0;
		fwd.Normalize();
		SetDesiredTrackingPos( DesiredTrackingPos + fwd * amount );
	}


	public void Zoom(float amount) {
		desiredDist += amount;
	}


	/// <summary>
	/// Returns where the cursor ray meets the y = 0 ground plane.
	/// </summary>
	Vector3 ProjecToGround(Vector3 MousePos) {
		Ray CamRay = UnityEngine.Camera.main.ScreenPointToRay(MousePos);

		var p = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
		float dist;
		p.Raycast(CamRay, out dist);
		return CamRay.GetPoint(dist);
	}

    /// <summary>
    /// The scroll wheel adds an impulse to distVel, and exponential drag decays it. With zoomDrag
    /// 10 and dt 0.03, 30% of the velocity is lost each frame. Scroll input is ignored while the
    /// save/load UI is active, but the decay still runs.
    /// </summary>
    void UpdateMouseZoom(float dt) {
        if (!GameState.inst.mainMenuMode.saveLoadUI.isActiveAndEnabled) {
            if (Assets.Settings.inst.InvertZoom) {
                distVel += Input.GetAxis("Mouse ScrollWheel") * zoomAccel * -1;
            }
            else {
                distVel += Input.GetAxis("Mouse ScrollWheel") * zoomAccel;
            }
        }
        

		distVel += -distVel * zoomDrag * dt;

		desiredDist += distVel * dt;
	}


	/// <summary>
	/// On the first frame with two touches, this captures the start distance, angle and zoom. Later
	/// frames are measured against them. Spreading the fingers 80 pixels further apart with
	/// TouchZoomSpeed 80 lowers desiredDist by 1. A pinch also cancels any mouse drag.
	/// </summary>
	void UpdateTouchZoomRotate() {
		if (Input.touchCount == 2) {
			var fingerDist = Vector3.Distance(Input.GetTouch(0).position, Input.GetTouch(1).position);
			var d = Input.GetTouch(0).position - Input.GetTouch(1).position;
			d.Normalize();
			// Heading of the line between the two fingers, shifted into the range 0 to 360
			// degrees.
			var angle = (Mathf.Atan2(d.x, d.y) + Mathf.PI) * Mathf.Rad2Deg; 

			if (zooming) {
				desiredDist = startZoomDist - (fingerDist - startFingerDist) / TouchZoomSpeed;
				// Theta is set together with its target, so pinch rotation follows the fingers
				// with no smoothing lag.
				DesiredTheta = Theta = startTheta - angle;
			}
			else {
				startFingerDist = fingerDist;
				startZoomDist = Dist;
				startTheta = Theta + angle;
				zooming = true;
				dragging = false;
			}
		}
		else
			zooming = false;
	}


	void UpdateMouseRotate(Vector3 MouseDelta) {
		if (Input.GetMouseButton(1) || Input.GetMouseButton(2)) {
			// Rotation uses the right or middle button, but only while the left button is up, so
			// it does not fight a left-button drag.
			if (!Input.GetMouseButton(0)) {
				DesiredTheta += MouseDelta.x * ThetaSpeed;
				DesiredPhi += -MouseDelta.y * PhiSpeed;
			}
		}
	}


	/// <summary>
	/// Every explicit move goes through here, so panning always breaks an override track.
	/// </summary>
	internal void SetDesiredTrackingPos(Vector3 p) {
		DesiredTrackingPos = p;
		ClearTrack();
	}


    /// <summary>
    /// Edge scrolling runs only when the cursor is inside the window, has been still for 0.05 s,
    /// and lies within 1 pixel of an edge. The speed comes from a curve of Dist times dt. Each step
    /// starts from the current TrackingPos, so repeated frames cannot push the target far ahead of
    /// the camera.
    /// </summary>
    void UpdateMouseHoverPan(float dt) {
		if (dragging || !hasFocus || !Assets.Settings.inst.EdgeScroll) {
            return;
        }

		Vector3 MousePos = Input.mousePosition;
		if ((LastMousePos - MousePos).magnitude > 1) {
			timeStill = 0;
		}
		else {
			timeStill += dt;
		}
		var pad = 1;

		if ( MousePos.x < 0 || MousePos.y < 0 || MousePos.x > Screen.width || MousePos.y > Screen.height || timeStill < 0.05f ) {
			return;
		}

		var fwd = transform.rotation * Vector3.forward;
		fwd.y = 0;
		fwd.Normalize();

		var right = transform.rotation * Vector3.right;
		right.y = 0;
		right.Normalize();

		var MouseHoverSpeed = HoverSpeedToDist.Evaluate(Dist) * dt;

		if (MousePos.y >= Screen.height - pad) {
            SetDesiredTrackingPos(TrackingPos + fwd * MouseHoverSpeed);
		}

		if (MousePos.y <= pad) {
            SetDesiredTrackingPos(TrackingPos - fwd * MouseHoverSpeed);
		}

		if (MousePos.x >= Screen.width - pad) {
            SetDesiredTrackingPos(TrackingPos + right * MouseHoverSpeed);
		}

		if (MousePos.x <= pad) {
            SetDesiredTrackingPos(TrackingPos - right * MouseHoverSpeed);
		}
	}



	void OnApplicationFocus(bool hasFocus) {
		this.hasFocus = hasFocus;
	}


	/// <summary>
	/// Only starts a candidate drag by recording the cursor position. Update later decides whether
	/// the cursor moved far enough to pan or whether this was a click. The method returns false in
	/// every case.
	/// </summary>
	public bool TryHandleLeftMouseDown() {
		Vector3 MousePos = Input.mousePosition;

        if ( ((Input.touchCount == 1) || Input.mousePresent) ) {
            if (!dragging) {
                startMousePosition = MousePos;
                dragging = true;
                achieveThreshold = false;
            }
        }
		return false;
	}



	void Update() {
		ssao.enabled = Assets.Settings.inst.SSAO;
		bloom.enabled = Assets.Settings.inst.PostEffects;
		colorCorrection.enabled = Assets.Settings.inst.PostEffects;
        antialiasing.enabled = Assets.Settings.inst.AntiAliasing;
        levels.enabled = Assets.Settings.inst.PostEffects;

        // Unscaled time keeps the camera moving while game time is paused. The 0.03 s cap stops
        // one long frame from making the springs overshoot.
        float dt = Mathf.Clamp(Time.unscaledDeltaTime, 0.00001f, 0.03f);



		Vector3 MousePos = Input.mousePosition;

		Vector2 MouseDelta = MousePos - LastMousePos;

        UpdateMouseHoverPan(dt);
		UpdateMouseZoom(dt);
        UpdateMouseRotate(MouseDelta);



		bool GUIListeningToClicks = GameUI.inst && !GameUI.inst.WasEventConsumed();
		// Drag handling runs when the GUI did not consume the event, or when a drag is already in
		// progress.
		if (GUIListeningToClicks || dragging) {
			UpdateTouchZoomRotate();


			if ( ((Input.touchCount == 1) || Input.mousePresent) ) {
				var HoverPos = ProjecToGround(MousePos);

				if (dragging ) {
                    
					if (Input.GetMouseButton(0)) {

						// Panning begins only once the cursor passes the pixel threshold. The
						// ground point under the cursor at that moment becomes the anchor.
						if ((startMousePosition - MousePos).magnitude > pixelDragThreshold && !achieveThreshold) {
							ClearTrack();
							achieveThreshold = true;
							startDragPosition = HoverPos;
						}

						if (achieveThreshold) {
							// Shifts the target by however far the hovered ground point has moved
							// from the anchor, which keeps the anchor under the cursor.
							DesiredTrackingPos = DesiredTrackingPos - (HoverPos - startDragPosition);
						}
					}
					else {
						// A release before the threshold was reached counts as a click and is
						// forwarded to GameUI.
						if ( dragging && !achieveThreshold && GameUI.inst.isActiveAndEnabled) {
							GameUI.inst.TryHandleLeftMouseUp();
						}
						dragging = false;
					}
				}

			}
		}


		LastMousePos = MousePos;




		if (dragging) {
			// During a drag, TrackingPos follows the target directly with no smoothing, so the
			// ground stays under the cursor.
			TrackingPos = ClampToWorldBounds(DesiredTrackingPos);
		}
		else {

			if (OverrideTrack != null) {
				// An override track replaces the target on every frame that is not part of a drag.
				DesiredTrackingPos = OverrideTrack.GetDesiredTrackingPos();
			}

            

            DesiredTrackingPos = ClampToWorldBounds(DesiredTrackingPos);
			TrackingPos.x = Mathf.SmoothDamp(TrackingPos.x, DesiredTrackingPos.x, ref TrackingVelX, posSmoothDampTime, float.MaxValue, dt);
			TrackingPos.y = Mathf.SmoothDamp(TrackingPos.y, DesiredTrackingPos.y, ref TrackingVelY, posSmoothDampTime, float.MaxValue, dt);
			TrackingPos.z = Mathf.SmoothDamp(TrackingPos.z, DesiredTrackingPos.z, ref TrackingVelZ, posSmoothDampTime, float.MaxValue, dt);
		}

		// Angles settle in about 0.05 s and distance in about 0.1 s, which is much faster than the
		// position's posSmoothDampTime.
		Theta = Mathf.SmoothDamp(Theta, DesiredTheta, ref ThetaVel, 0.05f, float.MaxValue, dt);
		Phi = Mathf.SmoothDamp(Phi, DesiredPhi, ref PhiVel, 0.05f, float.MaxValue, dt);
		Dist = Mathf.SmoothDamp(Dist, DesiredDist, ref DistVel, 0.1f, float.MaxValue, dt);



		// The curve adds elevation that depends on distance. The upper bound drops by the same
		// offset, so with an offset of 5 the effective angle stays between 10 and 60. DesiredPhi
		// is clamped as well, so its target cannot wind up past the usable range.
		var phiOffset = DistToPhiOffset.Evaluate(dist);

		float phi = Phi + phiOffset;
		phi = Mathf.Clamp(phi, 10, 65 - phiOffset);
		DesiredPhi = Mathf.Clamp(DesiredPhi, 5, 65 - phiOffset);

		// Tilts the +X vector up by phi around Z and then turns it by Theta around Y. The camera
		// sits Dist units along the result from TrackingPos.
		Quaternion phiRotate = Quaternion.AngleAxis(phi, new Vector3(0, 0, 1));
		Vector3 reject = phiRotate * new Vector3(1, 0, 0);

		Quaternion thetaRotate = Quaternion.AngleAxis(Theta, new Vector3(0, 1, 0));
		reject = thetaRotate * reject;
		reject.Normalize();


		Vector3 p = TrackingPos + Dist * reject;

		// Explicit Euler step of a damped spring pulling ShakeOffset back to zero.
		ShakeOffsetVel += -K * ShakeOffset * dt;
		ShakeOffsetVel += Drag * -ShakeOffsetVel * dt;
        ShakeOffset += ShakeOffsetVel * dt;

        LastTrackingPos.x = transform.position.x;
        LastTrackingPos.y = transform.position.y;
        LastTrackingPos.z = transform.position.z;
		// The shake offset is rotated by last frame's orientation, so it moves the camera in its
		// own screen axes.
		transform.position = p + transform.rotation * ShakeOffset;


		// World units moved this frame, including shake.
		cameraSpeed = (transform.position - LastTrackingPos).magnitude;



		// Direction from the unshaken position, so shake shifts the view without turning it.
		Vector3 dir = TrackingPos - p;
		dir.Normalize();

		transform.rotation = Quaternion.LookRotation(dir);

	}



	/// <summary>
	/// Lets the target go 5 units past each grid edge. The height is left unchanged.
	/// </summary>
	Vector3 ClampToWorldBounds(Vector3 p) {
		var pad = 5;
		var minX = 0 - pad;
		var minZ = 0 - pad;
		var maxX = World.inst.GridWidth + pad;
		var maxZ = World.inst.GridHeight + pad;

		p.x = Mathf.Clamp(p.x, minX, maxX);
		p.z = Mathf.Clamp(p.z, minZ, maxZ);
		return p;
	}


	public Vector3 GetDirection() {
		return (TrackingPos - transform.position).normalized;
	}


    /// <summary>
    /// Adds a velocity impulse; the spring in Update brings the offset back to rest.
    /// </summary>
    public void Shake(Vector3 Vel) {
		ShakeOffsetVel += Vel;
	}


	public void Track(ICamTrackable track) {
		OverrideTrack = track;
    }

    /// <summary>
    /// When non-null and no drag is active, Update reads the target position from this object.
    /// </summary>
    ICamTrackable OverrideTrack = null;
	public void ClearTrack()
    {
        OverrideTrack = null;
    }
    
    public bool IsTracking(ICamTrackable obj)
    {
		return OverrideTrack == obj;
	}







	public float CameraSpeed() {
		return cameraSpeed;
	}




	/// <summary>
	/// Saves the actual angles, distance and position. Unpack writes each value to both the actual
	/// and the Desired field, so a loaded camera appears in place with no animation.
	/// </summary>
	[Serializable]
	public class CamSaveData : SaveClass<Cam, CamSaveData> {
		float Phi;
		float Theta;
		float Dist;
		SerializableVector3 TrackingPos;

		public override CamSaveData Pack(Cam c) {
			Phi = c.Phi;
			Theta = c.Theta;
			Dist = c.Dist;
			TrackingPos = c.TrackingPos;
			return this;
		}

		public override Cam Unpack(Cam c) {
			c.DesiredPhi = c.Phi = Phi;
			c.DesiredTheta = c.Theta = Theta;
			c.DesiredDist = c.Dist = Dist;
			c.DesiredTrackingPos = c.TrackingPos = TrackingPos;
			return c;
		}
	}



	void OnPostRender() {
	}



	/// <summary>
	/// Centres on the average of origin and each point's xz() value. Each point is projected
	/// through the camera onto a plane through TrackingPos that faces the view direction. The
	/// largest distance from the centre, plus a margin of 2, is fitted into half the field of view.
	/// For example, a largest distance of 10 with a 60 degree FOV gives 10 / tan 30° ≈ 17.3. The
	/// result never goes below 10.
	/// </summary>
	public void BringIntoView(Vector3 origin, ArrayExt<Vector3> points) {
		float pointCount = 1;
		var originXZ = origin;
		for (int i = 0; i < points.Count; i++) {
            originXZ += points.data[i].xz();
            pointCount++;
		}
        if (pointCount > 0) {
            originXZ /= pointCount;


            var trackingNormal = inst.GetDirection();

            var maxDist = 0f;

            var source = inst.transform.position;

            Plane p2;
            p2 = new Plane(inst.GetDirection(), inst.TrackingPos);
            for (int i = 0; i < points.Count; i++) {
                Ray ray = new Ray(source, (points.data[i] - source).normalized);
                float hitDist;
                p2.Raycast(ray, out hitDist);
                var hitPoint = ray.GetPoint(hitDist);
                var d = (hitPoint - originXZ).magnitude + 2;
                if (d > maxDist) {
                    maxDist = d;
                }
            }

            Ray r = new Ray(source, (origin - source).normalized);
            float dist;
            p2.Raycast(r, out dist);
            var originHit = r.GetPoint(dist);
            var d2 = (originHit - originXZ).magnitude + 2;
            if (d2 > maxDist) {
                maxDist = d2;
            }

            var cam = inst.GetComponent<UnityEngine.Camera>();
            var fov = Mathf.Deg2Rad * cam.fieldOfView;

            var desiredDist = maxDist / Mathf.Tan(fov * 0.5f);

            inst.desiredDist = Mathf.Max(10, desiredDist);
            // Assigns the field directly instead of calling SetDesiredTrackingPos, so an active
            // override track is kept.
            inst.DesiredTrackingPos = originXZ.xz();
        }
	}


}
