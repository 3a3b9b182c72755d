/*
 * Keeps every placed tree in one dense array of transforms and draws them with GPU instancing in
 * batches of 1023, the per-call limit of Graphics.DrawMeshInstanced. Cells record the array
 * indices of their trees. Removal moves the last tree into the gap, so indices change and the
 * owning cells are updated. Trees that are growing or falling live in a separate pool of 200
 * DOTween-driven slots, and a growing tree enters the dense array only when its tween ends.
 */
using DG.Tweening;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
public class TreeSystem : MonoBehaviour
{
    public static TreeSystem inst;

    public Mesh treeMesh;
    public Material material;
    public MinMax yScale = new MinMax(1, 1.5f);
    /// <summary>
    /// All 200 pool slots are drawn every frame, so an idle slot must hold a zero scale (set by
    /// ResetAnimData) or the default zero matrix to stay invisible.
    /// </summary>
    private Matrix4x4[] animMatrices = new Matrix4x4[200];
    private AnimTreeData[] animTreeData = new AnimTreeData[200];
    /// <summary>
    /// Entry i maps to matrices[i / 1023][i % 1023]. Only the first inUseCount entries are live;
    /// the draw counts skip the rest.
    /// </summary>
    internal TreeData[] treeData;
    private int inUseCount = 0;
    private List<Matrix4x4[]> matrices = new List<Matrix4x4[]>();
    private Vector3 up = new Vector3(0, 1, 0);
    private TreeData invalidData = new TreeData();

    public struct AnimTreeData
    {
        public Quaternion rotation;
        public Vector3 pos;
        public Vector3 scale;
        public Cell cell;
        public bool inUse;
        public Sequence anim;
    }

    public struct TreeData
    {
        public Quaternion rotation;
        public Vector3 pos, scale;
        public int matrixList, matrixIdx;
        public Cell owner;
    }

    private void Start()
    {
        // Set to identity because ResetAnimData and the tweens build matrices from this rotation,
        // and a default Quaternion is all zeros.
        var q = Quaternion.identity;
        for (int i = 0; i < animTreeData.Length; i++)
        {
            animTreeData[i].rotation = q;
        }
        inst = this;
    }

    private void UpdateAnimMatrixFor(int i)
    {
        animMatrices[i] = Matrix4x4.TRS(animTreeData[i].pos, animTreeData[i].rotation, animTreeData[i].scale);
    }

    internal int GetTreeCount()
    {
        return inUseCount;
    }

    /// <summary>
    /// Пробует получить данные дерева по его id
    /// </summary>
    /// <param name="idx">Id дерева. Если он -1, то возвращает фейковые данные</param>
    /// <returns></returns>
    internal TreeData GetTree(int idx)
    {
        if (idx == -1)
            return invalidData;
        if (idx >= inUseCount)
            Debug.LogError("Stale idx");
        return treeData[idx];
    }

    private void UpdateMatrixFor(int i)
    {
        matrices[treeData[i].matrixList][treeData[i].matrixIdx] = Matrix4x4.TRS(treeData[i].pos, treeData[i].rotation, treeData[i].scale);
    }

    /// <summary>
    /// Runs on the first Update or PlaceTree call. It builds 3 lists of 1023 matrices (3069 trees
    /// in all) and fixes each entry's list and slot. The random positions written here are never
    /// drawn, because inUseCount stays 0 until SetTree overwrites an entry.
    /// </summary>
    private void TryInit()
    {
        if (matrices.Count == 0)
        {
            int matrixListSz = 3;
            for (var i = 0; i < matrixListSz; i++)
            {
                matrices.Add(new Matrix4x4[1023]);
            }
            treeData = new TreeData[matrixListSz * 1023];

            int Idx = 0;
            for (int i = 0; i < matrixListSz; i++)
            {
                for (int j = 0; j < 1023; j++)
                {
                    treeData[Idx].matrixList = i;
                    treeData[Idx].matrixIdx = j;
                    treeData[Idx].pos = new Vector3(Random.Range(0f, World.inst.GridWidth), 0, Random.Range(0f, World.inst.GridHeight));
                    treeData[Idx].scale = Vector3.one;
                    treeData[Idx].rotation = Quaternion.identity;
                    UpdateMatrixFor(Idx);
                    Idx++;
                }
            }
        }
    }

