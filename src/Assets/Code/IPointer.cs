using UnityEngine;

// Where the player points into the world.
public interface IPointer
{
    /// <summary>
    /// Gives the world ray that the pointer currently casts.
    /// </summary>
    Ray GetRay();
}
