/*
 * Static helpers with no shared state: a bounce easing curve, mesh swapping, a LineRenderer
 * circle, loading a PNG from disk, a recursive descendant walk, hierarchy-wide layer setting and
 * spelling small numbers. SetLayers is the only helper built on another, the descendant walk.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using UnityEngine;


public class Util
{
    public Util()
    {
    }


    /// <summary>
    /// Moves from startValue to startValue + changeInValue over four parabolic arcs, touching the
    /// target at the end of each and dipping back to 0.75, 0.9375 and 0.984375 of the change
    /// between touches.
    /// </summary>
    public static float EaseOutBounce(float currentTime, float startValue, float changeInValue, float totalTime)
    {
        float s = 7.5625f;
        float d = 2.75f;
        float p = 1.5f;
        float c = 2.25f;
        float f = 2.625f;
        float b = 0.75f;
        float e = 0.9375f;
        float g = 0.984375f;

        // currentTime becomes a 0..1 fraction in place, and 1/d, 2/d and 2.5/d split it into the
        // arcs; at currentTime = totalTime the last arc gives 7.5625 * (1 - 2.625/2.75)^2 +
        // 0.984375 = 0.015625 + 0.984375 = 1, so the result is startValue + changeInValue.
        if ((currentTime = currentTime / totalTime) < (1f / d))
        {
            return changeInValue * (s * currentTime * currentTime) + startValue;
        }
        else if (currentTime < (2f / d))
        {
            // The -= runs before the right-hand currentTime is read, so both factors use the
            // shifted time and each arc is centred on the midpoint of its interval.
            return changeInValue * (s * (currentTime -= (p / d)) * currentTime + b) + startValue;
        }
        if (currentTime < (2.5 / d))
        {
            return changeInValue * (s * (currentTime -= (c / d)) * currentTime + e) + startValue;
        }
        else
        {
            return changeInValue * (s * (currentTime -= (f / d)) * currentTime + g) + startValue;
        }
    }


    /// <summary>
    /// Looks for the target MeshFilter on self or any descendant, but reads the mesh only from a
    /// MeshFilter on the prefab's root.
    /// </summary>
    public static void SetMesh(Transform self, Transform prefab)
    {
        self.GetComponentInChildren<MeshFilter>().mesh = prefab.GetComponent<MeshFilter>().sharedMesh;
    }

    /// <summary>
    /// Draws segments + 1 points in the XZ plane around center so the last point lands on the
    /// first; segments = 4 gives points at 0, 90, 180, 270 and 360 degrees, a square.
    /// </summary>
    public static void SetCircle(LineRenderer lineRenderer, Vector3 center, float Radius, int segments)
    {
        int vertexCount = segments;


        lineRenderer.startWidth = 0.05f;
        lineRenderer.endWidth = 0.05f;
        lineRenderer.positionCount = vertexCount + 1;
        for (int i = 0; i <= vertexCount; i++)
        {
            float x = Radius * Mathf.Cos(((float)i / (float)vertexCount) * (Mathf.PI * 2.0f));
            float z = Radius * Mathf.Sin(((float)i / (float)vertexCount) * (Mathf.PI * 2.0f));
            Vector3 pos = new Vector3(x, 0, z);
            lineRenderer.SetPosition(i, pos + center);
        }
    }


    // Load PNG by filepath.
    public static Texture2D LoadPNG(string filePath)
    {

        // Returned as null when the file does not exist.
        Texture2D tex = null;


        if (File.Exists(filePath))
        {
            byte[] fileData = File.ReadAllBytes(filePath);
            // 2x2 is only a starting size; LoadImage resizes the texture to the image.
            tex = new Texture2D(2, 2);
            tex.LoadImage(fileData);
        }
        return tex;
    }


    /// <summary>
    /// Returns ALL T elements on game object and ALL of its children.
    /// </summary>
    /// <typeparam name="T">Componenet you are looking for</typeparam>
    /// <param name="startParent">Game object to start under (iterates through it and all its children recursively)</param>
    /// <returns></returns>
    public static IEnumerable<T> ComponentsInNodeAndAllDescendants<T>(GameObject startParent) where T : Component
    {
        // Yields only descendants, never startParent itself: for each child it yields that child's
        // T components and then recurses into it, depth-first, lazily as the caller iterates.
        var ce = startParent.transform.GetEnumerator();

        try
        {
            while (ce.MoveNext())
            {
                foreach (var t in ((Transform)ce.Current).gameObject.GetComponents<T>())
                {
                    yield return t;
                }
                using (var ce2 = ComponentsInNodeAndAllDescendants<T>(((Transform)ce.Current).gameObject).GetEnumerator())
                {
                    while (ce2.MoveNext())
                    {
                        yield return ce2.Current;
                    }
                }
            }
        }
        finally
        {
            IDisposable disp = ce as IDisposable;
            if (disp != null)
                disp.Dispose();
        }
    }


    public static void SetLayers(GameObject obj, int layer)
    {
        // Set directly because the descendant walk never visits obj itself.
        obj.layer = layer;
        foreach (Transform t in Util.ComponentsInNodeAndAllDescendants<Transform>(obj.gameObject))
        {
            t.gameObject.layer = layer;
        }
    }



    /// <summary>
    /// Spells 0 through 9 as words; anything else, including negatives and 10 or more, comes back
    /// as digits, so 12 gives "12".
    /// </summary>
    public static string NumberToWord(int number)
    {
        switch (number)
        {
            case 0:
                return "zero";
            case 1:
                return "one";
            case 2:
                return "two";
            case 3:
                return "three";
            case 4:
                return "four";
            case 5:
                return "five";
            case 6:
                return "six";
            case 7:
                return "seven";
            case 8:
                return "eight";
            case 9:
                return "nine";
            default:
                return number.ToString();
        }
    }
}
