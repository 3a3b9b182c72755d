/*
 * Zips the last loaded save's folder in memory and posts it to uploadSite. Update then polls each
 * frame until the request finishes, shows success or the error, and releases the request.
 */
using System.IO;
using Ionic.Zip;
using UnityEngine;
using UnityEngine.UI;

// Sends the last loaded save, zipped, to the developers.
public class SendSave : MonoBehaviour
{
    public Text saveName;
    public Text status;
    public string uploadSite = "saves.example/upload";

    WWW www;

    public void SetupSendSaveUI()
    {
        saveName.text = LoadSave.LoadWorldSummaryData(LoadSave.LastLoadDirectory).CityName;
        status.text = string.Empty;
        // Disposing a pending request means reopening the panel drops an unfinished upload, and
        // Update never reports it.
        if (www != null)
            www.Dispose();
        www = null;
    }

    public void OnClickedSend()
    {
        using (ZipFile zip = new ZipFile())
        using (MemoryStream ms = new MemoryStream())
        {
            zip.AddDirectory(LoadSave.LastLoadDirectory);
            zip.Save(ms);
            // ToArray copies the bytes, so the request keeps its body after the streams close.
            www = new WWW(uploadSite, ms.ToArray());
        }
        status.text = "Sending...";
    }

    void Update()
    {
        if (www != null && www.isDone)
        {
            status.text = string.IsNullOrEmpty(www.error) ? "Sent. Thank you!" : www.error;
            www.Dispose();
            www = null;
        }
    }
}
