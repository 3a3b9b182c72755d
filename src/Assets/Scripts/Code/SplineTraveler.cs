using System;

using UnityEngine;

[System.Serializable]
public class SplineTraveler<T> where T : class
{
	int controlPoint;
	double t = 0;

	CatmullRomSpline<T> s;

	public SplineTraveler(CatmullRomSpline<T> spline)
	{
		s = spline;
		Reset();
	}

	public CatmullRomSpline<T> GetSpline()
	{
		return s;
	}

	/// <summary>
	/// Starts at point 1 because point 0 only shapes the first segment.
	/// </summary>
	public void Reset()
	{
		t = 0;
		controlPoint = 1;
	}

	public Vector3 GetPosition()
	{
		return s.GetPosition(controlPoint, (float) t);
	}

	public Vector3 GetForward()
	{
		// Forward direction is a finite difference over 0.001 of t.
		return (s.GetPosition(controlPoint, (float)t + 0.001f) - s.GetPosition(controlPoint, (float)t)).normalized;
	}

	public void SetTime(double time)
	{
		t = time;
	}

	public double GetTime()
	{
		return t;
	}

	public void SetControlPoint(int cPoint)
	{
		controlPoint = cPoint;
	}

	public int GetControlPoint()
	{
		return controlPoint;
	}

	public SplineControlPoint<T> GetLastControlPoint()
	{
		return s.GetControlPoint(s.LastUsefulControlPointIndex());
	}
		
	/// <summary>
	/// When t passes 1, the traveller rolls into the next segment. On reaching the last useful
	/// index it parks at that index minus 1 with t exactly 1, which AtEnd checks. An overshoot
	/// backs t off by the overshoot's share of the last step: 0.05 over a 0.2 step takes 0.25*step
	/// off t.
	/// </summary>
	public Vector3 Travel(double distance, double step = 0.01)
	{
		double distanceTraveled = 0;
		Vector3 lastPosition = s.GetPosition(controlPoint, (float) t);

		while(distanceTraveled < distance)
		{
			t += step;
			if (t > 1)
			{
				t = t - 1;
				controlPoint++;
			}
		
			if(controlPoint >= s.LastUsefulControlPointIndex())
			{
				controlPoint = s.LastUsefulControlPointIndex() - 1;
				t = 1;
				return s.GetPosition(controlPoint, (float)t);
			}
		
			//we've moved control points
			Vector3 nextPosition = s.GetPosition(controlPoint, (float) t);
			float dist = UnityEngine.Vector3.Distance(lastPosition, nextPosition);

			distanceTraveled += dist;
			if (distanceTraveled >= distance)
			{
				//slerp back to equal distance
				double dif = distanceTraveled - distance;
				t -= (dif / dist) * step;
				nextPosition = s.GetPosition(controlPoint, (float) t);
			}

			lastPosition = nextPosition;
		}
		return lastPosition;
	}

	/// <summary>
	/// Like Travel but without back-off, so the result can pass distance by one step. It leaves the
	/// traveller moved, and parked at the end if reached.
	/// </summary>
	public double TravelDist(double distance, double step = 0.01)
	{
		double distanceTraveled = 0;
		Vector3 lastPosition = s.GetPosition(controlPoint, (float) t);
		int iterations = 0;

		while(distanceTraveled < distance)
		{
			t += step;
			if (t > 1)
			{
				t = t - 1;
				controlPoint++;
			}

			if(controlPoint >= s.LastUsefulControlPointIndex())
			{
				/*
					In a there-and-back type spline, the traveler can go off the end and then turn around.
					As a result, we shouldn't throw an exception here anymore.
				*/
				controlPoint = s.LastUsefulControlPointIndex() - 1;
				t = 1;
				return distanceTraveled;
			}
			//we've moved control points
			Vector3 nextPosition = s.GetPosition(controlPoint, (float) t);
			float dist = UnityEngine.Vector3.Distance(lastPosition, nextPosition);
			lastPosition = nextPosition;
			distanceTraveled += dist;
			iterations++;
		}
		return distanceTraveled;
	}

	public SplineControlPoint<T> NextControlPoint()
	{
		return s.GetControlPoint(controlPoint + 1);
	}

	public bool AtEnd()
	{
		/*
			the last useful control point contains a segment from the end of the second
			to last control point to its position, which is the end of the spline.
		*/
		return (controlPoint == s.LastUsefulControlPointIndex() - 1 && (t == 1));
	}
}
