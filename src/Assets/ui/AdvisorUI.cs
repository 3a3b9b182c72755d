/*
 * Runs an advisor panel with three slots, each holding a message, a sound and a read flag.
 * SetAdvisorMessage stores new text for a slot and marks it unread; Show opens the panel with
 * previews for unread slots; clicking an advisor displays its text, plays its sound and marks it
 * read. While active, Update pins the panel above the player's keep on screen and hides it when
 * that point leaves the UI rect.
 */
using UnityEngine;
using UnityEngine.UI;
using TMPro;

public class AdvisorUI : MonoBehaviour
{
    public static AdvisorUI inst;

    public GameObject message;
    public TextMeshProUGUI messageTxt;

    public GameObject[] messagePreview;
    public GameObject[] dialogArrows;

    /// <summary>
    /// Starting as read means no preview appears until a message is set for that slot.
    /// </summary>
    bool[] read = new bool[] { true, true, true };
    string[] messages = new string[3];
    string[] sounds = new string[3];

    int activeAdvisor = -1;

    void Awake()
    {
        inst = this;
        // Deactivating the GameObject also stops its Update until Show reactivates it.
        this.gameObject.SetActive(false);

        for (int i=0;i<messages.Length;i++)
        {
            messages[i] = "日安，陛下。";
        }
    }

    public static void SetAdvisorMessage(int idx, string message, string sound)
    {
        // A slot currently open is left untouched, so the text being read is not replaced or
        // flagged unread.
        if (idx != inst.activeAdvisor)
        {
            inst.messages[idx] = message;
            inst.read[idx] = false;
            inst.sounds[idx] = sound;
        }
    }

    public static void Show()
    {
        inst.activeAdvisor = -1;

        // The open sound plays only on a hidden-to-shown transition, not when Show is called while
        // already open.
        if (!inst.gameObject.activeSelf)
        {
            SfxSystem.inst.PlayFromBank("AdvisorUIOpen",
                    Camera.main.transform.position);
        }

        inst.gameObject.SetActive(true);
        inst.message.SetActive(false);
        // The loop bound comes from dialogArrows but also indexes messagePreview, so both arrays
        // need at least that many entries.
        for (int i = 0; i < inst.dialogArrows.Length; i++)
        {
            inst.dialogArrows[i].SetActive(false);
            inst.messagePreview[i].SetActive(!inst.read[i]);
        }
        GameUI.inst.workerUI.SetVisible(false);
    }

    public static void Hide()
    {
        inst.activeAdvisor = -1;
        inst.message.SetActive(false);

        if (inst.gameObject.activeSelf)
        {
            SfxSystem.inst.PlayFromBank("AdvisorUIClose",
                    Camera.main.transform.position);
        }

        inst.gameObject.SetActive(false);

        for (int i = 0; i < inst.dialogArrows.Length; i++)
        {
            inst.dialogArrows[i].SetActive(false);
            inst.messagePreview[i].SetActive(false);
        }
    }

    public void OnAdvisorClicked(int idx)
    {
        // Clicking the open advisor again neither replays its sound nor resets the arrows.
        if (activeAdvisor == idx)
            return;

        for (int i = 0; i < 3; i++)
            dialogArrows[i].SetActive(false);

        read[idx] = true;
        activeAdvisor = idx;
        message.SetActive(true);
        messageTxt.text = messages[idx];

        SfxSystem.inst.PlayFromBank(sounds[idx],
                    Camera.main.transform.position);

        inst.messagePreview[idx].SetActive(false);
        dialogArrows[idx].SetActive(true);
    }

    void Update()
    {
        var keep = Player.inst.keep;

        Building building = null;

        if (keep)
            building = keep.GetComponent<Building>();

        if (building)
        {
            // Anchors to the keep's position offset by half of building.size.xz() and one unit up,
            // converted into GameUI's rect space.
            Vector3 pos = building.transform.position + building.size.xz() * 0.5f
                + new Vector3(0f, 1f, 0f);
            Vector2 screenPos = Mathff.WorldPosToScreen(pos, GameUI.inst.rectT);
            GetComponent<RectTransform>().anchoredPosition = screenPos;

            // Hide deactivates the panel, so this tracking stops until Show is called again.
            if (!GameUI.inst.rectT.rect.Contains(screenPos))
            {
                Hide();
            }
        }
    }
}
