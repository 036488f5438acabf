// Plain stand-in for the RyLib P menu library: headers with pages, the settings mod tab, sections and their
// controls, player-row actions and kill-log actions, for local runs and tests. Everything registered is kept
// so the host program can list it, click it and set its values.
using BepInEx.Configuration;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using UnityEngine;

namespace RyLib
{
    public enum StockRowButton { Weapons, Drop, Slay, Kick, Hearing }

    public static class PMenu
    {
        public static readonly List<Page> Pages = new List<Page>();

        public static Header Header(string guid, string title, string icon) { return new Header { Title = title }; }

        public static Page ModTab(string guid, string title, string icon, bool enabled)
        {
            var p = new Page { Title = "Settings: " + title, Visible = () => true };
            Pages.Add(p);
            return p;
        }

        public static void Clear()
        {
            Pages.Clear();
            PlayerRow.Actions.Clear();
            KillLog.Enabled.Clear();
        }
    }

    public class Header
    {
        public string Title;

        public Page Page(string guid, string title, string icon, bool enabled, Func<bool> visible)
        {
            var p = new Page { Title = Title + " > " + title, Visible = visible };
            PMenu.Pages.Add(p);
            return p;
        }
    }

    public class Page
    {
        public string Title;
        public Func<bool> Visible;
        public readonly List<Section> Sections = new List<Section>();

        public void Section(string guid, string title, Action<Section> build)
        {
            var s = new Section { Title = title };
            build(s);
            Sections.Add(s);
        }
    }

    /// <summary>One menu control. Show prints its current state; Click and Set act on it.</summary>
    public class Control
    {
        public string Label;
        public Func<string> Show = () => "";
        public Action Click;
        public Action<string> Set;
    }

    public class Section
    {
        public string Title;
        public readonly List<Control> Controls = new List<Control>();

        private void Add(string label, Func<string> show, Action click, Action<string> set)
        {
            Controls.Add(new Control { Label = label, Show = show, Click = click, Set = set });
        }

        public void Button(string label, Action onClick, string icon = null, string tooltip = null)
        {
            Add(label, () => "[button]", onClick, null);
        }

        /// <summary>The first click arms the button for five seconds; a second click in that time runs it.</summary>
        public void ConfirmButton(string label, Action onClick, string icon = null, string tooltip = null)
        {
            float armedUntil = -1f;
            Add(label, () => Time.unscaledTime < armedUntil ? "[button, armed: click again]" : "[button, click twice]", () =>
            {
                if (Time.unscaledTime >= armedUntil) { armedUntil = Time.unscaledTime + 5f; Console.WriteLine("[menu] " + label + ": click again to confirm"); return; }
                armedUntil = -1f;
                onClick();
            }, null);
        }

        public void Toggle(string label, ConfigEntry<bool> entry, string icon = null)
        {
            Add(label, () => entry.Value ? "on" : "off", () => entry.Value = !entry.Value, v => entry.Value = v == "on" || v == "true");
        }

        public void Slider(string label, ConfigEntry<float> entry, float min, float max, float step, string format)
        {
            Add(label, () => entry.Value.ToString(format, CultureInfo.InvariantCulture) + " (" + min.ToString(CultureInfo.InvariantCulture) + ".." + max.ToString(CultureInfo.InvariantCulture) + ")", null, v =>
            {
                var f = Math.Min(max, Math.Max(min, float.Parse(v, CultureInfo.InvariantCulture)));
                entry.Value = (float)Math.Round(Math.Round((f - min) / step) * step + min, 4);
            });
        }

        public void Slider(string label, ConfigEntry<int> entry, int min, int max)
        {
            Add(label, () => entry.Value + " (" + min + ".." + max + ")", null, v => entry.Value = Math.Min(max, Math.Max(min, int.Parse(v))));
        }

        public void TextField(string label, ConfigEntry<string> entry)
        {
            Add(label, () => "\"" + entry.Value + "\"", null, v => entry.Value = v);
        }

        /// <summary>Lists the enum's values by their text; a value is chosen by that text or by its name.</summary>
        public void Dropdown<T>(string label, ConfigEntry<T> entry, Func<T, string> text = null) where T : struct, Enum
        {
            Func<T, string> t = text ?? (v => v.ToString());
            Add(label, () => t(entry.Value) + " (" + string.Join(", ", Enum.GetValues(typeof(T)).Cast<T>().Select(t)) + ")", null, v =>
            {
                var all = Enum.GetValues(typeof(T)).Cast<T>();
                var found = all.Where(x => string.Equals(t(x), v, StringComparison.OrdinalIgnoreCase) || string.Equals(x.ToString(), v, StringComparison.OrdinalIgnoreCase)).ToList();
                if (found.Count == 0) throw new ArgumentException("no option '" + v + "'");
                entry.Value = found[0];
            });
        }

        /// <summary>A button showing text(value); a click moves the entry to its next enum value while enabled says so.</summary>
        public void Cycle<T>(string label, ConfigEntry<T> entry, Func<T, string> text, Func<T, bool> enabled) where T : struct, Enum
        {
            Add(label, () => text(entry.Value) + (enabled(entry.Value) ? "" : " [disabled]"), () =>
            {
                if (!enabled(entry.Value)) { Console.WriteLine("[menu] " + label + " is disabled"); return; }
                var all = Enum.GetValues(typeof(T)).Cast<T>().ToList();
                entry.Value = all[(all.IndexOf(entry.Value) + 1) % all.Count];
            }, null);
        }
    }

    public class RowAction
    {
        public string Label;
        public StockRowButton Stock;
        public Action<int> Run;
        public Func<bool> Visible;
    }

    public static class PlayerRow
    {
        public static readonly List<RowAction> Actions = new List<RowAction>();

        public static void AddAction(string guid, string label, StockRowButton stock, Action<int> run, Func<bool> visible)
        {
            Actions.Add(new RowAction { Label = label, Stock = stock, Run = run, Visible = visible });
        }
    }

    /// <summary>The admin kill log shows the player-row actions on its rows while any mod's callback turns it on.</summary>
    public static class KillLog
    {
        public static readonly List<Func<bool>> Enabled = new List<Func<bool>>();

        public static void EnableActions(string guid, Func<bool> enabled) { Enabled.Add(enabled); }

        public static bool On { get { return Enabled.Any(e => e()); } }
    }
}
