/*
 * Shows one on-screen alert marker above a building that raised an issue, moving it every frame to
 * follow that building and bob along a looping curve. Clicking it selects and focuses the player's
 * keep rather than the stored target, then hides the marker.
 */
using UnityEngine;
using UnityEngine.EventSystems;

public class BuildingIssueButton : MonoBehaviour {
	public static BuildingIssueButton inst;

	// Use this for initialization
	void Awake () {
		inst = this;
		gameObject.SetActive(false); // Disable
	}

    Building target = null;

	public AnimationCurve bounceCurve;
	float curveTime = 0;

	public void Reset() {
		target = null;
		gameObject.SetActive(false);
	}

    public void RaiseIssue(Building b) {
        // The bounce restarts only when no building was already flagged, so raising again keeps
        // the current phase.
        if (!target) {
			curveTime = 0;
        }

        gameObject.SetActive(true);
        target = b;
        UpdatePos();
    }

    void UpdatePos() {
        if (target) {
            var pos = target.transform.position + (target.size.xz()*0.5f) + new Vector3(0,target.size.y - 1,0);
			var screenP = Mathff.WorldPosToScreen(pos, GameUI.inst.rectT);
			screenP.y += bounceCurve.Evaluate(curveTime);
			curveTime += Time.unscaledDeltaTime;

			// Unscaled time keeps the bob moving while the game is paused, and the curve time
			// wraps after two seconds.
			if(curveTime > 2)
			{
				curveTime = 0;
			}

			GetComponent<RectTransform>().anchoredPosition = screenP;
        }

		GetComponent<UnityEngine.UI.Image>().enabled = Assets.Settings.inst.AdvisorNotifications;
    }

    // Update is called once per frame
    void Update () {
        UpdatePos();
    }

    public void OnClick() {
		if(Player.inst.keep)
		{
			var building = Player.inst.keep.GetComponent<Building>();
			if(building)
			{
				GameUI.inst.SelectCell(building.GetCell(), false, false);
				building.OnClickedIssue();
				Cam.inst.SetDesiredTrackingPos(building.transform.position + building.size.xz()*0.5f);
                target = null;
				gameObject.SetActive(false);
			}
		}
    }
}
