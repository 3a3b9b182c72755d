/*
 * Base for windows that pop in. SetVisible shows or hides the object and resets scale and time to
 * zero. Each Update runs the subclass's UpdateInternal, then scales the window along GameUI's
 * scale-in curve.
 */
using UnityEngine;
using UnityEngine.UI;

public class UIWindowBase : MonoBehaviour
{
	protected RectTransform rectT;

	protected float time;

	private void Awake()
	{
		rectT = GetComponent<RectTransform>();
	}

	private void Start()
	{
		StartInternal();
	}

	public void SetVisible(bool v)
	{
		if (!v)
		{
			base.gameObject.SetActive(value: false);
		}
		else
		{
			base.gameObject.SetActive(value: true);
		}
		time = 0f;
		if (!rectT)
		{
			rectT = GetComponent<RectTransform>();
		}
		rectT.localScale = Vector3.zero;
	}

	public void Close()
	{
		SfxSystem.inst.PlayFromBank("ui_Window_Close", Camera.main.transform.position);
		SetVisible(v: false);
	}

	public virtual void StartInternal()
	{
	}

	public virtual void UpdateInternal(float dt)
	{
	}

	private void Update()
	{
		UpdateInternal(Time.unscaledDeltaTime);
		// Unscaled time at six per second reaches the clamp of 1 in about a sixth of a second,
		// even while game time is paused.
		time += Time.unscaledDeltaTime * 6f;
		if (time > 1f)
		{
			time = 1f;
		}
		float scale = GameUI.inst.scaleInCurve.Evaluate(time);
		rectT.localScale = new Vector3(scale, scale, scale);
	}
}
