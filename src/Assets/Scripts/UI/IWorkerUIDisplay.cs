using UnityEngine;

// Which buttons the worker panel shows for a building, and its custom button.
public interface IWorkerUIDisplay
{
	bool ShowCustomButton();
	bool ShowOpenClose();
	bool ShowDemolish();
	string CustomButtonTitle();
	string CustomButtonText();
	/// <summary>
	/// A null sprite hides the image on the worker panel.
	/// </summary>
	Sprite CustomButtonImage();
	void CustomButtonClicked();
}
