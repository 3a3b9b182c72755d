using UnityEngine;
using DG.Tweening;
using Assets.Code;

/// <summary>
/// Unity creates and drives this component; the constructor does no setup.
/// </summary>
public class BuildersGuild : MonoBehaviour {
	public BuildersGuild() {
	}

	void Start () {
	}

	void OnAddJobs(Building b){
	}

	// Update is called once per frame
	void Update () {
	}
}
