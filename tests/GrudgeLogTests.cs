/*
 * Exercises the GrudgeLog plug-in end to end: each test writes a config and sometimes a saved
 * death log into a temp folder, restarts the plug-in through Load, and then drives it the way the
 * game would. The test-side player classes are what the death hooks patch. Tests call their
 * methods by reflection, read back the JSON log and the console text, and check the stats window
 * through OnGUI passes. All helpers share the mod instance, the captured console and the temp
 * folder, so Load must run before Kill or Gui.
 */
using BepInEx;
using GrudgeLog;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;
using UnityEngine.SceneManagement;
using Xunit;

// The plug-in keeps its state in statics and Harmony's patches last for the process.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Gives Die an enum argument, so cause selection can skip an int and an empty string and settle on
/// an enum value.
/// </summary>
public enum Hazard { None, Lava }

/// <summary>
/// The main hook target: Kill, Die and OnDeath cover the three default death names, and perk and
/// perks exercise a single-string perk and a joined list.
/// </summary>
public class TestPlayer : MonoBehaviour
{
    public string perk = "Glide";
    public List<string> perks = new List<string> { "Glide", "Jump" };
    // Names a height but neither player nor correct, so it is never taken.
    public float jumpHeight = 1f;

    /// <summary>
    /// The bodies are empty, and NoInlining stops the JIT from inlining them at call sites, where
    /// the Harmony patch on the method would never run.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string cause) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(int damage, string note, Hazard hazard) { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath() { }
}

/// <summary>
/// Offers a float field whose name suggests a height, so the height falls back to the player's own
/// member before the transform's y.
/// </summary>
public class TallPlayer : MonoBehaviour
{
    public float correctedHeight = 77f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string cause) { }
}

/// <summary>
/// Not a Component, so it has no position.
/// </summary>
public class GhostPlayer
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Kill(string cause) { }
}

/// <summary>
/// When instance is set, its playerHeight is the height source after the config's HeightMember;
/// tests reset instance to null so later loads do not pick it up.
/// </summary>
public class CL_GameManager
{
    public static CL_GameManager instance;
    public float playerHeight;
}

/// <summary>
/// Gives HeightMember a static "Type.member" target, so the configured source can win over every
/// other.
/// </summary>
public class Altimeter
{
    public static float reading;
}

public class GrudgeLogTests : IDisposable
{
    /// <summary>
    /// Every test gets its own folder, so a config or log never leaks into the next test; Dispose
    /// deletes it.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("grudgelog").FullName;
    /// <summary>
    /// Plug-in log lines and window text are both read back from this writer, which replaces
    /// Console.Out for the test's lifetime.
    /// </summary>
    readonly StringWriter console = new StringWriter();
    readonly TextWriter stdout = Console.Out;
    readonly string today = DateTime.Now.ToString("yyyy-MM-dd");
    GrudgeLogMod mod;

    string ConfigFile => Path.Combine(dir, "local.grudgelog.cfg");
    string LogFile => Path.Combine(dir, "GrudgeLog", "deaths.json");

    public GrudgeLogTests()
    {
        // Points BepInEx's config path at the temp folder, so the plug-in creates its config and
        // its GrudgeLog folder there.
        Paths.ConfigPath = dir;
        Console.SetOut(console);
    }

    public void Dispose()
    {
        Console.SetOut(stdout);
        Directory.Delete(dir, true);
    }

    // A fresh start of the game: the given [Target] lines in the config (none: the file stays as
    // it is), the plug-in's statics as a new process has them, then the loader's Awake call.
    string Load(params string[] target)
    {
        // The section header is written first, so the given "Key = value" lines land under
        // [Target].
        if (target.Length > 0) File.WriteAllLines(ConfigFile, new[] { "[Target]" }.Concat(target));
        // lastDeathTime starts at -100, far enough in the past that the first death in a test is
        // never caught by the two-second repeat window.
        var fresh = new (string, object)[] { ("heightResolved", false), ("heightMember", null), ("lastDeathTime", -100f), ("deathLog", new DeathLog()) };
        foreach (var (name, value) in fresh)
            typeof(GrudgeLogMod).GetField(name, BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, value);
        console.GetStringBuilder().Clear();
        mod = new GrudgeLogMod();
        Call("Awake");
        // The scene load comes after Awake, as it would in the game.
        SceneManager.LoadScene("Game");
        // The console is cleared before Awake, so the returned text holds only this load's
        // messages, such as hook and warning lines.
        return console.ToString();
    }

