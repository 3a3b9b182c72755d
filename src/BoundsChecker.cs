/*
 * Keeps a validity flag for a placement bounds mesh. UpdateValidity sets it from the current
 * select mode's placement check, and callers read it through IsValid.
 */
using UnityEngine;
using UnityEngine.Rendering;

public class BoundsChecker : MonoBehaviour
{
    bool valid;

    public MeshRenderer mesh;

    void Start()
    {
        mesh.shadowCastingMode = ShadowCastingMode.Off;
    }

    public bool IsValid()
    {        
        return valid;
    }

    public Bounds GetBounds()
    {
        return mesh.bounds;
    }

    public void UpdateValidity()
    {
        bool isValid = true;
        // With no cursor object the bounds count as valid. They are invalid only when a cursor
        // object exists and its placement check returns anything other than Valid.
        if (GameUI.inst.CursorObj && GameUI.inst.CurrSelectMode.CanPlace() != PlacementValidationResult.Valid)
        {
            isValid = false;
        }

        SetValid(isValid);
    }

    public void SetValid(bool valid)
    {
        this.valid = valid;
    }
}
