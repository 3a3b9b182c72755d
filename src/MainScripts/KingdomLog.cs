/*
 * Keeps a short on-screen log of kingdom messages using a fixed pool of entry objects under
 * Content. Each accepted message overwrites the first child, moves it to the end, shows it in a
 * status color and fades it to one of two alternating base colors. A list of records, whose timers
 * count down in unscaled time, throttles repeated ids. Update hides the panel while that list is
 * empty, and Reset clears both the records and the pooled entries.
 */
using UnityEngine;
using UnityEngine.UI;
using System.Collections.Generic;
using DG.Tweening;

public class KingdomLog : MonoBehaviour {
	List<LogEntry> log = new List<LogEntry>(20);

    public GameObject Container;
    public Scrollbar VerticalScrollBar;
    public GameObject NewEntryPrefab;
    public GameObject Content;

    public Color BaseColor  = new Color(0f,0f,0f,200f);
    public Color BaseColor2 = new Color(0f,0f,0f,200f);

    public Color NeutralColor = new Color(0f,0f,0f,200f);
    public Color WarningColor = new Color(0f,0f,0f,200f);


    float currY;
    bool alternateColor;
    SlideAnim animator;
    public static KingdomLog inst;

    float normalTextSize;
    public float titleTextPtSize;

    // Use this for initialization
    void Start () {
        animator = GetComponent<SlideAnim>();

        float y = 0;

        //precache a bunch of log entries.
        for(int i = 0; i < 10; ++i) {
            var entry = GameObject.Instantiate(NewEntryPrefab);

            var text = entry.GetComponentInChildren<TMPro.TextMeshProUGUI>();
            text.text = string.Empty;

            normalTextSize = text.fontSize;

            entry.transform.SetParent(Content.transform, false);
        }
        VerticalScrollBar.value = 0;
        // Disabling the prefab afterwards leaves the copies already made active.
        NewEntryPrefab.SetActive(false);

        inst = this;
    }

    class LogEntry
    {
        public string text;
        public string id;
        public float Timer;
        public Color color;

        public LogEntry(string i, string t, Color c) {
            id = i;
            text = t;
            color = c;
        }
    }
    
    public enum LogStatus
    {
        Neutral,
        Warning,
    }

    // Update is called once per frame
    void Update () {
        float dt = Time.unscaledDeltaTime;

        for(int i = 0; i < log.Count; ++i)
        {
            log[i].Timer -= dt;
        }

        if(log.Count <= 0) {
            SetVisible(false);
        }
    }

    public void Reset() {
        // There is nothing to clear when no message has been logged since the last reset.
        if (log.Count == 0)
        {
            return;
        }

        foreach (var child in Content.transform) {
			var text = ((Transform) child).GetComponent<KingdomLogEntry>().GetComponentInChildren<TMPro.TextMeshProUGUI>();
			text.text = string.Empty;
			((Transform) child).GetComponent<KingdomLogEntry>().GetComponent<Image>().color = BaseColor;
        }
        log.Clear();

        SetVisibleInstant(false);
    }

    public static void TryLog(string id, string message, LogStatus status, float interval = 20.0f, object target = null, bool title = false) {
        if (!inst)
        {
            return; //come back later.
        }

        for(int i = 0; i < inst.log.Count; ++i)
        {
            // Timers start at 0 and go negative, so an id is refused for interval seconds. For
            // example, an entry logged 5 s ago has Timer -5, which is above -20, so a repeat is
            // dropped.
            if(inst.log[i].id == id && inst.log[i].Timer > -interval)
            {
                
                Debug.Log("KingdomLog " + id + " failed due to interval not expired");
                return;
            }
        }

        Color cl = inst.NeutralColor;
        if(status == LogStatus.Warning) {
            cl = inst.WarningColor;
        } 

        inst.log.Add(new LogEntry(id, message, cl));

        if(inst.log.Count > 0) {
            SetVisible(true);
        }

		inst.VerticalScrollBar.value = 1;
		inst.VerticalScrollBar.value = 0;

		// Reuses the child that was filled longest ago.
		var entryTransform = inst.Content.transform.GetChild(0);
	    var entry = entryTransform.GetComponent<KingdomLogEntry>();
	    entry.Reset();

		var text = entry.GetComponentInChildren<TMPro.TextMeshProUGUI>();
        text.text = message;
        text.fontSize = title ? inst.titleTextPtSize : inst.normalTextSize;
        var image = entry.GetComponent<Image>();
		image.color = cl;

        Sequence seq = DOTween.Sequence();
        // Runs on unscaled time so the fade completes while paused: three seconds in the status
        // color, then one second to the base color.
        seq.SetUpdate(true);
		seq.AppendInterval(3.0f);
        if(inst.alternateColor) {
			seq.Append(image.DOColor(inst.BaseColor, 1.0f).SetUpdate(true));
		} else {
			seq.Append(image.DOColor(inst.BaseColor2, 1.0f).SetUpdate(true));
		}

		// Detaching and reattaching makes it the last sibling, so the pool rotates in order.
		entryTransform.transform.SetParent(null);
		entryTransform.transform.SetParent(inst.Content.transform);

		if(target is Vector3)
		{
			entry.SetLookTarget((Vector3) target);
		}

		// The second test uses Unity's object truth check, which skips destroyed GameObjects.
		if(target is GameObject && (target as GameObject))
		{
			entry.SetLookTarget((GameObject)target);
		}

        inst.alternateColor = !inst.alternateColor;
    }

    public static void SetVisible(bool v) {
        inst.animator.Play(v ? SlideAnim.PlayMode.FORWARD : SlideAnim.PlayMode.BACKWARDS);
    }

    public static void SetVisibleInstant(bool v) {
        inst.animator.SetInstant(v ? SlideAnim.PlayMode.FORWARD : SlideAnim.PlayMode.BACKWARDS);
    }
}
