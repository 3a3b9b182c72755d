using Assets.Code;

namespace Assets.Code.Interface
{
	// A store whose accepted resources the player toggles (a count > 0 means accepted).
	public interface IResourceFilterable
	{
		/// <summary>
		/// Zero or less for a resource means the store refuses it.
		/// </summary>
		ResourceAmount ResourceFilter { get; set; }
	}
}
