/*
 * Two-state button that swaps a yes image and a no image and raises OnToggle when its State is
 * set. InitTo sets the same state and images without raising the event.
 */
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class ResourceToggleButton : MonoBehaviour
{
    public Image yesImage;
    public Image noImage;
    public Button button;
    public UnityEvent OnToggle;

    bool buttonStateOn = true;
    public bool State
    {
        get
        {
            return buttonStateOn;
        }
        set
        {
            buttonStateOn = value;

            yesImage.gameObject.SetActive(buttonStateOn);
            noImage.gameObject.SetActive(!buttonStateOn);

            // Fires on every State assignment, whether from a click or from code.
            OnToggle.Invoke();
        }
    }

    void Awake()
    {
        button.onClick.AddListener(ButtonClick);
    }

    void ButtonClick()
    {
        State = !State;
        // The sound follows the new state: select when turned on, cancel when turned off.
        if (State)
            SfxSystem.PlayUiSelect();
        else
            SfxSystem.PlayUiCancel();
    }

    public void InitTo(bool v)
    {
        buttonStateOn = v;

        yesImage.gameObject.SetActive(buttonStateOn);
        noImage.gameObject.SetActive(!buttonStateOn);
    }
}
