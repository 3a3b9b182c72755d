/*
 * Runs a floating build-info window, reached through the static inst, that can be pointed at a
 * horizontal position, hidden after a short delay and made to pulse its cost error text. Hiding
 * and flickering both run in Update on unscaled time, so they keep going while the game is paused.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

public class BuildInfoFloating : MonoBehaviour
{
    public GameObject window;
    public TextMeshProUGUI prereq;
    public TextMeshProUGUI description;

    public TextMeshProUGUI costText;
    public TextMeshProUGUI cost;
    public TextMeshProUGUI costError;

    public Text wood;
    public Text stone;
    public Text gold;

    public static BuildInfoFloating inst;

    Timer hideTimer;
    bool showing = false;

    public Color flickerBase = new Color(1, 0, 0);
    public Color flickerHighlight = new Color(1, 1, 1);
    public float flickerSpeed = 0.1f;

    private enum FlickerState
    {
        FadeOut,
        FadeIn,
        Nothing,
    }
    private FlickerState flickerState = FlickerState.Nothing;
    public int flickerCountMax = 0;
    int flickerCount = 0;
    float flickerAmount = 0;

    Vector3[] corners = new Vector3[4];

    void Awake()
    {
        inst = this;
    }

    // Use this for initialization
    void Start()
    {
        GetComponent<CanvasRenderer>().SetAlpha(0);
        // Hide starts this 0.5 second timer, and when it fires Update deactivates the window.
        hideTimer = new Timer(0.5f);
    }

    public void PointAt(float posX)
    {
        // Pointing at a new spot cancels any pending delayed hide, so moving between build buttons
        // keeps the window open.
        hideTimer.Reset();
        hideTimer.Enabled = false;


        // The window's x is set to posX. The rest of its position comes from the current position
        // through yz().
        window.transform.position = window.transform.position.yz() + new Vector3(posX, 0, 0);

        window.SetActive(true);
    }

    public void FlickerCostError()
    {
        // Queues flickerCountMax pulses. Each pass through the Nothing state starts one pulse and
        // uses up one count.
        flickerCount = flickerCountMax;
        flickerState = FlickerState.Nothing;
    }

    public void CancelFlicker()
    {
        costError.color = flickerBase;

        flickerCount = 0;
        flickerAmount = 0;

        flickerState = FlickerState.Nothing;
    }

    void Update()
    {
        if (hideTimer.Update(Time.unscaledDeltaTime))
        {
            window.SetActive(false);
        }

        // Each pulse fades the error colour from flickerBase to flickerHighlight and back. With
        // flickerSpeed 0.1 each half takes about 10 unscaled seconds. Color.Lerp clamps its
        // factor, so overshooting past 0 or 1 does not push the colour beyond either end.
        switch (flickerState)
        {
            case FlickerState.Nothing:
                {
                    if (flickerCount > 0)
                    {
                        flickerState = FlickerState.FadeOut;
                        flickerCount--;
                    }
                }
                break;
            case FlickerState.FadeOut:
                {
                    flickerAmount += Time.unscaledDeltaTime * flickerSpeed;
                    costError.color = Color.Lerp(flickerBase, flickerHighlight, flickerAmount);
                    if (flickerAmount >= 1)
                    {
                        flickerState = FlickerState.FadeIn;
                    }
                }
                break;
            case FlickerState.FadeIn:
                {
                    flickerAmount -= Time.unscaledDeltaTime * flickerSpeed;
                    costError.color = Color.Lerp(flickerBase, flickerHighlight, flickerAmount);
                    if (flickerAmount <= 0)
                    {
                        flickerState = FlickerState.Nothing;
                    }
                }
                break;
        }
    }

    public void Hide()
    {
        hideTimer.Enabled = true;
    }

    public void HideInstant()
    {
        window.SetActive(false);
    }
}
