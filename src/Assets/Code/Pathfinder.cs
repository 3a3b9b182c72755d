using System.Collections.Generic;
using Priority_Queue;
using UnityEngine;

// A* search over the world's cells: blocked cells are never entered, each step into a cell costs that cell's
// extra cost (times 1.414 on a diagonal); diagonals never cut the corner of a blocked cell.
public class Pathfinder
{
    public static Pathfinder inst = new Pathfinder();

    public delegate bool blocksPathTest(Cell cell);
    public delegate int applyExtraCost(Cell cell);

    int width;
    float[] cost;
    Cell[] from;
    SimplePriorityQueue<Cell> open = new SimplePriorityQueue<Cell>();

    public void InitGrid(int width, int height)
    {
        this.width = width;
        cost = new float[width * height];
        from = new Cell[width * height];
    }

    // Fills path with the cell centers from start's cell to end's, the last point being end itself; empty if unreachable.
    public void FindPath(Vector3 start, Vector3 end, ref List<Vector3> path, blocksPathTest blocks, applyExtraCost extraCost, bool doDiagonal)
    {
        path.Clear();
        Cell s = World.inst.GetCellData(start), e = World.inst.GetCellData(end);
        if (s == null || e == null)
            return;
        for (int i = 0; i < cost.Length; i++)
            cost[i] = float.MaxValue;
        open.Clear();
        cost[s.z * width + s.x] = 0f;
        open.Enqueue(s, 0f);
        while (open.Count > 0)
        {
            Cell c = open.Dequeue();
            if (c == e)
            {
                for (; c != s; c = from[c.z * width + c.x])
                    path.Insert(0, c.Center);
                path.Insert(0, s.Center);
                path[path.Count - 1] = end;
                return;
            }
            for (int dx = -1; dx <= 1; dx++)
            {
                for (int dz = -1; dz <= 1; dz++)
                {
                    bool diagonal = dx != 0 && dz != 0;
                    if ((dx == 0 && dz == 0) || (diagonal && !doDiagonal))
                        continue;
                    Cell n = World.inst.GetCellData(c.x + dx, c.z + dz);
                    if (n == null || blocks(n) || (diagonal && (blocks(World.inst.GetCellData(c.x + dx, c.z)) || blocks(World.inst.GetCellData(c.x, c.z + dz)))))
                        continue;
                    float g = cost[c.z * width + c.x] + extraCost(n) * (diagonal ? 1.41421f : 1f);
                    int ni = n.z * width + n.x;
                    if (g >= cost[ni])
                        continue;
                    cost[ni] = g;
                    from[ni] = c;
                    float f = g + Vector3.Distance(n.Center, e.Center);
                    if (!open.TryUpdatePriority(n, f))
                        open.Enqueue(n, f);
                }
            }
        }
    }
}
