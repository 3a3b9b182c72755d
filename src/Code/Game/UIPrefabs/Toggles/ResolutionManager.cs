/*
 * Fills a dropdown with every resolution the screen reports plus a final Custom entry, and applies
 * a chosen resolution or the fullscreen toggle at once with a UI sound. StoreResolutionInfo
 * records the current size, mode and refresh rate and syncs both controls; RestoreResolutionInfo
 * reapplies that record, so Store must run before it.
 */
using UnityEngine;
using TMPro;
using UnityEngine.UI;

/// <summary>
/// Dropdown UI Resolution Manager
/// </summary>
public class ResolutionManager : MonoBehaviour
{
	public TMP_Dropdown ResolutionDropdown;
	public Toggle FullscreenToggle;

	private int w;
	private int h;
	private int refreshrate;
	private bool fullscreen;

	void Start()
	{
		TMP_Dropdown.OptionDataList optionList = new TMP_Dropdown.OptionDataList();
	    // for list of all available resolutions
		foreach (var item in Screen.resolutions)
		{
			optionList.options.Add(new TMP_Dropdown.OptionData()
			{
				image = null,
				text = item.ToString()
			});
		}

		// add Custom as the last option
		optionList.options.Add(new TMP_Dropdown.OptionData()
		{
			image = null,
			text = "Custom"
		});
		ResolutionDropdown.ClearOptions();
		ResolutionDropdown.AddOptions(optionList.options);

		// set event listener to the onValueChanged() event
		ResolutionDropdown.onValueChanged.AddListener(ResolutionSelected);
		FullscreenToggle.onValueChanged.AddListener(FullscreenToggled);
	}

	public void ResolutionSelected(int idx)
	{
		// Choosing Custom, whose index equals resolutions.Length, changes nothing but still plays
		// the select sound.
		if (idx < Screen.resolutions.Length)
		{
			var res = Screen.resolutions[idx];
			Screen.SetResolution(res.width, res.height, Screen.fullScreen, res.refreshRate);
		}
		SfxSystem.PlayUiSelect();
	}

	public void FullscreenToggled(bool on) {
		Screen.fullScreen = on;
		if (on) {
			SfxSystem.PlayUiSelect();
		}
		else {
			SfxSystem.PlayUiCancel();
		}
	}

	public void StoreResolutionInfo()
	{
		w = Screen.width;
		h = Screen.height;
		fullscreen = Screen.fullScreen;
		refreshrate = Screen.currentResolution.refreshRate;
		FullscreenToggle.isOn = Screen.fullScreen;

	    // finding existing resolution
	    int currentResIdx = -1;
	    var availRes = Screen.resolutions;
	    var length = availRes.Length;
	    // When several entries share the current width and height, the last one wins, since each
	    // match overwrites the index.
	    for (int i = 0; i < length; ++i)
	    {
	      if (Screen.width == availRes[i].width && 
	          Screen.height == availRes[i].height)
	      {
	        currentResIdx = i;
	      }
	    }
	    if (currentResIdx != -1)
	    {
	      ResolutionDropdown.value = currentResIdx;
	    }  
	    else
	    {
	      // No match selects Custom: with 5 listed resolutions, value 5 is the Custom entry
	      // appended last in Start.
	      ResolutionDropdown.value = length;
	    }
	}

	public void RestoreResolutionInfo()
	{
		//sets the resolution back
		Screen.SetResolution(w, h, fullscreen, refreshrate);
	}
}
