/*
 * Fills the output panel each frame from the IOutputInfo component on the top structure of the
 * selected cell: title, number, unit, an optional error banner, a staffing or closed warning, and
 * an explanation that also drives the tile sub-panel. ShouldShow does the same lookup so a caller
 * can decide whether to show the panel at all. Nothing is updated while no cell is selected or the
 * structure has no IOutputInfo.
 */
using TMPro;
using UnityEngine;

public class OutputUI : MonoBehaviour {
    public TextMeshProUGUI title;
    public TextMeshProUGUI num;
    public TextMeshProUGUI explanation;
    public TextMeshProUGUI warning;
    public TextMeshProUGUI unit;

    public TextMeshProUGUI errorText;
    public RectTransform errorUI;

    public Assets.OutputTileUI OutputTileUi;

    void Start() {
	}

    public bool ShouldShow()
    {
        var selected = GameUI.inst.GetCellSelected();
        if (selected == null)
            return false;

        Building s = selected.TopStructure;
        if (s != null)
        {
            IOutputInfo info = s.GetComponent<IOutputInfo>();
            if (info != null)
            {
                return true;
            }
        }

        return false;
    }
    
    // Update is called once per frame
    void Update() {
        var selected = GameUI.inst.GetCellSelected();
        if (selected == null)
            return;

        Building s = selected.TopStructure;
        if (s != null) {
            IOutputInfo info = s.GetComponent<IOutputInfo>();
            if (info != null){
                title.text = info.GetTitle();
                num.text = info.GetNum();
                unit.text = info.GetUnit();

                string error = info.GetError();
                // A null error hides the banner; any other string, empty included, shows it.
                if (error != null) {
                    errorUI.gameObject.SetActive(true);
                    errorText.text = error;
                } else {
                    errorUI.gameObject.SetActive(false);
                }

                // Below full staffing, an open building shows the staffing message only if info
                // allows it, and a closed one shows "Closed!". At full staffing the warning is
                // empty.
                if (s.GetWorkerPercent() < 1) {
                    if (s.IsOpen()) {
                        warning.text = info.ShowStaffDeficiencyMessage() ? "Not fully staffed!" : string.Empty;
                    }else{
                        warning.text = "Closed!";
                    }
                } else {
                    warning.text = "";
                }

                // The tile UI is reset before GetExplanation receives it, and its Show() result is
                // read only after that call to decide whether it is visible.
                OutputTileUi.Reset();

                explanation.text = info.GetExplanation(OutputTileUi);
                OutputTileUi.gameObject.SetActive(OutputTileUi.Show());
            }
        }
    }

    public void UpdateForNewSelection()
    {
    }

}
