namespace Assets.Code.Interface
{
	// A building that draws a terrain overlay while placed or selected.
	public interface IOverlayUser
	{
		/// <summary>
		/// Placing and selected are separate flags, so an overlay may show in either state, both or
		/// neither.
		/// </summary>
		bool OverlayWhenPlacing { get; }
		bool OverlayWhenSelected { get; }
		void DrawOverlay();
	}
}