    // The game calls a death method; returns what was logged and the entry it left.
    (string, DeathEntry) Kill(object player, string method, params object[] args)
    {
        console.GetStringBuilder().Clear();
        // The call goes through the patched method, so the hook records the death before this
        // returns; LastOrDefault yields null if nothing was written.
        player.GetType().GetMethod(method).Invoke(player, args);
        return (console.ToString(), ReadLog().entries.LastOrDefault());
    }

    // One OnGUI pass with the given event (the toggle key for KeyDown); returns the window text.
    string Gui(EventType type)
    {
        console.GetStringBuilder().Clear();
        // F8 matches the default ToggleKey, so a KeyDown pass opens or closes the window; other
        // event types just redraw it.
        Event.current = new Event { type = type, keyCode = KeyCode.F8 };
        Call("OnGUI");
        return console.ToString();
    }

    // Unity calls a component's messages by name.
    void Call(string name)
    {
        // The messages are non-public instance methods, so they are found with NonPublic binding
        // and invoked with no arguments.
        typeof(GrudgeLogMod).GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(mod, null);
    }

    DeathLog ReadLog()
    {
        return JsonUtility.FromJson<DeathLog>(File.ReadAllText(LogFile));
    }

    void WriteLog(params DeathEntry[] entries)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(LogFile));
        // Writes the same JSON shape the plug-in reads, so tests can seed history with chosen
        // timestamps and heights.
        File.WriteAllText(LogFile, JsonUtility.ToJson(new DeathLog { entries = entries.ToList() }, true));
    }

    static DeathEntry Entry(string cause, float height, string timestamp, string perk = "unknown")
    {
        // runSeconds is fixed at 75, which the window prints as 1:15.
        return new DeathEntry { cause = cause, height = height, runSeconds = 75f, perk = perk, timestamp = timestamp };
    }

    [Fact]
    public void Load_WritesTheFiveKeysAndTakesAnEditOnTheNextLoad()
    {
        Load();
        string cfg = File.ReadAllText(ConfigFile);
        foreach (string line in new[] { "[Target]", "PlayerTypeName = ENT_Player", "DeathMethodNames = Kill,Die,OnDeath",
                                        "PerkFieldName = ", "HeightMember = ", "[Menu]", "ToggleKey = F8" })
            Assert.Contains(line, cfg);

        // After the edit, the next Load hooks TestPlayer.Kill, which shows the config is re-read
        // on every start.
        File.WriteAllText(ConfigFile, cfg.Replace("PlayerTypeName = ENT_Player", "PlayerTypeName = TestPlayer"));
        Assert.Contains("Перехват: TestPlayer.Kill", Load());
    }

    [Fact]
    public void Load_CountsAnExistingLogAndWarnsOnAnUnreadableOne()
    {
        WriteLog(Entry("Spikes", 3f, today + "T10:00:00"), Entry("Lava", 4f, today + "T10:01:00"));
        Load("PlayerTypeName = TestPlayer");
        // Both seeded entries are stamped today, so the total and today's count are both 2.
        Assert.Contains("Total deaths: 2     Today: 2", Gui(EventType.KeyDown));

        File.WriteAllText(LogFile, "{ not json");
        // Broken JSON is reported as a warning, and the plug-in then behaves as if no deaths were
        // logged.
        Assert.Contains("[Warning] Grudge Log: LoadLog: ", Load());
        Assert.Contains("No deaths yet. Go get that first one!", Gui(EventType.KeyDown));
    }

    [Fact]
    public void Hook_PatchesTheListedNamesAndNamesWhatItFindsElse()
    {
        // Spaces around names are trimmed and the empty items between and after the commas are
        // skipped, so only Die and OnDeath are hooked.
        string log = Load("PlayerTypeName = TestPlayer", "DeathMethodNames = Die , ,OnDeath,");
        Assert.Contains("Перехват: TestPlayer.Die", log);
        Assert.Contains("Перехват: TestPlayer.OnDeath", log);
        Assert.DoesNotContain("TestPlayer.Kill", log);

        log = Load("PlayerTypeName = TestPlayer", "DeathMethodNames = Explode");
        // When no listed name exists, the plug-in lists candidate methods of the type, one per
        // line.
        Assert.Contains("В TestPlayer нет методов Explode. Кандидаты:", log);
        Assert.Contains(":    Kill", log);
        Assert.Contains(":    OnDeath", log);

        log = Load("PlayerTypeName = NoSuchPlayer");
        Assert.Contains("Класс 'NoSuchPlayer' не найден. Похожие типы:", log);
        Assert.Contains(":    TallPlayer", log);
        // The suggested similar types include TallPlayer but not Altimeter.
        Assert.DoesNotContain(":    Altimeter", log);
    }

    [Fact]
    public void Death_IsRecordedAndSummedUpOnceWithinTwoSeconds()
    {
        // The 2000 entry counts in the totals but not in today's tally, so Spikes has 1 today
        // before this kill, and the kill makes it #2.
        WriteLog(Entry("Spikes", 3f, "2000-01-01T10:00:00"), Entry("Spikes", 4f, today + "T00:00:01"));
        Load("PlayerTypeName = TestPlayer", "PerkFieldName = perk");
        TestPlayer player = new TestPlayer();
        player.transform.position = new Vector3(1f, 12.5f, 2f);

        var (log, entry) = Kill(player, "Kill", "Spikes");
        Assert.Contains("You died from Spikes at height 12.5. This is death #2 from this cause today.", log);
        Assert.Equal(("Spikes", 12.5f, "Glide"), (entry.cause, entry.height, entry.perk));
        Assert.InRange(entry.runSeconds, 0.0001f, 5f);
        Assert.StartsWith(today + "T", entry.timestamp);

        // This Lava death comes within two seconds of the Spikes one, so it is dropped and the log
        // stays at 2 seeded entries plus 1.
        Kill(player, "Kill", "Lava");
        Assert.Equal(3, ReadLog().entries.Count);
    }

    [Fact]
    public void Cause_IsTheFirstNonEmptyStringElseTheFirstEnumElseTheMethodName()
    {
        Load("PlayerTypeName = TestPlayer");
        // The int 5 is not a string, and "" is an empty string, so the enum Hazard.Lava becomes
        // the cause.
        Assert.Equal("Lava", Kill(new TestPlayer(), "Die", 5, "", Hazard.Lava).Item2.cause);
        Load("PlayerTypeName = TestPlayer");
        // With no arguments at all, the method name is the cause.
        Assert.Equal("OnDeath", Kill(new TestPlayer(), "OnDeath").Item2.cause);
    }

    [Fact]
    public void Height_ComesFromTheConfigThenTheGameManagerThenThePlayerThenY()
    {
        TestPlayer player = new TestPlayer();
        player.transform.position = new Vector3(0f, 3f, 0f);

        Altimeter.reading = 5f;
        Load("PlayerTypeName = TestPlayer", "HeightMember = Altimeter.reading");
        // The y of 3 is ignored because HeightMember names Altimeter.reading.
        Assert.Equal(5f, Kill(player, "Kill", "Fall").Item2.height);

        CL_GameManager.instance = new CL_GameManager { playerHeight = 9f };
        try
        {
            Load("PlayerTypeName = TestPlayer");
            Assert.Equal(9f, Kill(player, "Kill", "Fall").Item2.height);
        }
        finally { CL_GameManager.instance = null; }

        Load("PlayerTypeName = TallPlayer");
        // TallPlayer's correctedHeight of 77 is taken over its transform y.
        Assert.Equal(77f, Kill(new TallPlayer(), "Kill", "Fall").Item2.height);
        Load("PlayerTypeName = TestPlayer");
        // TestPlayer's jumpHeight is passed over, so the transform's y of 3 is used.
        Assert.Equal(3f, Kill(player, "Kill", "Fall").Item2.height);
        Load("PlayerTypeName = GhostPlayer");
        // GhostPlayer has no transform and no usable field, so the height is NaN.
        Assert.True(float.IsNaN(Kill(new GhostPlayer(), "Kill", "Fall").Item2.height));

        // The NaN survives a save and a load, and stays out of best and average.
        Load("PlayerTypeName = TestPlayer");
        string window = Gui(EventType.KeyDown);
        Assert.Contains("Total deaths: 5", window);
        // The log holds 5, 9, 77, 3 and NaN. Leaving NaN out, the best is 77 and the average is
        // (5+9+77+3)/4 = 94/4 = 23.5.
        Assert.Contains("Best height: 77     Average: 23.5", window);
    }

    [Fact]
    public void Perk_IsUnknownWhenUnsetAndAListIsJoined()
    {
        Load("PlayerTypeName = TestPlayer");
        Assert.Equal("unknown", Kill(new TestPlayer(), "Kill", "Saw").Item2.perk);
        // With perk "unknown", the row prints no bracketed perk, so the only "[" in the window is
        // the Refresh button.
        Assert.DoesNotContain("[", Gui(EventType.KeyDown).Replace("[ Refresh ]", ""));

        Load("PlayerTypeName = TestPlayer", "PerkFieldName = perks");
        Assert.Equal("Glide, Jump", Kill(new TestPlayer(), "Kill", "Saw").Item2.perk);
        // The row shows the cause, a height of 0 for a new TestPlayer at the origin, a run time
        // under a second shown as 0:00, and the joined perks.
        Assert.Contains("Saw  0  0:00  [Glide, Jump]", Gui(EventType.KeyDown));
    }

    [Fact]
    public void Window_TogglesShowsTheStatsAndRebuildsOnRefresh()
    {
        // A occurs 3 times and B twice; C, D, E and F once each, with heights 1 to 9 by position.
        string[] causes = { "C", "A", "B", "A", "B", "D", "A", "E", "F" };
        WriteLog(new[] { Entry("Old", 50f, "2000-01-01T09:00:00") }
                 .Concat(causes.Select((c, i) => Entry(c, i + 1, today + "T10:0" + i + ":00", i == 8 ? "Glide" : "unknown")))
                 .ToArray());
        Load("PlayerTypeName = TestPlayer");

        string n = Environment.NewLine;
        // The 50 from the old entry plus 1 to 9 gives 95 over 10 deaths, for an average of 9.5.
        // The top five causes today are listed, and the five newest deaths come newest first.
        Assert.Contains("=== Grudge Log  (F8 - close) ===" + n +
                        "Total deaths: 10     Today: 9" + n +
                        "Best height: 50     Average: 9.5" + n + n +
                        "Today's causes:" + n + "   A - 3" + n + "   B - 2" + n + "   C - 1" + n + "   D - 1" + n + "   E - 1" + n + n +
                        "Latest deaths (time, cause, height, run time, perk):" + n +
                        "   10:08  F  9  1:15  [Glide]" + n + "   10:07  E  8  1:15" + n + "   10:06  A  7  1:15" + n +
                        "   10:05  D  6  1:15" + n + "   10:04  B  5  1:15" + n + n +
                        "[ Refresh ]", Gui(EventType.KeyDown));

        // A log read anew shows only after a click on Refresh.
        WriteLog(Entry("Saw", 1f, today + "T11:00:00"));
        // Awake re-reads the one-entry log, but the open window keeps its earlier text until
        // Refresh is clicked.
        Call("Awake");
        Assert.Contains("Total deaths: 10", Gui(EventType.Repaint));
        // The click pass still draws the old stats; the rebuilt text shows on the next repaint.
        Assert.Contains("Total deaths: 10", Gui(EventType.MouseUp));
        Assert.Contains("Total deaths: 1 ", Gui(EventType.Repaint));

        // A second F8 KeyDown closes the window, so the pass draws nothing.
        Assert.Equal("", Gui(EventType.KeyDown));
    }
}
