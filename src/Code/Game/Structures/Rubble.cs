/*
 * Supplies the worker UI for rubble: demolish is shown, the custom and open/close buttons are
 * hidden, and the custom button returns fixed title and text strings with no image.
 */
using Assets.Code;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

public class Rubble : MonoBehaviour, IWorkerUIDisplay {
	public Rubble() {}

	public string CustomButtonTitle()
	{
		return "title";
	}

	public string CustomButtonText()
	{
		return "text";
	}

	public Sprite CustomButtonImage()
	{
		return null;
	}

	public void CustomButtonClicked()
	{
	}

	public bool ShowCustomButton()
	{
		return false;
	}

	public bool ShowDemolish()
	{
		return true;
	}

	public bool ShowOpenClose()
	{
		return false;
	}
	// Use this for initialization
	void Start () {
	
	}
	
	// Update is called once per frame
	void Update () {
	
	}
}
