/*
 * A BepInEx plugin that records each player death to deaths.json and shows a statistics window.
 * Init binds the config, loads the existing log and uses Harmony to attach a prefix to the player
 * type's death methods named in the config. Each hooked call passes through OnDeath, which builds
 * a DeathEntry from the call's arguments, a reflected height source and an optional perk field,
 * appends it and rewrites the whole file. The static hook and the instance OnGUI share deathLog
 * and the statsDirty flag, so the stats text is rebuilt only when a death or the Refresh button
 * marks it stale.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace GrudgeLog
{
    /// <summary>
    /// JsonUtility serializes these public fields. The timestamp uses the "s" pattern
    /// (yyyy-MM-ddTHH:mm:ss), which BuildStats and GenerateSummary rely on for prefix matching and
    /// slicing.
    /// </summary>
    [Serializable]
    public class DeathEntry
    {
        public string cause;
        public float height;
        public float runSeconds;
        public string perk;
        public string timestamp;
    }

    [Serializable]
    public class DeathLog
    {
        /// <summary>
        /// JsonUtility cannot serialize a bare list at the top level, so the list sits in this
        /// wrapper object.
        /// </summary>
        public List<DeathEntry> entries = new List<DeathEntry>();
    }

    // Records deaths to deaths.json and shows a stats menu.
    [BepInPlugin("local.grudgelog", "Grudge Log", "0.3.0")]
    public class GrudgeLogMod : BaseUnityPlugin
    {
        /// <summary>
        /// Static so the static Harmony prefix and the helpers can log. It is assigned in Init
        /// before anything else uses it.
        /// </summary>
        internal static ManualLogSource Log;

        // --- Target (from the log / dnSpy). Edit in config if these are wrong. ---
        static ConfigEntry<string> PlayerTypeName;
        /// <summary>
        /// A comma-separated list of method names. Only names that exist on the player type get
        /// patched.
        /// </summary>
        static ConfigEntry<string> DeathMethodNames;
        static ConfigEntry<string> PerkFieldName;
        static ConfigEntry<string> HeightMemberName;
        static ConfigEntry<KeyCode> ToggleKey;

        // --- stats menu ---
        bool showMenu = false;
        string statsText = "";
        /// <summary>
        /// Set by the static death hook and read by the instance OnGUI, so the stats are rebuilt
        /// lazily rather than on every GUI pass.
        /// </summary>
        static bool statsDirty = false;

        /// <summary>
        /// The small height is only a starting size, because GUILayout.Window grows the rect to fit
        /// its content.
        /// </summary>
        Rect windowRect = new Rect(20f, 20f, 460f, 10f);

        static DeathLog deathLog = new DeathLog();
        static string logPath;
        /// <summary>
        /// Starts far in the past so the 2-second repeat filter never swallows the first death.
        /// </summary>
        static float lastDeathTime = -100f;
        /// <summary>
        /// Reset on every scene load. A death's runSeconds is the time elapsed since this moment.
        /// </summary>
        static float runStart;

        const BindingFlags InstanceMembers = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
        const BindingFlags AnyMember = BindingFlags.Instance | BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Cached height source. heightResolved turns true even when no source is found, so the
        /// reflective search runs only once.
        /// </summary>
        static MemberInfo heightMember;
        static bool heightResolved = false;

        void Awake()
        {
            Init();
        }

        void Init()
        {
            // Log must be assigned before LoadLog or the patching code can report warnings.
            Log = Logger;

            PlayerTypeName = Config.Bind("Target", "PlayerTypeName", "ENT_Player",
                "Имя класса игрока (из лога/dnSpy). Это ПРЕДПОЛОЖЕНИЕ, проверьте.");
            DeathMethodNames = Config.Bind("Target", "DeathMethodNames", "Kill,Die,OnDeath",
                "Методы, вызываемые при смерти (через запятую). Патчатся только существующие.");
            PerkFieldName = Config.Bind("Target", "PerkFieldName", "",
                "Поле игрока со списком перков. Пусто = перк будет 'unknown'.");
            HeightMemberName = Config.Bind("Target", "HeightMember", "",
                "Откуда брать высоту, формат Тип.Член (например CL_GameManager.GetPlayerCorrectedHeight). Пусто = автопоиск, а если не нашли - координата Y.");
            ToggleKey = Config.Bind("Menu", "ToggleKey", KeyCode.F8,
                "Кнопка открытия/закрытия меню статистики");

            // Paths.ConfigPath is BepInEx's config folder. CreateDirectory does nothing if the
            // folder already exists.
            string dir = Path.Combine(Paths.ConfigPath, "GrudgeLog");
            Directory.CreateDirectory(dir);
            logPath = Path.Combine(dir, "deaths.json");

            // Depends on logPath, which is set on the line above.
            LoadLog();
            runStart = Time.realtimeSinceStartup;
            SceneManager.sceneLoaded += (scene, mode) => { runStart = Time.realtimeSinceStartup; };

            PatchDeathMethods();
        }

        // =====================================================================
        //                                  HOOK
        // =====================================================================

        void PatchDeathMethods()
        {
            // The type is matched by simple name across all loaded assemblies. If it is missing,
            // the plugin only logs name candidates and patches nothing.
            Type playerType = FindType(PlayerTypeName.Value);
            if (playerType == null)
            {
                Log.LogWarning("Класс '" + PlayerTypeName.Value + "' не найден. Похожие типы:");
                foreach (Type t in AllTypes().Where(t => Regex.IsMatch(t.Name, "player", RegexOptions.IgnoreCase)))
                    Log.LogWarning("   " + t.FullName);
                return;
            }

            var harmony = new Harmony("local.grudgelog");
            // For example, "Kill, Die,,OnDeath" becomes Kill, Die and OnDeath. Blank pieces are
            // dropped.
            string[] wanted = DeathMethodNames.Value.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();

            int patched = 0;
            // DeclaredOnly leaves out inherited methods. Every overload whose name matches is
            // patched.
            foreach (MethodInfo m in playerType.GetMethods(InstanceMembers | BindingFlags.DeclaredOnly))
            {
                if (!wanted.Contains(m.Name)) continue;
                try
                {
                    // The prefix returns void, so the original death method still runs after it.
                    // The entry therefore reflects the player's state just before death logic
                    // executes.
                    harmony.Patch(m, prefix: new HarmonyMethod(typeof(GrudgeLogMod), nameof(DeathPrefix)));
                    patched++;
                    Log.LogInfo("Перехват: " + playerType.Name + "." + m.Name);
                }
                catch (Exception e)
                {
                    Log.LogWarning("Не удалось пропатчить " + m.Name + ": " + e.Message);
                }
            }

            // When nothing is patched, it logs declared methods whose names look death-related so
            // the config can be corrected.
            if (patched == 0)
            {
                Log.LogWarning("В " + playerType.Name + " нет методов " + DeathMethodNames.Value + ". Кандидаты:");
                foreach (MethodInfo m in playerType.GetMethods(InstanceMembers | BindingFlags.DeclaredOnly)
                         .Where(m => Regex.IsMatch(m.Name, "kill|die|death|dead", RegexOptions.IgnoreCase)))
                    Log.LogWarning("   " + m.Name);
            }
        }

        /// <summary>
        /// Harmony fills these parameters by their special names. The try/catch keeps any failure
        /// in the recording from propagating into the game's own death method.
        /// </summary>
        static void DeathPrefix(object __instance, object[] __args, MethodBase __originalMethod)
        {
            try { OnDeath(__instance, __args, __originalMethod.Name); }
            catch (Exception e) { Log.LogWarning("OnDeath: " + e.Message); }
        }

        static void OnDeath(object player, object[] args, string methodName)
        {
            // Ignore repeat calls within 2 seconds (one death may reach several hooked methods).
            if (Time.realtimeSinceStartup - lastDeathTime < 2f) return;
            lastDeathTime = Time.realtimeSinceStartup;

            // Run time is measured against the last scene load, and the timestamp is local time in
            // the sortable "s" format.
            DeathEntry entry = new DeathEntry
            {
                cause = GetCause(args, methodName),
                height = GetHeight(player),
                runSeconds = Time.realtimeSinceStartup - runStart,
                perk = GetPerk(player),
                timestamp = DateTime.Now.ToString("s"),
            };

            // Each death rewrites the whole file synchronously, so file size and write cost grow
            // with the number of entries.
            deathLog.entries.Add(entry);
            SaveLog();
            statsDirty = true;

            Log.LogInfo(GenerateSummary(entry));
        }

        // =====================================================================
        //                                  LOG
        // =====================================================================

        static void SaveLog()
        {
            // The second argument turns on pretty-printed JSON. A write failure is logged, and the
            // entry still stays in memory.
            try { File.WriteAllText(logPath, JsonUtility.ToJson(deathLog, true)); }
            catch (Exception e) { Log.LogWarning("SaveLog: " + e.Message); }
        }

        static void LoadLog()
        {
            try
            {
                // If the file is missing, the empty log from the field initializer is kept. Parsed
                // null is replaced with an empty log.
                if (File.Exists(logPath))
                    deathLog = JsonUtility.FromJson<DeathLog>(File.ReadAllText(logPath)) ?? new DeathLog();
            }
            catch (Exception e)
            {
                Log.LogWarning("LoadLog: " + e.Message);
                deathLog = new DeathLog();
            }
        }

        /// <summary>
        /// The new entry is already in the list, so it counts itself. For example, a third "Fall"
        /// today reports #3.
        /// </summary>
        static string GenerateSummary(DeathEntry e)
        {
            string today = DateTime.Now.ToString("yyyy-MM-dd");
            int sameToday = deathLog.entries.Count(x => x.cause == e.cause && x.timestamp.StartsWith(today));
            return string.Format(CultureInfo.InvariantCulture,
                "You died from {0} at height {1:0.#}. This is death #{2} from this cause today.",
                e.cause, e.height, sameToday);
        }

        // =====================================================================
        //                                  MENU
        // =====================================================================

        void OnGUI()
        {
            // OnGUI runs several times per frame. Acting only on the KeyDown event and consuming
            // it with Use makes one press toggle the window once.
            Event ev = Event.current;
            if (ev != null && ev.type == EventType.KeyDown && ev.keyCode == ToggleKey.Value)
            {
                showMenu = !showMenu;
                // Opening the window forces a rebuild, so it never shows stale text.
                if (showMenu) statsDirty = true;
                ev.Use();
            }

            if (!showMenu) return;
            if (statsDirty) { statsText = BuildStats(); statsDirty = false; }

            // The returned rect is stored back so that dragging and auto-sizing persist between
            // frames. The id is a fixed window id.
            windowRect = GUILayout.Window(1728, windowRect, DrawWindow, "Grudge Log  (" + ToggleKey.Value + " - close)", GUILayout.Width(460));
        }

        void DrawWindow(int id)
        {
            GUILayout.Label(statsText);
            if (GUILayout.Button("Refresh")) statsDirty = true;
            // With no argument, the whole window acts as a drag handle. It is called after the
            // button so the button still receives its clicks.
            GUI.DragWindow();
        }

        static string BuildStats()
        {
            List<DeathEntry> all = deathLog.entries;
            // An empty log returns early, which also keeps Max and Average away from empty
            // sequences.
            if (all.Count == 0) return "No deaths yet. Go get that first one!";

            string today = DateTime.Now.ToString("yyyy-MM-dd");
            List<DeathEntry> todayEntries = all.Where(x => x.timestamp != null && x.timestamp.StartsWith(today)).ToList();
            // NaN heights come from players with no height source and no transform. They are
            // excluded so they don't poison Max and Average.
            List<float> heights = all.Where(x => !float.IsNaN(x.height)).Select(x => x.height).ToList();

            StringBuilder sb = new StringBuilder();
            sb.AppendLine("Total deaths: " + all.Count + "     Today: " + todayEntries.Count);
            if (heights.Count > 0)
                sb.AppendLine("Best height: " + heights.Max().ToString("0.#") + "     Average: " + heights.Average().ToString("0.#"));

            sb.AppendLine();
            sb.AppendLine("Today's causes:");
            // Groups today's deaths by cause and lists the five most frequent.
            foreach (var g in todayEntries.GroupBy(x => x.cause).OrderByDescending(g => g.Count()).Take(5))
                sb.AppendLine("   " + g.Key + " - " + g.Count());

            sb.AppendLine();
            sb.AppendLine("Latest deaths (time, cause, height, run time, perk):");
            // Takes the last five entries and reverses them so the newest appears first.
            foreach (DeathEntry e in all.Skip(Math.Max(0, all.Count - 5)).Reverse())
            {
                TimeSpan run = TimeSpan.FromSeconds(e.runSeconds);
                // In the "s" timestamp format, characters 11–15 are HH:mm. Shorter or null
                // timestamps show a placeholder.
                string clock = e.timestamp != null && e.timestamp.Length >= 16 ? e.timestamp.Substring(11, 5) : "--:--";
                // Run time is shown as whole minutes and two-digit seconds, so 125.4 seconds
                // prints as 2:05.
                sb.AppendLine("   " + clock + "  " + e.cause + "  " + e.height.ToString("0.#") + "  " +
                              ((int)run.TotalMinutes) + ":" + run.Seconds.ToString("00") +
                              (string.IsNullOrEmpty(e.perk) || e.perk == "unknown" ? "" : "  [" + e.perk + "]"));
            }
            return sb.ToString();
        }

        // =====================================================================
        //                               HELPERS
        // =====================================================================

        // First non-empty string or enum argument wins; otherwise use the method name.
        static string GetCause(object[] args, string methodName)
        {
            // For example, arguments (5, "lava") give "lava". Arguments of only numbers fall back
            // to the patched method's name, such as "Kill". Empty strings are skipped.
            if (args != null)
                foreach (object a in args)
                {
                    string s = a as string;
                    if (s != null && s.Length > 0) return s;
                    if (a != null && a.GetType().IsEnum) return a.ToString();
                }
            return methodName;
        }

        // Order: config override -> automatic search -> position.
        static float GetHeight(object player)
        {
            // Resolution is deferred until there is a player instance to probe with.
            if (!heightResolved) ResolveHeight(player);

            float v;
            if (heightMember != null && TryRead(heightMember, player, out v))
                return v;

            // The fallback is the object's world Y position, or NaN when the player is not a Unity
            // Component.
            Component c = player as Component;
            return c != null ? c.transform.position.y : float.NaN;
        }

        // Resolved once, on the first death.
        static void ResolveHeight(object player)
        {
            // Set before the search so that an exception inside it still prevents another attempt.
            heightResolved = true;
            try
            {
                // Search order: config -> CL_GameManager -> the player's own type.
                var owners = new[] { FindType("CL_GameManager"), player != null ? player.GetType() : null }
                             .Where(t => t != null).Distinct().ToList();

                string wanted = HeightMemberName.Value;
                // The split happens at the last dot. "CL_GameManager.GetPlayerCorrectedHeight"
                // gives the type "CL_GameManager" and the member "GetPlayerCorrectedHeight".
                if (!string.IsNullOrEmpty(wanted) && wanted.IndexOf('.') >= 0)
                {
                    string tn = wanted.Substring(0, wanted.LastIndexOf('.'));
                    string mn = wanted.Substring(wanted.LastIndexOf('.') + 1);
                    Type ot = FindType(tn);
                    if (ot != null)
                        heightMember = ot.GetMembers(AnyMember).FirstOrDefault(m => m.Name == mn);
                    Log.LogInfo(heightMember != null ? "Источник высоты (из конфига): " + wanted
                                                     : "Член из конфига не найден: " + wanted);
                }

                // Heuristic: log anything whose name contains height/altitude; the first readable one
                // that also mentions player/correct is taken, unless the config already chose one.
                foreach (Type type in owners)
                    foreach (MemberInfo m in type.GetMembers(AnyMember))
                    {
                        // Only methods, properties and fields can yield a value. Constructors,
                        // events and nested types are skipped.
                        if (m.MemberType != MemberTypes.Method && m.MemberType != MemberTypes.Property && m.MemberType != MemberTypes.Field)
                            continue;
                        if (!Regex.IsMatch(m.Name, "height|altitude", RegexOptions.IgnoreCase)) continue;

                        float test;
                        // The probe really invokes getters and methods, so every candidate runs
                        // once at the first death.
                        bool works = TryRead(m, player, out test);
                        Log.LogInfo("[height] " + type.Name + "." + m.Name + " (" + m.MemberType + ") = " + (works ? test.ToString() : "n/a"));
                        // The config choice wins because heightMember is filled only while it is
                        // still null.
                        if (heightMember == null && works && Regex.IsMatch(m.Name, "player|correct", RegexOptions.IgnoreCase))
                            heightMember = m;
                    }

                Log.LogInfo(heightMember != null
                    ? "Источник высоты: " + heightMember.ReflectedType.Name + "." + heightMember.Name
                    : "Источник высоты не найден, используем координату Y");
            }
            catch (Exception e)
            {
                Log.LogWarning("ResolveHeight: " + e.Message);
            }
        }

        // Reads a float from a field / property / parameterless float method; used for probing and reading.
        static bool TryRead(MemberInfo m, object player, out float v)
        {
            v = 0f;
            try
            {
                object raw;
                if (m is FieldInfo fi)
                {
                    // Only an exact float type qualifies. A double or int field returns false
                    // rather than being converted.
                    if (fi.FieldType != typeof(float)) return false;
                    object t = GetTarget(fi.ReflectedType, player, fi.IsStatic);
                    if (t == null && !fi.IsStatic) return false;
                    raw = fi.GetValue(t);
                }
                else if (m is PropertyInfo pi)
                {
                    MethodInfo getter = pi.GetGetMethod(true);
                    // Indexers and write-only properties are rejected.
                    if (getter == null || pi.PropertyType != typeof(float) || pi.GetIndexParameters().Length != 0) return false;
                    object t = GetTarget(pi.ReflectedType, player, getter.IsStatic);
                    if (t == null && !getter.IsStatic) return false;
                    raw = getter.Invoke(t, null);
                }
                else if (m is MethodInfo mi)
                {
                    // IsSpecialName excludes property accessors such as get_X, which are already
                    // handled through PropertyInfo.
                    if (mi.IsSpecialName || mi.ReturnType != typeof(float) || mi.GetParameters().Length != 0 || mi.ContainsGenericParameters)
                        return false;
                    object t = GetTarget(mi.ReflectedType, player, mi.IsStatic);
                    if (t == null && !mi.IsStatic) return false;
                    raw = mi.Invoke(t, null);
                }
                else return false;

                // An unboxing cast. The type checks above make it succeed, and any other failure
                // is caught and reported as false.
                v = (float)raw;
                return true;
            }
            catch { return false; }
        }

        // Static member -> null; the player if it fits; else a static field or property of the owner's own type, else null.
        static object GetTarget(Type owner, object player, bool isStatic)
        {
            if (isStatic) return null;
            // Instance members on the player's own type or its base types are read from the player
            // itself.
            if (player != null && owner.IsInstanceOfType(player)) return player;

            // For a non-static member on another type, a static field of that same type, such as
            // a singleton's instance, supplies the target.
            FieldInfo f = owner.GetFields(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                               .FirstOrDefault(x => x.FieldType == owner);
            // This may return null if that static field is not set yet. In that case TryRead
            // reports false for the instance member.
            if (f != null) return f.GetValue(null);

            PropertyInfo p = owner.GetProperties(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)
                                  .FirstOrDefault(x => x.PropertyType == owner && x.CanRead && x.GetIndexParameters().Length == 0);
            return p != null ? p.GetValue(null, null) : null;
        }

        static string GetPerk(object player)
        {
            // Without a configured field name or a player, the perk is "unknown", which BuildStats
            // hides.
            if (string.IsNullOrEmpty(PerkFieldName.Value) || player == null) return "unknown";
            object v = player.GetType().GetField(PerkFieldName.Value, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(player);
            if (v == null) return "unknown";
            // Strings are checked before IEnumerable because a string would otherwise be joined
            // character by character.
            if (v is string) return v.ToString();
            // A collection such as ["Speed","Grip"] becomes "Speed, Grip", and null items print as
            // "?".
            if (v is IEnumerable e) return string.Join(", ", e.Cast<object>().Select(x => x?.ToString() ?? "?").ToArray());
            return v.ToString();
        }

        static IEnumerable<Type> AllTypes()
        {
            return AppDomain.CurrentDomain.GetAssemblies().SelectMany(a =>
            {
                // GetTypes throws when an assembly has types that cannot be loaded, and such an
                // assembly contributes no types at all.
                try { return a.GetTypes(); } catch { return new Type[0]; }
            });
        }

        static Type FindType(string name)
        {
            // Namespaces are ignored and the first match wins. Each call rescans every loaded
            // assembly.
            return AllTypes().FirstOrDefault(t => t.Name == name);
        }
    }
}
