using UnityEngine;

// One line of the kingdom log; clicking it brings what it speaks of into view.
public class KingdomLogEntry : MonoBehaviour
{
    Vector3? lookPos;
    GameObject lookObj;

    public void Reset()
    {
        lookPos = null;
        lookObj = null;
    }

    public void SetLookTarget(Vector3 pos)
    {
        lookPos = pos;
    }

    public void SetLookTarget(GameObject obj)
    {
        lookObj = obj;
    }

    public void OnClicked()
    {
        if (lookObj)
            Cam.inst.SetDesiredTrackingPos(lookObj.transform.position);
        else if (lookPos.HasValue)
            Cam.inst.SetDesiredTrackingPos(lookPos.Value);
    }
}
