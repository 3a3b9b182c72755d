/*
 * Something the camera can follow by asking where to look.
 */
using UnityEngine;

public interface ICamTrackable {
	Vector3 GetDesiredTrackingPos();
}
