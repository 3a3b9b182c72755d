/*
 * Flags whether the pointer is over this element and keeps each enabled hook in the static hooks
 * list, adding it on enable and removing it on disable, next to its toolTipText.
 */
using UnityEngine;
using UnityEngine.EventSystems;
using System.Collections.Generic;
using TMPro;

public class TooltipHook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
{
    internal bool isOver;

    public string toolTipText = "missing tip";

    // hidden from inspector
    public static List<TooltipHook> hooks = new List<TooltipHook>();

    public void OnPointerEnter(PointerEventData eventData)
    {
        isOver = true;
    }

    public void OnPointerExit(PointerEventData eventData)
    {
        isOver = false;
    }

    void OnEnable()
    {
        hooks.Add(this);
    }

    void OnDisable()
    {
        hooks.Remove(this);
    }


}
