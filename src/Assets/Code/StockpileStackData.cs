using System.Collections.Generic;

// One stack place of a stockpile: a Stack per resource type (null where none), and the type it holds now.
public class StockpileStackData
{
	public List<Stack> stack = new List<Stack>(8);
	public FreeResourceType Type = FreeResourceType.None;
}