    /// <summary>
    /// Пытается сгенерировать позицию для дерева внутри клетки
    /// </summary>
    /// <param name="cell">Верхнепереданная клетка</param>
    /// <returns></returns>
    public Vector3 GetPosForNewTree(Cell cell)
    {
        // Tries up to 20 random spots within ±0.35 of the cell centre, stopping at the first one
        // that is at least 0.4 from every placed tree in the cell (distance compared squared,
        // against 0.16). After 20 misses the last spot is returned anyway.
        int tries = 20;
        Vector3 pos = cell.Center;
        bool busy = false;
        do
        {
            // случайно двигаем из центра клетки на 0.35
            pos.x = cell.Center.x + Random.Range(-0.35f, 0.35f);
            pos.y = 0f;
            pos.z = cell.Center.z + Random.Range(-0.35f, 0.35f);
            // проверяем, что расстояние
            busy = false;
            for (int i = 0; i < cell.TreeIds.Length; i++)
            {
                if (cell.TreeIds[i] == -1)
                    continue;
                if (Vector3.SqrMagnitude(GetTree(cell.TreeIds[i]).pos - pos) < 0.4f * 0.4f)
                {
                    busy = true;
                }
            }
            tries--;
        }
        while (busy && tries > 0);
        return pos;
    }

    /// <summary>
    /// Scans the whole pool. freeIdx ends as the highest free slot, or -1 when all 200 are busy.
    /// animatingTrees counts busy slots whose cell is this one, and only GrowTree sets that field.
    /// </summary>
    private void AnimIdxCount(Cell cell, out int freeIdx, out int animatingTrees)
    {
        freeIdx = -1;
        animatingTrees = 0;
        for (int i = 0; i < animTreeData.Length; i++)
        {
            if (animTreeData[i].inUse == false)
                freeIdx = i;
            else if (animTreeData[i].cell == cell)
                animatingTrees++;
        }
    }

    public void GrowTree(Cell cell)
    {
        int animIdx = -1;
        int animatingTrees;
        AnimIdxCount(cell, out animIdx, out animatingTrees);
        // Counting growing trees stops repeated calls during a 4 s grow from overfilling the cell.
        int amnt = cell.TreeAmount + animatingTrees;

        if (amnt >= TreeGrowth.MaxTreesPerTile)
            return;

        // Random.Range(0, 10) returns an int from 0 to 9, so 6 trees in 10 have x and z narrowed
        // by 0.1–0.2 and the rest are widened by 0.1.
        float sh = Random.Range(0, 10) > 3 ? Random.Range(-0.2f, -0.1f) : 0.1f;
        Vector3 scale = new Vector3(1 + sh, 1f + yScale.Rand(), 1 + sh);
        // обрезаем скейл между 0.75 и 1.25
        float sc = 0.75f + Random.value / 2f * 0.5f;
        scale *= sc;

        Quaternion rotation = Quaternion.AngleAxis(Random.value * 35 + Random.Range(0, 3) * 45, up);
        if (animIdx != -1)
        {
            animTreeData[animIdx].pos = GetPosForNewTree(cell);
            animTreeData[animIdx].rotation = rotation;
            animTreeData[animIdx].cell = cell;
            animTreeData[animIdx].inUse = true;
            var seq = DOTween.Sequence();
            // All three axes tween from 0 to the target over the same 4 s, and each step rebuilds
            // the slot's matrix.
            seq.Join(DOTween.To((x) => { animTreeData[animIdx].scale.x = x; UpdateAnimMatrixFor(animIdx); }, 0, scale.x, 4f));
            seq.Join(DOTween.To((x) => { animTreeData[animIdx].scale.y = x; UpdateAnimMatrixFor(animIdx); }, 0, scale.y, 4f));
            seq.Join(DOTween.To((x) => { animTreeData[animIdx].scale.z = x; UpdateAnimMatrixFor(animIdx); }, 0, scale.z, 4f));
            // On completion the grown tree is committed to the dense array, and the slot is freed
            // either way. SetTree may still refuse the tree there if the cell has become busy or
            // full.
            seq.AppendCallback(() =>
            {
                SetTree(cell, animTreeData[animIdx].pos, animTreeData[animIdx].scale, animTreeData[animIdx].rotation);
                ResetAnimData(animIdx);
            });
            animTreeData[animIdx].anim = seq;
        }
        else
            SetTree(cell, GetPosForNewTree(cell), scale, rotation);

    }

