/*
 * Checks the streamer login and chat voting, the news panel and a credits link against local
 * replacements for the outside services. Serve starts an HttpListener on a random local port with
 * a background thread that answers every request with one fixed body until stopped, and tests
 * point the game's site fields at it. Wait advances frames while polling a condition, for work
 * that completes outside the frame loop. Each test sets a fresh data folder first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using UnityEngine;
using Xunit;

// Jobs I1-I4: the outside services, reached through their stand-ins and a local HTTP listener on this machine.
public class ServicesTests
{
    static string Run(params string[] lines) { return string.Concat(lines.Select(Program.Act)); }

    // A local HTTP server on 127.0.0.1 answering every request with body; returns its address.
    internal static string Serve(string body, out HttpListener server)
    {
        // Next excludes its upper bound, so the port falls in 20000 to 39999; the trailing slash
        // lets callers append paths.
        string prefix = "http://127.0.0.1:" + new System.Random().Next(20000, 40000) + "/";
        HttpListener s = server = new HttpListener();
        s.Prefixes.Add(prefix);
        s.Start();
        // A background thread does not keep the test process alive if the listener is left
        // running.
        new Thread(() =>
        {
            try
            {
                // GetContext blocks until a request; Stop makes it throw, which ends the loop
                // through the empty catch.
                while (s.IsListening)
                {
                    HttpListenerContext c = s.GetContext();
                    // The same body answers every path and method.
                    byte[] b = Encoding.UTF8.GetBytes(body);
                    c.Response.OutputStream.Write(b, 0, b.Length);
                    c.Response.Close();
                }
            }
            catch (Exception) { } // stopped
        }) { IsBackground = true }.Start();
        return prefix;
    }

    /// <summary>
    /// At most 100 polls, 50 ms apart with one frame each, about 5 seconds; it returns quietly on
    /// timeout so the caller's asserts report the failure.
    /// </summary>
    internal static void Wait(Func<bool> done) { for (int i = 0; i < 100 && !done(); i++) { Thread.Sleep(50); Program.Act("frames 1"); } }

    [Fact]
    public void I2_ChatVotesPickTheBonusAtTheNewYearAndItsWoodReachesTheKeep()
    {
        SaveTests.NewDataFolder();
        HttpListener server;
        string site = Serve("{\"name\":\"kingdomstreamer\"}", out server);
        try
        {
            StartTests.Play(StartTests.NewTownOnEasy);
            // The lookup goes to this listener under channels/, whose JSON name matches the
            // username entered next.
            StreamerUI.inst.usernameLookupSite = site + "channels/";
            Run("press StreamerUI.TwitchUsername kingdomstreamer", "frames 30");
            Wait(() => StreamerUI.inst.TwitchMode);
            Assert.True(StreamerUI.inst.TwitchMode);
        }
        finally { server.Stop(); }
        // The server is already stopped; the rest needs no HTTP. Two identical votes, one other
        // vote and a plain chat line: only the first option's two votes count on woodVoteUI.
        Run("chat vote 木头", "chat vote 石头", "chat vote 木头", "chat hello", "frames 2");
        Assert.Equal("2", StreamerUI.inst.woodVoteUI.text);
        int wood = Player.inst.Resources.Get(FreeResourceType.Tree);
        Run("key Alpha3");
        // Runs blocks of 50 frames, at most 40 of them, until the year turns to 2.
        for (int i = 0; i < 40 && Player.inst.CurrYear == 1; i++) Run("frames 50");
        string shown = Run("frames 20", "show");
        Assert.Equal(2, Player.inst.CurrYear);
        Assert.Equal(TwitchBonuses.Wood, StreamerUI.inst.activeBonus);
        Assert.Contains("banner/bannerTitle: 木头加成", shown);
        // The chosen bonus must add at least 20 wood over the count taken before the year turned.
        Assert.True(Player.inst.Resources.Get(FreeResourceType.Tree) >= wood + 20);
    }

    [Fact]
    public void I3_TheNewsPanelShowsTheTextFetchedFromItsSiteOrTheError()
    {
        SaveTests.NewDataFolder();
        HttpListener server;
        string site = Serve("Patch 1.2: bridges over rivers.", out server);
        try
        {
            StartTests.Play("frames 5");
            BlogViewer news = UnityEngine.Object.FindObjectOfType<BlogViewer>();
            news.blogSite = site + "news";
            Run("press BlogViewer.ShowNews true");
            // The component turning disabled is taken as the fetch having finished.
            Wait(() => !news.enabled);
            Assert.Contains("BlogViewer: Patch 1.2: bridges over rivers.", Run("frames 1", "show"));
        }
        finally { server.Stop(); }
        BlogViewer again = UnityEngine.Object.FindObjectOfType<BlogViewer>();
        Run("press BlogViewer.ShowNews false", "frames 30", "press BlogViewer.ShowNews true"); // the site is gone now
        Wait(() => !again.enabled);
        string shown = Run("frames 1", "show");
        Assert.DoesNotContain("Patch 1.2", shown);
        // With the site gone, the panel shows some other text under News/BlogViewer and none of
        // the old news.
        Assert.Contains("News/BlogViewer: ", shown);
    }

    // I4: a credits link opens its address through the shell, in the browser stand-in (stubs/Browser/xdg-open) put on PATH.
    [Fact]
    public void I4_ACreditsLinkOpensItsAddressInTheBrowser()
    {
        string opened = SaveTests.NewDataFolder() + "-browser.txt";
        Environment.SetEnvironmentVariable("BROWSER_LOG", opened);
        // The stub directory goes first on PATH so its xdg-open is found before any other;
        // BROWSER_LOG tells it where to write.
        Environment.SetEnvironmentVariable("PATH", Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/Browser")) + ":" + Environment.GetEnvironmentVariable("PATH"));
        StartTests.Play("frames 5", "press MainMenuMode.OnClickedPeter");
        // Waits for the trailing newline so a half-written file is not read.
        Wait(() => File.Exists(opened) && File.ReadAllText(opened).EndsWith("\n"));
        Assert.Equal("http://twitter.com/team_member_one\n", File.ReadAllText(opened));
    }
}
