// Stand-in for UnityEngine (Unity engine): WWW (real HTTP GET/POST via HttpClient) and UnityEngine.Analytics (events recorded in memory).
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace UnityEngine
{
    // Also a coroutine yield: waits until the request is done.
    public class WWW : CustomYieldInstruction, IDisposable
    {
        static readonly HttpClient client = new HttpClient();
        readonly Task task;
        byte[] data = new byte[0];
        string err;

        public WWW(string url) { task = Send(url, null); }
        public WWW(string url, byte[] postData) { task = Send(url, postData); }

        // Like Unity: http:// is assumed without a scheme; a failed request sets error ("404 Not Found", or why it could not connect).
        async Task Send(string url, byte[] post)
        {
            if (!url.Contains("://")) url = "http://" + url;
            try
            {
                using (HttpResponseMessage r = await (post == null ? client.GetAsync(url) : client.PostAsync(url, new ByteArrayContent(post))).ConfigureAwait(false))
                {
                    data = await r.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    if (!r.IsSuccessStatusCode) err = (int)r.StatusCode + " " + r.ReasonPhrase;
                }
            }
            catch (Exception e) { err = e.Message; }
        }

        public bool isDone { get { return task.IsCompleted; } }
        public byte[] bytes { get { return isDone ? data : new byte[0]; } }
        public string text { get { return Encoding.UTF8.GetString(bytes); } }
        public string error { get { return isDone ? err : null; } }
        public override bool keepWaiting { get { return !isDone; } }
        public void Dispose() { } // the engine's frees the request's native side; here the response is freed once read
    }
}

namespace UnityEngine.Analytics
{
    public enum AnalyticsResult { Ok, AnalyticsDisabled }

    public static class Analytics
    {
        public static readonly List<KeyValuePair<string, IDictionary<string, object>>> events = new List<KeyValuePair<string, IDictionary<string, object>>>();
        public static AnalyticsResult CustomEvent(string customEventName, IDictionary<string, object> eventData)
        {
            events.Add(new KeyValuePair<string, IDictionary<string, object>>(customEventName, eventData));
            return AnalyticsResult.Ok;
        }
    }
}
