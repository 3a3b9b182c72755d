/*
 * Drives one build-menu button. Each frame it spins the button's model preview and enables or
 * disables the button according to whether the player can afford the building and has its
 * prerequisite. While the button is hovered, it also fills the shared BuildInfoFloating panel with
 * description, cost and prerequisite text. Pointer handlers are registered in Start on an
 * EventTrigger found on this object or a parent. Pointer-down starts building through GameUI,
 * enter points the floating panel at the button, and exit hides it. imActive tracks hover so only
 * the hovered button writes to the shared panel.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using TMPro;
using DG.Tweening;

public class BuildingCostUpdater : MonoBehaviour
{
	public TextMeshProUGUI titleText;
	public TextMeshProUGUI costText;
	public GameObject buildingObject;
	public Light highlight; 
	public Building PreReq;
    bool imActive;

    bool _enabled = true;
	/// <summary>
	/// Visual changes happen only on a transition, so setting the same value every frame from
	/// Update does nothing. Disabled means no highlight light, a non-interactable button and text
	/// dimmed to 70% alpha.
	/// </summary>
	internal bool Enabled
	{
		set
		{
            if (value == true && _enabled == false) {
                highlight.enabled = true;
				GetComponent<UnityEngine.UI.Button>().interactable = true;
                titleText.color = costText.color = Color.white;
			} 
			if(value == false && _enabled == true) {
				highlight.enabled = false;
				GetComponent<UnityEngine.UI.Button>().interactable = false;
                titleText.color = costText.color = new Color(1, 1, 1, 0.7f);
			}
			_enabled = value;
		}
		get { return _enabled; }
	}

	// Use this for initialization
	void Start()
	{
		// GetComponentInParent also searches this object itself before its parents.
		EventTrigger trigger = GetComponentInParent<EventTrigger>();

		EventTrigger.Entry drag = new EventTrigger.Entry();
		drag.eventID = EventTriggerType.Drag;
		drag.callback.AddListener((eventData) => {
			OnDrag();
		});
		trigger.triggers.Add(drag);

		EventTrigger.Entry pointerDown = new EventTrigger.Entry();
		pointerDown.eventID = EventTriggerType.PointerDown;
		pointerDown.callback.AddListener((eventData) => {
			OnPointerDown();
		});
		trigger.triggers.Add(pointerDown);

		EventTrigger.Entry pointerEnter = new EventTrigger.Entry();
		pointerEnter.eventID = EventTriggerType.PointerEnter;
		pointerEnter.callback.AddListener((eventData) => {
			OnPointerEnter();
		});
		trigger.triggers.Add(pointerEnter);

		EventTrigger.Entry pointerExit = new EventTrigger.Entry();
		pointerExit.eventID = EventTriggerType.PointerExit;
		pointerExit.callback.AddListener((eventData) => {
			OnPointerExit();
		});
		trigger.triggers.Add(pointerExit);
	}

	void OnDrag()
	{
	}

	void OnPointerDown()
	{
		GameUI.inst.OnBuild(this, false);
	}

	/// <summary>
	/// This buffer is reused by every hover to receive the four world corners.
	/// </summary>
	Vector3[] corners = new Vector3[4];

	void OnPointerEnter()
	{
        RectTransform rect = GetComponent<RectTransform>();
        rect.GetWorldCorners( corners );
        // GetWorldCorners orders corners bottom-left, top-left, top-right, bottom-right, so this
        // is half the width added to the transform's x: a width of 100 at x=400 gives 450.
        float correctedCenterX = ( corners[2].x - corners[1].x ) / 2 + rect.transform.position.x;
        BuildInfoFloating.inst.PointAt( correctedCenterX );

        imActive = true;
	}

	void OnPointerExit()
	{
        BuildInfoFloating.inst.Hide();
        BuildInfoFloating.inst.CancelFlicker();
        imActive = false;
	}

	// Update is called once per frame
	void Update()
	{
        // Child 1 is reset to a -30 degree tilt each frame, then turned about its local up axis by
        // unscaledTime*45, so it spins 45 degrees per second even when time scale is zero.
        transform.GetChild(1).transform.rotation = Quaternion.Euler(-30.0f, 0, 0.0f);
        transform.GetChild(1).Rotate( Vector3.up, Time.unscaledTime * 45);
         
		if(Player.inst != null) {
			var building = buildingObject.GetComponent<Building>();
            bool needCost = false;
            // Only the first eight FreeResourceType values are checked. A resource counts as
            // missing only when the cost is positive and the stock is below it: cost 10 with 7
            // held gives -3.
            for (int i = 0; i < 8; ++i)
            {
                FreeResourceType type = (FreeResourceType)i;
                if (Player.inst.Resources.Get(type) - building.Cost.Get(type) < 0 && building.Cost.Get(type) > 0)
                    needCost = true;
            }

            // A button with no PreReq always passes this check; a second chamber of war is blocked
            // even when its prerequisite is met.
            var hasPrereq = PreReq == null || Player.inst.DoesAnyBuildingHaveUniqueName(PreReq.UniqueName);
            if( building.UniqueName == "chamberofwar" && Player.inst.DoesAnyBuildingHaveUniqueName("chamberofwar") ) {
                hasPrereq = false;
            }
            Enabled = hasPrereq && !needCost;

            // Only the hovered button goes on to write into the shared floating panel.
            if(imActive == false ) {
                return;
            }

            BuildInfoFloating.inst.costText.gameObject.SetActive(!building.Cost.IsEmpty());
			BuildInfoFloating.inst.description.text = buildingObject.GetComponent<Building>().Description;
			BuildInfoFloating.inst.cost.text = buildingObject.GetComponent<Building>().Cost.NeedCost(Player.inst.Resources, System.Environment.NewLine);
			BuildInfoFloating.inst.prereq.text = string.Empty;
			BuildInfoFloating.inst.costError.gameObject.SetActive(needCost);

			// hasPrereq can only be false when PreReq is set or in the chamber-of-war case, so
			// PreReq is non-null in the else branch.
			if(!hasPrereq)
			{
                if( building.UniqueName == "chamberofwar" && Player.inst.DoesAnyBuildingHaveUniqueName("chamberofwar") ) {
                    BuildInfoFloating.inst.prereq.text += "<color=green>Chamber of War\nalready exists.</color>";
                } else {
                    BuildInfoFloating.inst.prereq.text += "Requires:<color=red>\n" + PreReq.FriendlyName+"</color>";
                }
            }
        }
    }
}
