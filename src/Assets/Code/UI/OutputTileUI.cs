/*
 * Shows a row of building-info icons. Each icon pairs an OnOffElement, whose State shows a
 * positive or negative result, with a tooltip text. Reset hides every icon and marks the tile as
 * unused. Each ShowCategory call turns on one icon, sets its state and text, and marks the tile as
 * in use. Show reports whether anything has been shown since the last Reset. A caller clears the
 * tile with Reset before filling it again.
 */
using System;
using UnityEngine;

namespace Assets
{
    public class OutputTileUI : MonoBehaviour
    {
        /// <summary>
        /// Each value maps to exactly one element field and one tooltip field in ShowCategory. A
        /// new category needs a new value, both fields and a new case.
        /// </summary>
        public enum InfoTileUiCategory
        {
            House,
            Tavern,
            Church,
            Well,
            Road,
            Food,
            Charcoal,
            CharcoalMaker,
            Blacksmith,
            TownCenter,
            Quarry,
            Water,
            Library
        }

        public OnOffElement house;
        public OnOffElement tavern;
        public OnOffElement church;
        public OnOffElement well;
        public OnOffElement road;
        public OnOffElement food;
        public OnOffElement charcoal;
        public OnOffElement charcoalMaker;
        public OnOffElement blacksmith;
        public OnOffElement townCenter;
        public OnOffElement quarry;
        public OnOffElement water;
        public OnOffElement library;

        public TooltipHook houseTt;
        public TooltipHook tavernTt;
        public TooltipHook churchTt;
        public TooltipHook wellTt;
        public TooltipHook roadTt;
        public TooltipHook foodTt;
        public TooltipHook charcoalTt;
        public TooltipHook charcoalMakerTt;
        public TooltipHook blacksmithTt;
        public TooltipHook townCenterTt;
        public TooltipHook quarryTt;
        public TooltipHook waterTt;
        public TooltipHook libraryTt;

        /// <summary>
        /// Set by ShowCategory, cleared by Reset and read by Show.
        /// </summary>
        bool inUse;

        /// <summary>
        /// Hides every element but leaves the tooltip texts as they are. Later calls overwrite
        /// them.
        /// </summary>
        public void Reset()
        {
            house.gameObject.SetActive(false);
            tavern.gameObject.SetActive(false);
            church.gameObject.SetActive(false);
            well.gameObject.SetActive(false);
            road.gameObject.SetActive(false);
            food.gameObject.SetActive(false);
            charcoal.gameObject.SetActive(false);
            charcoalMaker.gameObject.SetActive(false);
            blacksmith.gameObject.SetActive(false);
            townCenter.gameObject.SetActive(false);
            quarry.gameObject.SetActive(false);
            water.gameObject.SetActive(false);
            library.gameObject.SetActive(false);

            inUse = false;
        }

        /// <summary>
        /// Only the chosen element is changed. Other visible elements stay on, so several
        /// categories can be shown at once.
        /// </summary>
        public void ShowCategory(InfoTileUiCategory category, bool positive, string text)
        {
            inUse = true;

            OnOffElement element;
            TooltipHook tooltip;

            switch (category)
            {
                case InfoTileUiCategory.House:
                    element = house;
                    tooltip = houseTt;
                    break;
                case InfoTileUiCategory.Tavern:
                    element = tavern;
                    tooltip = tavernTt;
                    break;
                case InfoTileUiCategory.Church:
                    element = church;
                    tooltip = churchTt;
                    break;
                case InfoTileUiCategory.Well:
                    element = well;
                    tooltip = wellTt;
                    break;
                case InfoTileUiCategory.Road:
                    element = road;
                    tooltip = roadTt;
                    break;
                case InfoTileUiCategory.Food:
                    element = food;
                    tooltip = foodTt;
                    break;
                case InfoTileUiCategory.Charcoal:
                    element = charcoal;
                    tooltip = charcoalTt;
                    break;
                case InfoTileUiCategory.CharcoalMaker:
                    element = charcoalMaker;
                    tooltip = charcoalMakerTt;
                    break;
                case InfoTileUiCategory.Blacksmith:
                    element = blacksmith;
                    tooltip = blacksmithTt;
                    break;
                case InfoTileUiCategory.TownCenter:
                    element = townCenter;
                    tooltip = townCenterTt;
                    break;
                case InfoTileUiCategory.Quarry:
                    element = quarry;
                    tooltip = quarryTt;
                    break;
                case InfoTileUiCategory.Water:
                    element = water;
                    tooltip = waterTt;
                    break;
                case InfoTileUiCategory.Library:
                    element = library;
                    tooltip = libraryTt;
                    break;
                default:
                    // The category argument is an enum, so this is reached only by a cast value
                    // that has no case.
                    throw new ArgumentOutOfRangeException("category", category, null);
            }

            element.gameObject.SetActive(true);
            element.State = positive;
            tooltip.toolTipText = text;
        }

        /// <summary>
        /// True once any category has been shown since the last Reset.
        /// </summary>
        public bool Show()
        {
            return inUse;
        }
    }
}
