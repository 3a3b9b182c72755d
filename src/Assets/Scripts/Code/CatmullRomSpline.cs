using System.Collections.Generic;

using UnityEngine;

[System.Serializable]
public class SplineControlPoint<T> where T : class {

	public T data;
	public SerializableVector3 pos;

	public SplineControlPoint(Vector3 pos, T customData = null)
	{
		this.pos = pos;
		data = customData;	
	}
}

/**
	Eventually, we'll never destroy the spline traveler, so it is faster to
	cache and reuse it so its GC quietly, rather than destorying and reallocing it's internal use the whole time
	which pressures the GC and slows us down.

	We still allocate a new spline traveler for the old code path which will eventually be rewritten.

*/
[System.Serializable]
public class CatmullRomSpline<T> where T : class {

	//a private traveller purely used for distance checks
	private SplineTraveler<T> internalSplineTraveler;
	private List<UnityEngine.Vector3> newPoints = new List<UnityEngine.Vector3>(5);

	public List<SplineControlPoint<T>> controlPointsList = new List<SplineControlPoint<T>>();
	public bool isLooping = true;

	public CatmullRomSpline(bool looping)
	{
		this.isLooping = looping;
		this.internalSplineTraveler = new SplineTraveler<T>(this);
	}
	public void ClearControlPoints() {
		controlPointsList.Clear();
	}

	/// <summary>
	/// At -1 appends. Any other value inserts before index At and shifts later points up by one.
	/// </summary>
	public void AddControlPoint(Vector3 pos, T data = null, int At = -1) {
		if (At != -1) {
			controlPointsList.Insert(At, new SplineControlPoint<T>(pos, data));
		} else {
			controlPointsList.Add(new SplineControlPoint<T>(pos, data));
		}
	}

	public int FindControlPointIndex(SplineControlPoint<T> controlPoint) {
		return controlPointsList.FindIndex(ptn => controlPoint == ptn);
	}

	//2 Control points that do not affect the spline, 2 start/end segment markers.
	public bool Valid() {
		return (controlPointsList.Count >= 4);
	}
		
	/*
		The point to subdivide is the second to the last usable control point.
		We subdivide the end when the current segment goes from the end of the
		second to last point to the end of the last point.

		The second to last point then has a segment that goes up to the last usable point
		and the last usable point does not need any more processing, so we can consider the
		spline complete.
	*/
	public int LastUsefulControlPointIndex()
	{
		
		// Six points give index 4. Travellers stop on segment 3, ending at point 4.
		return controlPointsList.Count - 2;
	}

	public SplineControlPoint<T> GetControlPoint(int index)
	{
		return controlPointsList[index];
	}

	/// <summary>
	/// Walks segment startControlPoint from t=0 in steps of length, collecting points until the
	/// traveller leaves that segment or ends. A segment about 10 long with length 3 collects 3, 6
	/// and 9, then drops 9, so only two points are inserted. This overwrites the shared internal
	/// traveller's state.
	/// </summary>
	public void SplitSplineIntoLengthSegments(int startControlPoint, float length)
	{
		this.newPoints.Clear();
		this.internalSplineTraveler.SetControlPoint(startControlPoint);
		this.internalSplineTraveler.SetTime(0.0);

		while(true)
		{
			UnityEngine.Vector3 newPoint = this.internalSplineTraveler.Travel(length);
			if(this.internalSplineTraveler.AtEnd() || this.internalSplineTraveler.GetControlPoint() != startControlPoint)
			{
				break;
			}
			this.newPoints.Add(newPoint);
		}

		//Remove the last vector as it may be out of bounds, or an endpoint.
		if(this.newPoints.Count > 0)
		{
			this.newPoints.RemoveAt(this.newPoints.Count - 1);
		}

		//Insert the new points as control points into the right place.
		foreach(UnityEngine.Vector3 vector in this.newPoints)
		{
			// Incrementing first places each new point right after the previous one, keeping their
			// order.
			startControlPoint++;
			this.AddControlPoint(vector, null, startControlPoint);
		}

	}

