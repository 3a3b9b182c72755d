/*
 * Shows a sprite above an anchor transform and grows or shrinks it toward its visible state. Each
 * bubble joins a shared static list on Awake and leaves it on OnDestroy. TickThoughts, called from
 * outside with the frame time, advances every listed bubble. SetVisible only sets the target
 * unless told to jump there at once.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

// A bubble with an image above a villager or home; it follows its anchor and scales in and out.
public class ThoughtBubble : MonoBehaviour
{
    public enum ThoughtImage
    {
        Nothing,
        Food,
        FoodCritical,
        House,
        Plague,
        Satisfied
    }

    static List<ThoughtBubble> thoughts = new List<ThoughtBubble>();

    public Transform anchorObj;
    public Vector3 offset;
    public float scaleMod = 1;
    public float height = 1;
    public Image image;
    public Sprite[] images;

    ThoughtImage current;
    bool visible;
    float scale;

    void Awake()
    {
        thoughts.Add(this);
    }

    void OnDestroy()
    {
        thoughts.Remove(this);
    }

    public void SetImage(ThoughtImage img)
    {
        current = img;
        // The enum value indexes images, so images needs one sprite per member in declared order.
        image.sprite = images[(int)img];
    }

    public ThoughtImage GetImage()
    {
        return current;
    }

    public void SetVisible(bool v, bool instant = false)
    {
        visible = v;
        if (v)
            gameObject.SetActive(true);
        if (instant)
        {
            scale = v ? 1 : 0;
            gameObject.SetActive(v);
        }
    }

    public static void TickThoughts(float dt)
    {
        for (int i = 0; i < thoughts.Count; i++)
            thoughts[i].Tick(dt);
    }

    void Tick(float dt)
    {
        if (!gameObject.activeSelf || !anchorObj)
            return;
        // At 4 units per second, a full fade takes 0.25 s. Reaching 0 deactivates the object,
        // which skips ticks until SetVisible(true).
        scale = Mathf.MoveTowards(scale, visible ? 1 : 0, dt * 4);
        transform.position = anchorObj.position + offset + new Vector3(0, height, 0);
        transform.localScale = Vector3.one * (scale * scaleMod);
        if (scale <= 0)
            gameObject.SetActive(false);
    }
}
