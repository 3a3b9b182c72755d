/*
 * Slides a news panel in or out and shows the text fetched from blogSite. ShowNews(true) starts a
 * WWW request and enables the component, and Update polls the request until it is done, then fills
 * the text and disables itself.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Random = UnityEngine.Random;

public class BlogViewer : MonoBehaviour
{
    public SlideAnim slideAnim;
    public ScrollRect blogScrollRect;

    WWW www;
    public string blogSite = "news.example";

    public void ShowNews(bool on)
    {
        if (on)
        {
            SfxSystem.PlayUiSelect();
            SfxSystem.inst.PlayFromBank("ui_Window_Close", Camera.main.transform.position);
           
            slideAnim.Play(SlideAnim.PlayMode.SlideIn);
            // A request still in flight from an earlier open is disposed before the new one
            // replaces it.
            if (www != null)
                www.Dispose();
            www = new WWW(blogSite);
            // Re-enabling the component is what restarts polling in Update, because Update
            // disables the component once a response has been shown.
            enabled = true;

        }
        else
        {
            SfxSystem.PlayUiCancel();
            SfxSystem.inst.PlayFromBank("ui_Window_Close", Camera.main.transform.position);
            slideAnim.Play(SlideAnim.PlayMode.SlideOut);
        }

    }

    void Update()
    {
        if (www != null && www.isDone)
        {
            GetComponent<TextMeshProUGUI>().text = www.text;
            // An empty body is replaced by the request's error text, so the panel always shows
            // something.
            if (string.IsNullOrEmpty(www.text))
                GetComponent<TextMeshProUGUI>().text = www.error;
            enabled = false;
            slideAnim.GetComponent<ScrollRect>().CalculateLayoutInputVertical();
        }
    }

}
