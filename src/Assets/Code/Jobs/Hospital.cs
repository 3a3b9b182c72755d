using UnityEngine;
using Assets.Code.Jobs;

// The hospital's (UniqueName "hospital") part: Building asks it for its jobs when it opens them, and it makes healers.
public class Hospital : MonoBehaviour {
    void OnAddJobs(Building b) {
        while (b.WorkersForFullYield > b.jobs.Count) {
            HealerJob job = new HealerJob(b);
            JobSystem.inst.AddNewJob(job);
            b.jobs.Add(job);
        }
    }
}
