// The start (Unity's host part): builds the scene, runs the frame loop and takes the player's actions from standard
// input, one a line, printing what they produce. See README: frames N, key K, hold K, release K, wheel N, mouse X Z, click,
// rightclick, press Object[N].Member[.Member] [arg], chat TEXT, show; and seed N (seeds UnityEngine.Random: a repeatable run).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

public static class Program
{
    public static void Main()
    {
        Scene.Build();
        // The mouse starts mid-screen, so a click before any mouse line lands at the centre.
        Input.mousePosition = new Vector3(Screen.width / 2, Screen.height / 2, 0);
        string line;
        while (!Quitting() && (line = Console.ReadLine()) != null)
        {
            line = line.Trim();
            // Blank lines and lines starting with # are skipped without an echo.
            if (line.Length == 0 || line.StartsWith("#")) continue;
            Console.WriteLine("> " + line);
            // Errors thrown inside a pressed method arrive wrapped, so the inner one is printed.
            // Bad input (parse errors, a bad index, an unknown action) prints only its message and
            // the run goes on; anything else prints in full.
            try { Console.Write(Act(line)); }
            catch (TargetInvocationException e) { Console.WriteLine("! " + e.InnerException); }
            catch (Exception e) { Console.WriteLine("! " + (e is ArgumentException || e is FormatException || e is IndexOutOfRangeException ? e.Message + " (skipped)" : e.ToString())); }
        }
        // The loop also ends at end of input; this line tells the two cases apart.
        if (Application.quitRequested) Console.WriteLine("(the game quit)");
    }

    /// <summary>Carries out one action line and returns what it prints.</summary>
    public static string Act(string line)
    {
        // Splits at the first space only, so chat text and press arguments keep their own spaces.
        string[] w = line.Split(new[] { ' ' }, 2);
        string rest = w.Length > 1 ? w[1].Trim() : "";
        switch (w[0])
        {
            case "frames": Frames(int.Parse(rest)); return "";
            case "key": Press((KeyCode)Enum.Parse(typeof(KeyCode), rest), Input.SetKey); return "";
            case "hold": case "release": Input.SetKey((KeyCode)Enum.Parse(typeof(KeyCode), rest), w[0] == "hold"); return ""; // Mouse0-2: the buttons
            case "wheel": Input.SetAxis("Mouse ScrollWheel", F(rest)); return ""; // for the next frame
            case "click": Press(0, Input.SetMouseButton); return "";
            case "rightclick": Press(1, Input.SetMouseButton); return "";
            case "mouse":
                string[] xz = rest.Split(' ');
                // +0.5 aims at the middle of the unit square at X, Z on the ground plane; a line
                // with fewer than two numbers is skipped.
                Input.mousePosition = Camera.main.WorldToScreenPoint(new Vector3(F(xz[0]) + 0.5f, 0f, F(xz[1]) + 0.5f));
                return "";
            case "seed": UnityEngine.Random.InitState(int.Parse(rest)); return ""; // a repeatable run (maps, events)
            // With no TwitchIRC in the scene this throws a null reference, which is printed in
            // full.
            case "chat": UnityEngine.Object.FindObjectOfType<TwitchIRC>().ReceiveChatLine(rest); return "";
            case "press": return Invoke(rest);
            case "show": return Show();
        }
        throw new ArgumentException("bad action: " + line);
    }

    /// <summary>Runs n frames, stopping if the game quits.</summary>
    public static void Frames(int n)
    {
        // Quitting is checked before each frame, so no frames run after a quit.
        for (int i = 0; i < n && !Quitting(); i++) Engine.Frame();
    }

