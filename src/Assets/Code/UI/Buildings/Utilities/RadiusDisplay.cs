using UnityEngine;

public class RadiusDisplay : MonoBehaviour
{
	public Vector3 middle = new Vector3(0.5f, .25f, 0.5f);

	public float Radius = 5f;

	LineRenderer lineRenderer;

	Building b;

	void Start ()
	{
		lineRenderer = GetComponent<LineRenderer>();
		lineRenderer.useWorldSpace = false;
		UpdateRadius();

		// Circle is built once, then hidden until the selection shows it.
		lineRenderer.enabled = false;
	}

	public void UpdateRadius ()
	{
		if (! lineRenderer)
		{
			lineRenderer = GetComponent<LineRenderer>();
		}

		// Circle drawn with 32 segments around middle, in local space.
		Util.SetCircle(lineRenderer, middle, Radius, 32);
	}

	void SetupReferences()
	{
		if (! b)
		{
			b = GetComponent<Building>();
		}

		if (! lineRenderer)
		{
			lineRenderer = GetComponent<LineRenderer>();
		}
	}

	//INTERFACE
	void OnSelectionChanged ()
	{
		SetupReferences();

		//don't display anything if nothing is selected (i.e. cell is null)
		Cell c = GameUI.inst.GetCellSelected();

		if (c != null)
		{
			//display the radius if it is a placement or if this particular radius is selected
			lineRenderer.enabled = !b.IsPlaced() || b.GetCell() == c;
		}
		else
		{
			//turn off if no cells are selected
			lineRenderer.enabled = false;
		}
	}

	internal bool InRadius(Vector3 pos, float r)
	{
		// True when the two circles overlap: the centre distance, measured in 3D from the offset
		// middle, is under the sum of radii.
		float dist = Vector3.Distance (transform.position + middle, pos);
		return dist < r + Radius;
	}
}
