using UnityEngine;

// A castle gate: a wall piece that roads may run through.
public class Gate : MonoBehaviour
{
}