    private void ResetAnimData(int idx)
    {
        animTreeData[idx].cell = null;
        animTreeData[idx].inUse = false;
        animTreeData[idx].scale = Vector3.zero;
        animTreeData[idx].anim = null;
        UpdateAnimMatrixFor(idx);
    }

    /// <summary>
    /// Unlike GrowTree, this places the tree at once, with no animation and no count of growing
    /// trees. It calls TryInit, so it also works before the first Update.
    /// </summary>
    public void PlaceTree(Cell cell)
    {
        TryInit();
        float sh = Random.Range(0, 10) > 3 ? Random.Range(-0.2f, -0.1f) : 0.1f;
        Vector3 scale = new Vector3(1 + sh, 1f + yScale.Rand(), 1 + sh);
        // обрезаем скейл между 0.75 и 1.25
        float sc = 0.75f + Random.value / 2f * 0.5f;
        scale *= sc;

        Quaternion rotation = Quaternion.AngleAxis(Random.value * 35 + Random.Range(0, 3) * 45, up);

        SetTree(cell, GetPosForNewTree(cell), scale, rotation);
    }

    void SetTree(Cell cell, Vector3 pos, Vector3 scale, Quaternion rot)
    {
        if (cell.Busy || cell.TreeAmount >= TreeGrowth.MaxTreesPerTile)
            return;
        // New trees are appended at inUseCount. Once all 3069 slots are used, the placement is
        // dropped with a log message.
        int newTreeId = inUseCount;
        if (newTreeId == treeData.Length)
        {
            Debug.Log("所有树木在使用，不能放置");
            return;
        }
        treeData[newTreeId].pos = pos;
        treeData[newTreeId].scale = scale;
        treeData[newTreeId].rotation = rot;
        UpdateMatrixFor(newTreeId);
        cell.AddTreeId(newTreeId);
        treeData[newTreeId].owner = cell;
        inUseCount++;
    }

    internal void FellTree(Cell cell, int idx)
    {
        // The transform is read before RemoveTree, because RemoveTree overwrites slot idx with the
        // last tree.
        var pos = treeData[idx].pos;
        var scale = treeData[idx].scale;
        var rot = treeData[idx].rotation;

        int animIdx;
        int animatingTrees;
        AnimIdxCount(cell, out animIdx, out animatingTrees);

        RemoveTree(idx);
        if (animIdx != -1)
        {
            animTreeData[animIdx].pos = pos;
            animTreeData[animIdx].scale = scale;
            animTreeData[animIdx].rotation = rot;
            animTreeData[animIdx].inUse = true;
            UpdateAnimMatrixFor(animIdx);
            // The tree first tips 90 degrees about x over 1.3 s with an accelerating ease, then
            // sinks 0.6 over 6 s, and then its slot is freed. With no free slot, the tree just
            // disappears.
            var seq = DOTween.Sequence();
            seq.Append(DOTween.To((x) =>
            {
                var rotA = animTreeData[animIdx].rotation.eulerAngles;
                rotA.x = x;
                animTreeData[animIdx].rotation = Quaternion.Euler(rotA);
                UpdateAnimMatrixFor(animIdx);
            },
            animTreeData[animIdx].rotation.eulerAngles.x, animTreeData[animIdx].rotation.eulerAngles.x + 90f, 1.3f).SetEase(Ease.InCirc));
            seq.Append(DOTween.To((x) =>
            {
                var p = animTreeData[animIdx].pos;
                p.y = x;
                animTreeData[animIdx].pos = p;
                UpdateAnimMatrixFor(animIdx);
            }, animTreeData[animIdx].pos.y, animTreeData[animIdx].pos.y - 0.6f, 6f));
            seq.AppendCallback(() =>
            {
                ResetAnimData(animIdx);
            });
            animTreeData[animIdx].anim = seq;
        }
    }

    internal void DeleteTreesAt(Cell c)
    {
        // Removes the trees at once without animation and clears every id slot and the count.
        for (int i = 0; i < c.TreeIds.Length; i++)
        {
            if (c.TreeIds[i] != -1)
            {
                RemoveTree(c.TreeIds[i]);
            }
            c.TreeIds[i] = -1;
        }
        c.TreeAmount = 0;
    }