	public void DisplayCatmullRomSpline(int pos) {
		UnityEngine.Vector3 p0 = controlPointsList[ClampListPos(pos - 1)].pos;
		UnityEngine.Vector3 p1 = controlPointsList[pos].pos;
		UnityEngine.Vector3 p2 = controlPointsList[ClampListPos(pos + 1)].pos;
		UnityEngine.Vector3 p3 = controlPointsList[ClampListPos(pos + 2)].pos;

		var old = Vector3.zero;
		// Draws about 100 short lines up to t near 1, then closes the gap to p2.
		for (float t = 0; t < 1; t += 0.01f) {
			Vector3 newPos = ReturnCatmullRom(t, p0, p1, p2, p3);

			if (t == 0)
				old = newPos;
			else
			{
				UnityEngine.Gizmos.DrawLine(old, newPos);
				old = newPos;
			}
		}
		UnityEngine.Gizmos.DrawLine(old, p2);
	}

	public Vector3 GetPosition(int pos, float t) {
		UnityEngine.Vector3 p0 = controlPointsList[ClampListPos(pos - 1)].pos;
		UnityEngine.Vector3 p1 = controlPointsList[pos].pos;
		UnityEngine.Vector3 p2 = controlPointsList[ClampListPos(pos + 1)].pos;
		UnityEngine.Vector3 p3 = controlPointsList[ClampListPos(pos + 2)].pos;

		return ReturnCatmullRom(t, p0, p1, p2, p3);
	
	}
	
	/// <summary>
	/// Returns p1 at t=0 and p2 at t=1, so neighbouring segments join at the control points.
	/// </summary>
	public UnityEngine.Vector3 ReturnCatmullRom(float t, UnityEngine.Vector3 p0, UnityEngine.Vector3 p1, UnityEngine.Vector3 p2, UnityEngine.Vector3 p3) {
		
		//The coefficients of the cubic polynomial
		UnityEngine.Vector3 a = 0.5f * (2f * p1);
		UnityEngine.Vector3 b = 0.5f * (p2 - p0);
		UnityEngine.Vector3 c = 0.5f * (2f * p0 - 5f * p1 + 4f * p2 - p3);
		UnityEngine.Vector3 d = 0.5f * (-p0 + 3f * p1 - 3f * p2 + p3);
		
		//The cubic polynomial: a + b * t + c * t^2 + d * t^3
		UnityEngine.Vector3 pos = a + (b * t) + (c * (t * t)) + (d * (t * t * t));
		
		return pos;
	}

	/// <summary>
	/// Works on a copy of the traveller's position, so the given traveller does not move. The 0.1
	/// step makes the result coarse. It can pass maxCheckDistance by one step, or be shorter if the
	/// end is reached.
	/// </summary>
	public float RoughDistanceToEnd(SplineTraveler<object> traveler, float maxCheckDistance)
	{
		
		//set up our state to check the distance
		this.internalSplineTraveler.SetControlPoint(traveler.GetControlPoint());
		this.internalSplineTraveler.SetTime(traveler.GetTime());

		return (float) this.internalSplineTraveler.TravelDist(maxCheckDistance, 0.1);
	}

	public void DrawGizmo () {

		UnityEngine.Gizmos.color = new UnityEngine.Color (0,0,0);
		for (int i= 0; i < controlPointsList.Count; ++i) {
			UnityEngine.Gizmos.DrawWireSphere (controlPointsList [i].pos, 0.3f);
		}

		//0 and the end are control points for control purposes.
		//Don't start for real until position 1
		for (int i = 0; i < controlPointsList.Count; ++i) {
			// A non-looping spline skips index 0 and the last two, so it draws segments 1 to
			// Count-3.
			if ((i == 0 || 
				i == controlPointsList.Count - 2 || 
				i == controlPointsList.Count - 1) &&
				!isLooping) {
				continue;
			}
			this.DisplayCatmullRomSpline (i);
		}
	
	}

	/// <summary>
	/// Wraps by only one list length. It is valid for pos from -Count to 2*Count-1; for example -1
	/// becomes Count-1.
	/// </summary>
	int ClampListPos(int pos) {

		if (pos < 0) {
			return pos + controlPointsList.Count;
		}

		if (pos > controlPointsList.Count - 1) {
			return pos - controlPointsList.Count;

		}
		return pos;
	}
}
