// What the output panel shows for the selected building.
public interface IOutputInfo
{
	string GetTitle();
	string GetNum();
	string GetUnit();
	string GetError();
	string GetExplanation(Assets.OutputTileUI tileOutput);
	bool ShowStaffDeficiencyMessage();
}
