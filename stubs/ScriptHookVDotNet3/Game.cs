// Stand-in for the ScriptHookVDotNet v3 Game, Script, ScriptSettings, Scaleform and Audio: controls and
// user input come from StandIn (the host's commands), settings are a real ini store.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace GTA
{
    /// <summary>Game controls, numbered as in the game.</summary>
    public enum Control
    {
        Attack = 24,
        Aim = 25,
        // Cellphone* are aliases; this order makes ToString give the Phone* names under Mono.
        PhoneLeft = 174,
        CellphoneLeft = PhoneLeft,
        PhoneRight = 175,
        CellphoneRight = PhoneRight,
        CellphoneSelect = 176,
        PhoneSelect = CellphoneSelect,
        PhoneCancel = 177,
        CellphoneCancel = PhoneCancel,
        FrontendDown = 187,
        FrontendUp = 188,
        FrontendLeft = 189,
        FrontendRight = 190,
        FrontendAccept = 201,
        FrontendCancel = 202,
        CursorAccept = 237,
        CursorCancel = 238,
        CursorX = 239,
        CursorY = 240,
        MpTextChatAll = 245,
    }

    public enum Language
    {
        American,
        French,
        German,
        Italian,
        Spanish,
        Portuguese,
        Polish,
        Russian,
        Korean,
        ChineseTraditional,
        Japanese,
        Mexican,
        ChineseSimplified,
    }

    public enum MeasurementSystem
    {
        Metric,
        Imperial,
    }

    public enum WindowTitle
    {
        EnterMessage20,
    }

    /// <summary>Game state; controls follow StandIn.PressControl.</summary>
    public static class Game
    {
        private static readonly Dictionary<string, string> labels = new Dictionary<string, string> { { "HUD_INPUT2", "Select" }, { "HUD_INPUT3", "Back" } };

        public static Player Player => StandIn.Player;

        /// <summary>Milliseconds of game time.</summary>
        public static int GameTime => (int)StandIn.GameTime;

        /// <summary>Seconds the last frame took.</summary>
        public static float LastFrameTime => StandIn.LastFrameTime;

        public static float FPS => StandIn.LastFrameTime > 0 ? 1f / StandIn.LastFrameTime : 30f;
        /// <summary>
        /// Fixed values in this stub; the game reports the player's language and unit settings.
        /// </summary>
        public static Language Language => Language.American;
        public static MeasurementSystem MeasurementSystem => MeasurementSystem.Metric;
        public static bool IsWaypointActive => StandIn.Waypoint != null;
        public static bool IsControlPressed(Control control) => StandIn.IsPressed(control);
        /// <summary>
        /// Gives the same answer as IsControlPressed in this stub, while the game answers true only
        /// on the frame the press begins.
        /// </summary>
        public static bool IsControlJustPressed(Control control) => StandIn.IsPressed(control);
        public static bool IsControlJustReleased(Control control) => StandIn.IsReleased(control);
        public static bool IsControlEnabled(Control control) => true;
        public static float GetControlValueNormalized(Control control) => control == Control.CursorX ? StandIn.Cursor.X : control == Control.CursorY ? StandIn.Cursor.Y : IsControlPressed(control) ? 1f : 0f;
        /// <summary>Sets a control for the next frame: a value above 0 reads as pressed then.</summary>
        public static void SetControlValueNormalized(Control control, float value) { if (value > 0) StandIn.PressControl(control); }
        /// <summary>
        /// Does nothing in this stub, whereas the game blocks the control for the current frame.
        /// </summary>
        public static void DisableControlThisFrame(Control control) { }
        public static void EnableControlThisFrame(Control control) { }

        /// <summary>The text of a game label; unknown labels give the label itself.</summary>
        public static string GetLocalizedString(string entry) => labels.TryGetValue(entry, out string text) ? text : entry;

        /// <summary>The next queued answer (StandIn.QueueUserInput), else the default text.</summary>
        public static string GetUserInput(WindowTitle windowTitle, string defaultText, int maxLength)
        {
            string text = StandIn.NextInput(defaultText) ?? "";
            return text.Length > maxLength ? text.Substring(0, maxLength) : text;
        }
    }

    /// <summary>Base class of a script; the host raises its events.</summary>
    public abstract class Script
    {
        public event EventHandler Tick;
        public event EventHandler Aborted;
        public event KeyEventHandler KeyDown;
        public event KeyEventHandler KeyUp;

        /// <summary>Milliseconds between ticks.</summary>
        public int Interval { get; set; }

        public static void Wait(int ms) => Thread.Sleep(ms);
        /// <summary>
        /// Does nothing in this stub, whereas ScriptHookVDotNet hands control back to the game for
        /// a frame.
        /// </summary>
        public static void Yield() { }

        internal void RaiseTick() => Tick?.Invoke(this, EventArgs.Empty);
        internal void RaiseAborted() => Aborted?.Invoke(this, EventArgs.Empty);
        internal void RaiseKey(KeyEventArgs e, bool down) => (down ? KeyDown : KeyUp)?.Invoke(this, e);
    }

    /// <summary>An ini file: sections and keys in insertion order, looked up ignoring case.</summary>
    public sealed class ScriptSettings
    {
        private readonly string path;
        private readonly OrderedDictionary sections = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);

        private ScriptSettings(string path)
        {
            this.path = path;
        }

        /// <summary>Reads the file; a missing file gives an empty store.</summary>
        public static ScriptSettings Load(string filename)
        {
            ScriptSettings settings = new ScriptSettings(filename);
            if (!File.Exists(filename))
                return settings;
            string section = "";
            foreach (string raw in File.ReadAllLines(filename))
            {
                string line = raw.Trim();
                if (line.StartsWith("[") && line.EndsWith("]"))
                    section = line.Substring(1, line.Length - 2).Trim();
                else if (line.Length > 0 && !line.StartsWith(";") && line.Contains('='))
                    settings.Set(section, line.Substring(0, line.IndexOf('=')).Trim(), line.Substring(line.IndexOf('=') + 1).Trim());
            }
            return settings;
        }

        public T GetValue<T>(string section, string name, T defaultvalue = default)
        {
            if (!(Section(section, false)?[name] is string text))
                return defaultvalue;
            try
            {
                return typeof(T).IsEnum ? (T)Enum.Parse(typeof(T), text, true) : (T)Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
            }
            catch (Exception)
            {
                return defaultvalue;
            }
        }

        public void SetValue<T>(string section, string name, T value) => Set(section, name, value is IFormattable f ? f.ToString(null, CultureInfo.InvariantCulture) : value?.ToString() ?? "");

        public bool RemoveKey(string section, string name)
        {
            OrderedDictionary keys = Section(section, false);
            if (keys == null || !keys.Contains(name))
                return false;
            keys.Remove(name);
            return true;
        }

        /// <summary>Writes "[section]" and "key=value" lines; false when the file can't be written.</summary>
        public bool Save()
        {
            try
            {
                File.WriteAllLines(path, sections.Keys.Cast<string>().SelectMany(s => new[] { "[" + s + "]" }
                    .Concat(((OrderedDictionary)sections[s]).Cast<System.Collections.DictionaryEntry>().Select(e => e.Key + "=" + e.Value)).Concat(new[] { "" })));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>Sets the value; an existing key keeps its written name.</summary>
        private void Set(string section, string name, string value)
        {
            OrderedDictionary keys = Section(section, true);
            int index = keys.Keys.Cast<string>().ToList().FindIndex(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase));
            if (index < 0)
                keys.Add(name, value);
            else
                keys[index] = value;
        }

        private OrderedDictionary Section(string section, bool create)
        {
            if (sections[section] == null && create)
                sections[section] = new OrderedDictionary(StringComparer.OrdinalIgnoreCase);
            return (OrderedDictionary)sections[section];
        }
    }

    /// <summary>A scaleform movie; Render2D records every function call it keeps (CLEAR_ALL empties them).</summary>
    public sealed class Scaleform
    {
        private readonly string name;
        private readonly List<string> calls = new List<string>();

        private Scaleform(string name)
        {
            this.name = name;
        }

        /// <summary>
        /// Always true in this stub, whereas a game movie is loaded asynchronously and reports
        /// false until it is ready.
        /// </summary>
        public bool IsLoaded => true;

        public static Scaleform RequestMovie(string scaleformID) => new Scaleform(scaleformID);

        public void CallFunction(string function, params object[] arguments)
        {
            string call = (function + " " + string.Join(",", arguments.Select(a => a is string s ? "\"" + s + "\"" : a is float f ? StandIn.N(f) : Convert.ToString(a, CultureInfo.InvariantCulture)))).TrimEnd();
            lock (calls)
            {
                if (function == "CLEAR_ALL")
                    calls.Clear();
                // Identical calls are kept only once, and all are replayed on every Render2D; the
                // game runs each call once, when it is made.
                if (!calls.Contains(call))
                    calls.Add(call);
            }
        }

        public void Render2D()
        {
            lock (calls)
                calls.ForEach(c => StandIn.Draw("scaleform " + name + " " + c));
        }
    }

    public static class Audio
    {
        /// <summary>
        /// Plays nothing in this stub.
        /// </summary>
        public static void PlaySoundFrontendAndForget(string soundFile, string soundSet = null, bool enableOnReplay = true) { }
    }
}
