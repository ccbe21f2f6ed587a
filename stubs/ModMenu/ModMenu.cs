// Stand-in for the "FATE Mod Menu" mod: not that mod; it holds the sliders and text boxes other plugins register and lets the host list and set them.
using System;
using System.Collections.Generic;
using System.Globalization;
using BepInEx;

namespace FateModMenu
{
    /// <summary>
    /// A menu of entries, each found by its label. Registering a label again replaces that entry in
    /// place. Nothing is drawn; the host reads the entries as text and changes them as the player would.
    /// </summary>
    [BepInPlugin("standin.fate.modmenu", "FATE Mod Menu", "1.0.0")]
    public sealed class ModMenu : BaseUnityPlugin
    {
        /// <summary>The loaded menu; null until the loader has added it.</summary>
        public static ModMenu Instance { get; private set; }

        private readonly List<Entry> entries = new List<Entry>();

        private void Awake()
        {
            Instance = this;
        }

        public bool HasEntry(string label)
        {
            return Find(label) != null;
        }

        /// <summary>An integer slider from min to max; valueText names the current value.</summary>
        public void AddSlider(string label, int min, int max, Func<int> value, Func<string> valueText, Action<int> onChange)
        {
            Put(new Entry { Label = label, Min = min, Max = max, SliderValue = value, ValueText = valueText, OnSlider = onChange });
        }

        public void AddTextBox(string label, Func<string> value, Action<string> onChange)
        {
            Put(new Entry { Label = label, TextValue = value, OnText = onChange });
        }

        /// <summary>
        /// For the host: one line per entry in registration order, "label: 2 (name) [0..5]" for a
        /// slider and "label: \"text\"" for a text box.
        /// </summary>
        public List<string> List()
        {
            List<string> lines = new List<string>();
            foreach (Entry entry in entries)
            {
                if (entry.OnSlider != null)
                    lines.Add(entry.Label + ": " + entry.SliderValue() + " (" + entry.ValueText() + ") [" + entry.Min + ".." + entry.Max + "]");
                else
                    lines.Add(entry.Label + ": \"" + entry.TextValue() + "\"");
            }
            return lines;
        }

        /// <summary>
        /// For the host: moves a slider (the value is clamped to its range, as a slider cannot go
        /// further) or types the text into a text box. False for an unknown label or a slider value
        /// that is not a whole number.
        /// </summary>
        public bool Set(string label, string value)
        {
            Entry entry = Find(label);
            if (entry == null) return false;
            if (entry.OnText != null)
            {
                entry.OnText(value ?? string.Empty);
                return true;
            }
            int number;
            if (!int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) return false;
            entry.OnSlider(Math.Max(entry.Min, Math.Min(entry.Max, number)));
            return true;
        }

        private Entry Find(string label)
        {
            return entries.Find(entry => string.Equals(entry.Label, label, StringComparison.OrdinalIgnoreCase));
        }

        private void Put(Entry entry)
        {
            int index = entries.FindIndex(old => string.Equals(old.Label, entry.Label, StringComparison.OrdinalIgnoreCase));
            if (index >= 0) entries[index] = entry;
            else entries.Add(entry);
        }

        private sealed class Entry
        {
            public string Label;
            public int Min;
            public int Max;
            public Func<int> SliderValue;
            public Func<string> ValueText;
            public Action<int> OnSlider;
            public Func<string> TextValue;
            public Action<string> OnText;
        }
    }
}
