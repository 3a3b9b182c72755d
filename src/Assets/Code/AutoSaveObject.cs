/*
 * Saves the game automatically on season changes, at a chosen interval. Start registers for the
 * weather's season-change event, so the weather singleton must exist by then. Each change into
 * Summer counts as one year. The handler then decides from Type whether to call the save routine.
 * Every autosave resets the year counter.
 */
using UnityEngine;
using System;

public class AutoSave : MonoBehaviour
{
    public static AutoSave inst;

    public int YearCount;
    
    public AutoSaveType Type = AutoSaveType.Season;

    public enum AutoSaveType
    {
        Off,
        Season,
        OneYear,
        FiveYears,
        TenYears
    }

	public void Start ()
	{
        inst = this;
        Weather.inst.OnSeasonChange += OnOnSeasonChange;
	}

    public void SetAutoSaveInterval(AutoSaveType type)
    {
        // The count restarts so that a new interval is measured from the moment it is chosen.
        YearCount = 0;
        Type = type;
    }

    void OnOnSeasonChange(object sender, Weather.SeasonChangeArgs seasonChangeArgs)
    {
        // Only the change into Summer counts as a new year.
        bool isYear = seasonChangeArgs.season == Weather.Season.Summer;

        if(isYear)
        {
            YearCount++;
        }

        switch (Type)
        {
            case AutoSaveType.Off:
                break;
            case AutoSaveType.Season:
                RunAutoSave();
                break;
            case AutoSaveType.OneYear:
                if(isYear)
                {
                    RunAutoSave();
                }
                break;
            case AutoSaveType.FiveYears:
                // For example, after five summers the count reaches 5, the game saves, and
                // RunAutoSave sets the count back to 0 for the next cycle.
                if(YearCount == 5)
                {
                    RunAutoSave();
                }
                break;
            case AutoSaveType.TenYears:
                if(YearCount == 10)
                {
                    RunAutoSave();
                }
                break;
            default:
                break;
        }
    }

    void RunAutoSave()
    {
        LoadSave.AutoSave();
        // Every save resets the count, including the Season and OneYear saves.
        YearCount = 0;
    }
}
