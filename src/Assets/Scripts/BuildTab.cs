/*
 * A single build-menu tab that holds a panel of building buttons. AddButton clones the button
 * prefab, fills it from a building prefab, copies the building's model into it and places it in a
 * left-to-right grid, using currX and currY as a running cursor that wraps to a new row.
 * CenterButtons can shift every button sideways afterwards. Setting Visible shows or hides the
 * panel, and pointer-down asks the parent BuildUI to make this tab the active one.
 */
using UnityEngine;
using UnityEngine.UI;

public class BuildTab : MonoBehaviour
{
    public BuildingCostUpdater buttonPrefab;
    private Vector2 buttonSize;
    private Vector2 tabSize;
    private int count;
    public string title;

    public Transform ButtonPanel;
    public Transform TabButton;

    int buttonPaddingX = 3;
    int buttonPaddingY = 3;
    Color activeColor = new Color(0.0f, 0.0f, 0.0f, 0.929f);
    Color inactiveColor = new Color(0.0f, 0.0f, 0.0f, 0.5f);
    /// <summary>
    /// The layout cursor starts 5 in from the left and 5 down; y grows more negative with each new
    /// row.
    /// </summary>
    int currX = 5;
    int currY = -5;

    void Start()
    {
    }

	void OnPointerDown()
	{
        BuildInfoFloating.inst.HideInstant();
		transform.parent.gameObject.GetComponent<BuildUI>().SetTabActive(this);
	}

	/// <summary>
	/// The keep button is found by name, which AddButton sets from UniqueName. It is hidden while
	/// any keep exists and shown otherwise, checked only when Visible is set.
	/// </summary>
	public bool Visible
	{
		set
		{
			ButtonPanel.gameObject.SetActive(value);

            for (int i = 0; i < ButtonPanel.transform.childCount; i++)
            {
                var child = ButtonPanel.GetChild(i).GetComponent<RectTransform>();
                if(child.name == "keep") {
                    if(Player.inst.DoesAnyBuildingHaveUniqueName("keep")) {
                        child.gameObject.SetActive(false);
                    } else {
                        child.gameObject.SetActive(true);
                    }
                }
            }
		}
	}

    public void CenterButtons()
	{
        // Center
        float buttonWidth = (ButtonPanel.GetChild(0).GetComponent<RectTransform>().sizeDelta.x + buttonPaddingX) * ButtonPanel.childCount - buttonPaddingX;
		// This assumes all buttons form one row inside a fixed width of 1200 and takes the width
		// from the first child, so the panel needs at least one child. For five 100-wide buttons:
		// (103*5)-3=512, so extra=(1200-512)/2-5=339.
		float width = 1200;
        float extra = (width - buttonWidth)/2 - 5; // the row starts 5 in (currX)
        for (int i = 0; i < ButtonPanel.transform.childCount; i++)
        {
            var child = ButtonPanel.GetChild(i).GetComponent<RectTransform>();
            var pos = child.localPosition;
            pos.x += extra;
            child.localPosition = pos;
        }
	}

	public void AddButton(Building prefab, Building preReq, Vector3 scaleMod)
	{

		// Both sizes are re-read on every call, so a resized panel or prefab affects the next
		// button placed.
		tabSize = ButtonPanel.GetComponent<RectTransform>().rect.size;
		buttonSize = buttonPrefab.GetComponent<RectTransform>().rect.size;

        BuildingCostUpdater newButton;

        newButton = Instantiate(buttonPrefab);

        newButton.buildingObject = prefab.gameObject;
        newButton.transform.Find("title").GetComponent<TMPro.TextMeshProUGUI>().text = prefab.FriendlyName;
		newButton.name = prefab.UniqueName;
        newButton.PreReq = preReq;


        // create building model inside of button
		Transform modelSource;
        // A dedicated DisplayModel is used if one is set; otherwise the first child under "Offset"
        // is copied.
        if( prefab.DisplayModel ) {
            modelSource = prefab.DisplayModel.transform;
        } else {
            modelSource = prefab.transform.Find("Offset").GetChild(0);
        }

        var model = Instantiate(modelSource);
		model.transform.localScale = scaleMod*1.25f; 

		int uiLayer = LayerMask.NameToLayer("UI");
		// The copied model is moved onto the UI layer so it renders with the button rather than
		// the world.
		Util.SetLayers(model.gameObject, uiLayer);

		model.SetParent(newButton.transform.Find("modelDisplay"), false);

		var meshes = model.GetComponentsInChildren<MeshRenderer>();

		foreach(MeshRenderer m in meshes)
		{
            m.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            m.receiveShadows = false;
            // Accessing m.material gives each renderer its own material instance. The height
            // limits are set to the float extremes and _WallProgress to 1 only on this preview
            // copy.
            if(m.material.shader.name == "Custom/Building" ) {
                m.material.SetFloat("_MinHeight", float.MinValue );
                m.material.SetFloat("_MaxHeight", float.MaxValue );
                m.material.SetFloat("_WallProgress", 1);
            }
		}

        // position building buttons
		if(currX + buttonSize.x > tabSize.x) 
		{
			// Wraps when the next button would overflow: with a 600-wide panel and 100-wide
			// buttons, the sixth would start at 520, and 620>600 moves it to x=5 on the next row.
			currX = 5;
			currY += -(int)(buttonSize.y + buttonPaddingY);
		} 

		// anchoredPosition is a Vector2, so the z of 10 is dropped.
		newButton.GetComponent<RectTransform>().anchoredPosition = new Vector3(currX, currY, 10 );
		newButton.transform.SetParent(ButtonPanel, false);
		currX += (int)(buttonSize.x + buttonPaddingX);

		count++;
	}

    void Update()
    {
    }
}
