/*
 * Declares what a residence reports about residents, free and total slots, happiness and tax, and
 * how villagers move in and out.
 */
using System.Collections.Generic;
using UnityEngine;

// A home villagers live in.
public interface IResidence
{
	int GetHappiness();
	bool Open();
	Vector3 GetPositionForPerson(Villager person);
	List<Villager> GetResidents();
	void AddResident(Villager person);
	void RemoveResident(Villager person);
	float GetEstimatedTaxYield();
	int GetAvailableResidentialSlots();
	int GetTotalResidentialSlots();
	bool HasHopeAccess();
}
