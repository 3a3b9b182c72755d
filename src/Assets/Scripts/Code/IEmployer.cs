using UnityEngine;

// Whatever offers a job: where its worker stands, whether it is open, the skill it trains.
public interface IEmployer
{
	Vector3 GetPositionForPerson(Villager p);
	string GetUsedSkill();
	bool IsOpen();
	void OnAssigned(Villager p);
	void OnUnAssigned();
}
