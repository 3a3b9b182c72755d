/*
 * Pools copies of a prefab through a singly linked free list whose head lives in the prefab's own
 * next field. Alloc, called on the prefab, reuses the last released copy or instantiates one that
 * remembers its prefab, and it runs Init each time. Release runs Shutdown. It then pushes the copy
 * back onto its prefab's list, or destroys objects not made by Alloc.
 */
using UnityEngine;

public class PooledObject : Tickable {
    PooledObject prefab;
    PooledObject next;

    public PooledObject PoolPrefab { get { return prefab; } }
    public bool IsPooledInstance { get { return prefab != null; } }

    public virtual void Init() {
    }

    public virtual void Shutdown() {
    }

    public PooledObject Alloc(Vector3 position) {
        return Alloc(position, Quaternion.identity);
    }

    public PooledObject Alloc(Vector3 position, Quaternion rotation) {
        PooledObject inst = null;
        if (next != null) {
            inst = next;
            next = inst.next;
            inst.next = null;
            inst.transform.position = position;
            inst.transform.rotation = rotation;
            inst.gameObject.SetActive(true);
        } else {
            inst = MonoBehaviour.Instantiate<PooledObject>(this);
            inst.transform.position = position;
            inst.transform.rotation = rotation;
            inst.prefab = this;
        }

        inst.Init();
        return inst;
    }

    public void Release() {
        // An inactive object counts as already released, so a second Release does nothing.
        if (!gameObject.activeSelf)
            return;

        Shutdown();
        if (prefab != null) {
            // Unparenting keeps a parent's later destruction from taking the pooled copy with it.
            transform.parent = null;
            gameObject.SetActive(false);
            next = prefab.next;
            prefab.next = this;
        } else if (gameObject) {
            gameObject.SetActive(false);
            MonoBehaviour.Destroy(gameObject);
        }
    }
}