    /// <summary>Whether the game has quit: a quit request that no OnApplicationQuit handler cancelled (the handlers run once a request).</summary>
    public static bool Quitting()
    {
        if (Application.quitRequested && !quit)
            foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>()) go.SendMessage("OnApplicationQuit", SendMessageOptions.DontRequireReceiver);
        return quit = Application.quitRequested;
    }
    static bool quit; // the handlers have let the request stand

    // Pressed for one frame, released the next.
    static void Press<T>(T what, Action<T, bool> set) { set(what, true); Frames(1); set(what, false); Frames(1); }

    /// <summary>
    /// Invariant culture, so 0.5 parses the same under any machine locale.
    /// </summary>
    static float F(string s) { return float.Parse(s, CultureInfo.InvariantCulture); }

    /// <summary>press Object[N].Member[.Member...] [arg]: Object is a component's class name (or an object's name) in the scene,
    /// [N] the Nth of that class from 0 (in the order show lists them); a member of an object is its child so named (a panel's control);
    /// the last member is a method (called with arg converted to its parameter), or a Button (or its object: clicked), Toggle (flipped,
    /// or set to arg), Slider or dropdown (set to arg), as a UI control wired to it would do; a pointer handler gets the pointer's event.</summary>
    public static string Invoke(string spec)
    {
        string[] w = spec.Split(new[] { ' ' }, 2);
        string arg = w.Length > 1 ? w[1] : null;
        string[] path = w[0].Split('.');
        string name = path[path.Length - 1];
        // path[1] picks among an object's components, so an Object with no member is skipped.
        object target = Find(path[0], path[1]);
        // Each middle name must be a public field of the previous value.
        for (int i = 1; i < path.Length - 1; i++) target = target.GetType().GetField(path[i]).GetValue(target);
        FieldInfo f = target.GetType().GetField(name);
        // A public field wins over a child object of the same name.
        object v = f != null ? f.GetValue(target) : target is GameObject ? ((GameObject)target).transform.Find(name) : null; // a panel's control by name
        if (v is GameObject) v = ((GameObject)v).transform; // a button's object
        if (v is Component && !(v is Selectable)) v = ((Component)v).GetComponentInChildren<Selectable>(); // a widget's own control
        if (v is Button) { ((Button)v).onClick.Invoke(); return ""; }
        if (v is Toggle) { Toggle t = (Toggle)v; t.isOn = arg == null ? !t.isOn : bool.Parse(arg); return ""; }
        if (v is Slider) { ((Slider)v).value = F(arg); return ""; }
        if (v is TMP_Dropdown) { ((TMP_Dropdown)v).value = int.Parse(arg); return ""; }
        // Fallback: a method of that name, public or not; the first overload that accepts arg is
        // called.
        foreach (MethodInfo m in target.GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic))
        {
            ParameterInfo[] ps = m.GetParameters();
            // Skips overloads too short for arg, and those that need an argument when none is
            // given, unless that argument is a PointerEventData.
            if (m.Name != name || ps.Length < (arg == null ? 0 : 1) || (ps.Length > 0 && !ps[0].IsOptional && arg == null && ps[0].ParameterType != typeof(PointerEventData))) continue;
            object[] args = new object[ps.Length];
            // Later parameters take their defaults; a non-optional one gets DBNull.Value, which
            // Invoke rejects unless the parameter type accepts it.
            for (int i = 0; i < ps.Length; i++) args[i] = ps[i].ParameterType == typeof(PointerEventData) ? new PointerEventData(EventSystem.current) : ps[i].DefaultValue;
            try { if (arg != null) args[0] = Convert(arg, ps[0].ParameterType); }
            catch (Exception) { continue; } // another overload takes it
            object r = m.Invoke(target, args);
            // Results print with a trailing newline; a null result prints as an empty line.
            return m.ReturnType == typeof(void) ? "" : r + "\n";
        }
        throw new ArgumentException("no handler " + spec);
    }

    static object Convert(string arg, Type t)
    {
        if (t == typeof(string)) return arg;
        if (t.IsEnum) return Enum.Parse(t, arg);
        if (typeof(Component).IsAssignableFrom(t)) return Named(arg, t).GetComponent(t); // the object so named that has one
        if (t == typeof(GameObject)) return Named(arg);
        // Everything else goes through ChangeType with invariant culture, so numbers use '.'.
        return System.Convert.ChangeType(arg, t, CultureInfo.InvariantCulture);
    }

    // The first (or name[N]: the Nth) active scene component whose class is named name, else the component of the object so
    // named that has the member.
    static object Find(string name, string member)
    {
        // Name[2] splits into Name and 2; a plain name gives index 0.
        string[] nth = name.TrimEnd(']').Split('[');
        int n = nth.Length > 1 ? int.Parse(nth[1]) : 0;
        foreach (MonoBehaviour b in UnityEngine.Object.FindObjectsOfType<MonoBehaviour>())
            if (b.GetType().Name == nth[0] && n-- == 0) return b;
        // Named gets the raw name, brackets included.
        foreach (MonoBehaviour b in Named(name).GetComponents<MonoBehaviour>())
            if (b.GetType().GetMember(member, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Length > 0) return b;
        throw new ArgumentException("no " + member + " on " + name);
    }

    static GameObject Named(string name, Type t = null)
    {
        // When names repeat, the first in FindObjectsOfType order wins.
        foreach (GameObject go in UnityEngine.Object.FindObjectsOfType<GameObject>()) if (go.name == name && (t == null || go.GetComponent(t) != null)) return go;
        throw new ArgumentException("no object " + name);
    }

    /// <summary>What the screen shows in words: every active UI text (Text, TextMeshPro) on screen, with its object's path.</summary>
    public static string Show()
    {
        List<string> lines = new List<string>();
        foreach (MaskableGraphic g in UnityEngine.Object.FindObjectsOfType<MaskableGraphic>())
        {
            // Only Text and TMP_Text have text; other graphics are dropped by the empty check.
            string text = g is Text ? ((Text)g).text : g is TMP_Text ? ((TMP_Text)g).text : null;
            if (string.IsNullOrEmpty(text) || !OnScreen(g.transform)) continue;
            string path = g.name;
            for (Transform p = g.transform.parent; p != null; p = p.parent) path = p.name + "/" + path;
            // Line breaks become ' | ' so each text stays on one output line.
            lines.Add(path + ": " + text.Replace("\n", " | "));
        }
        // Ends with a newline only when something was listed.
        return string.Join("\n", lines) + (lines.Count > 0 ? "\n" : "");
    }

    // Not slid out of view (a SlideAnim at its posA) nor scaled to nothing.
    static bool OnScreen(Transform t)
    {
        for (; t != null; t = t.parent)
        {
            SlideAnim s = t.GetComponent<SlideAnim>();
            // Any ancestor at x scale 0, as UIWindowBase sets in SetVisible, hides the text; a
            // SlideAnim whose two positions are equal never does.
            if (t.localScale.x == 0f || (s != null && s.posA != s.posB && ((RectTransform)t).anchoredPosition == s.posA)) return false;
        }
        return true;
    }
}
