// Stand-in for UnityEngine (Unity engine): Tree, the component of a tree asset (World keeps a reference; nothing is drawn).
namespace UnityEngine
{
    public class Tree : Component { }
}