    /// <summary>
    /// Swap-remove example: with inUseCount 5, removing 2 copies tree 4 into slot 2, renames id 4
    /// to 2 in its owning cell and leaves 4 live trees. Slot 4's matrix stays, but it falls outside
    /// the draw count.
    /// </summary>
    private void RemoveTree(int idx)
    {
        if (idx >= inUseCount)
        {
            Debug.LogError("Stale idx");
            return;
        }
        int lastTree = inUseCount - 1;

        treeData[idx].pos = treeData[lastTree].pos;
        treeData[idx].scale = treeData[lastTree].scale;
        treeData[idx].rotation = treeData[lastTree].rotation;
        // The removed tree's owner must drop idx before the owner field is overwritten with the
        // moved tree's owner.
        if (treeData[idx].owner != null)
            treeData[idx].owner.RemoveTreeId(idx);
        if (treeData[lastTree].owner != null)
            treeData[lastTree].owner.ReplaceTreeIdx(lastTree, idx);
        treeData[idx].owner = treeData[lastTree].owner;

        UpdateMatrixFor(idx);
        inUseCount--;
    }

    internal void FellAllTrees(Cell cell)
    {
        if (cell == null || cell.Busy)
            return;
        for (int i = 0; i < cell.TreeIds.Length; i++)
        {
            if (cell.TreeIds[i] != -1)
            {
                FellTree(cell, cell.TreeIds[i]);
            }
        }
    }

    /// <summary>
    /// Lowering inUseCount to 0 hides every placed tree at once. Running tweens are killed before
    /// their completion callbacks can commit trees or free slots.
    /// </summary>
    internal void Reset()
    {
        inUseCount = 0;
        for (int i = 0; i < animTreeData.Length; i++)
        {
            if (animTreeData[i].anim != null)
            {
                animTreeData[i].anim.Kill();
                animTreeData[i].anim = null;
            }
            ResetAnimData(i);
        }
    }

    private void Update()
    {
        TryInit();
        // Editor-only debug: the mouse ray is intersected with the y = 0 plane to pick a cell.
        // Holding [ grows a tree there every frame, and holding ] fells all its trees.
        if (Application.isEditor)
        {
            var ray = Camera.main.ScreenPointToRay(Input.mousePosition);
            Plane p = new Plane(new Vector3(0, 1, 0), new Vector3(0, 0, 0));
            float enter;
            p.Raycast(ray, out enter);
            Vector3 pos = ray.GetPoint(enter);
            var cell = World.inst.GetCellData(pos);

            if (Input.GetKey(KeyCode.LeftBracket))
            {
                if (cell.TreeAmount < TreeGrowth.MaxTreesPerTile)
                    GrowTree(cell);
            }

            if (Input.GetKey(KeyCode.RightBracket))
            {
                FellAllTrees(cell);
            }
        }
        material.SetFloat("_Snow", TerrainGen.inst.GetSnowFade());
        material.SetVector("_SnowColor", TerrainGen.inst.snowColor);

        if (SystemInfo.supportsInstancing)
        {
            for (int i = 0, count = matrices.Count; i < count; ++i)
            {
                // Counts the live trees in each list; for example, inUseCount 1500 draws 1023 from
                // list 0, 477 from list 1 and 0 from list 2.
                int subArrTreesCt = Mathf.Clamp(inUseCount - i * 1023, 0, 1023);
                Graphics.DrawMeshInstanced(treeMesh, 0, material, matrices[i], subArrTreesCt);
            }
            Graphics.DrawMeshInstanced(treeMesh, 0, material, animMatrices);

        }
        else
        {
            // Without instancing, each live tree gets its own DrawMesh call, and the animation
            // pool is not drawn.
            for (int i = 0; i < matrices.Count; ++i)
            {
                var instBatch = matrices[i];
                for (int j = 0, instCt = Mathf.Clamp(inUseCount - i * 1023, 0, 1023); j < instCt; ++j)
                {
                    Graphics.DrawMesh(treeMesh, instBatch[j], material, 0);
                }
            }
        }

    }

    internal void ShakeTree(int idx, float duration)
    {
        var seq = DOTween.Sequence();
        // Shakes the tree's Euler angles for duration seconds (strength 10, vibrato 10, randomness
        // 90) and rebuilds its matrix on every step.
        seq.Append(DOTween.Shake(() => treeData[idx].rotation.eulerAngles, (x) =>
        {
            treeData[idx].rotation.eulerAngles = x;
            UpdateMatrixFor(idx);
        }, duration, 10, 10, 90f));
    }
}
