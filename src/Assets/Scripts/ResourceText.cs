/*
 * Pooled floating text label: each instance builds its own text object from the "Resource" prefab
 * in Awake. Create takes an instance from the pool and sets its text and full opacity, and Tick
 * keeps the label turned toward the camera.
 */
using UnityEngine;
using TMPro;
using Assets.Code;

public class ResourceText : PooledObject {
    private GameObject text;
    private Transform container;

    public void Awake(){        
        text = Instantiate(Resources.Load("Resource")) as GameObject;
        text.transform.SetParent(transform);
        text.transform.localPosition = Vector3.zero;
    }

    public override void Init(){
        base.Init();
    }
    public ResourceText Create(string txt){

        // Create configures and returns the pooled instance rt, not the object it was called on.
        var rt = Alloc(Vector3.zero) as ResourceText;

        rt.text.GetComponent<TextMeshPro>().text = txt;
        rt.text.GetComponent<TextContainer>().hasChanged = true;
        rt.LookAtCamera(rt.text.transform, Cam.inst.transform.rotation);
        rt.SetAlpha(1);
        
        return rt;
    }

    public void SetAlpha(float a){
        Color newColor = text.GetComponent<TextMeshPro>().color;
        newColor.a = a;
        text.GetComponent<TextMeshPro>().color = newColor;
    }

    public void SetText(string str){
        text.GetComponent<TextMeshPro>().text = str;
    }

    public override void Tick(float dt) {
        base.Tick(dt);

        LookAtCamera(text.transform, Cam.inst.transform.rotation);
    }

    public void LookAtCamera(Transform trans, Quaternion rot) {
        // The target point is the position plus the camera's forward, so the text faces the way
        // the camera faces and shares its up direction.
        trans.LookAt(trans.position - rot * Vector3.back, rot * Vector3.up);
    }

}
