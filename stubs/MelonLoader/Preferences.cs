// Stand-in for the mod loader's preferences: categories of typed entries kept in the TOML file
// UserData/MelonPreferences.cfg under the working folder (one table per category), read and written
// with Tomlet. A value already in the file wins over the default given to CreateEntry.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using MelonLoader.Preferences;
using Tomlet;
using Tomlet.Models;

namespace MelonLoader.Preferences
{
    /// <summary>The type of CreateEntry's validator parameter (the mod passes none).</summary>
    public abstract class ValueValidator { }
}

namespace MelonLoader
{
    public static class MelonPreferences
    {
        internal static readonly List<MelonPreferences_Category> Categories = new List<MelonPreferences_Category>();
        private static TomlDocument _doc;      // the file as read on first use
        private static string _docPath;        // the file _doc was read from (re-read if the working folder moves)

        /// <summary>
        /// The folder comes from the working directory, read again on each use. The loader itself
        /// keeps this file in its UserData folder under the game directory.
        /// </summary>
        public static string FilePath => Path.Combine(Directory.GetCurrentDirectory(), "UserData", "MelonPreferences.cfg");

        public static MelonPreferences_Category CreateCategory(string identifier, string display_name = null, bool is_hidden = false, bool is_inlined = false)
        {
            foreach (var c in Categories) if (c.Identifier == identifier) return c;
            var cat = new MelonPreferences_Category(identifier, display_name ?? identifier, is_hidden, is_inlined);
            Categories.Add(cat);
            return cat;
        }

        /// <summary>The stored table of a category, or null.</summary>
        internal static TomlTable StoredTable(string category)
        {
            if (_doc == null || _docPath != FilePath) { _doc = ReadFile(); _docPath = FilePath; }
            return _doc.TryGetValue(category, out TomlValue v) ? v as TomlTable : null;
        }

        private static TomlDocument ReadFile()
        {
            string path = FilePath;
            if (!File.Exists(path)) return TomlDocument.CreateEmpty();
            try { return new TomlParser().Parse(File.ReadAllText(path)); }
            catch (Exception ex)
            {
                new MelonLogger.Instance("Preferences").Error("could not read " + path + ": " + ex.Message);
                return TomlDocument.CreateEmpty();
            }
        }

        /// <summary>Writes one category's table into the file, keeping the other tables in it.</summary>
        internal static void Save(MelonPreferences_Category cat)
        {
            TomlDocument doc = ReadFile();
            // keys of entries not created yet (in this run) stay as they are in the file
            var table = new TomlTable();
            if (doc.TryGetValue(cat.Identifier, out TomlValue old) && old is TomlTable oldTable)
                foreach (var kv in oldTable.Entries) table.Entries[kv.Key] = kv.Value;
            foreach (var e in cat.Entries)
            {
                if (e.DontSaveDefault && e.IsDefault) table.Entries.Remove(e.Identifier);
                else table.Entries[e.Identifier] = e.ToToml();
            }
            doc.Entries[cat.Identifier] = table;
            foreach (var kv in doc.Entries) if (kv.Value is TomlTable t) t.ForceNoInline = true;
            string path = FilePath;
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, doc.SerializedValue);
            _doc = doc; _docPath = path;
        }

        /// <summary>
        /// Only bool, float and string (with null written as an empty string) can be stored in this
        /// stub, and any other type throws NotSupportedException. The loader also maps other types
        /// through Tomlet, such as int, double and arrays.
        /// </summary>
        internal static TomlValue ToToml(object v)
        {
            switch (v)
            {
                case bool b: return TomlBoolean.ValueOf(b);
                // shortest text of the float, so 1.6f is written (and read back) as 1.6
                case float f: return new TomlDouble(double.Parse(f.ToString("R", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture));
                case string s: return new TomlString(s);
                case null: return new TomlString("");
                default: throw new NotSupportedException("preference type " + v.GetType().Name + " (bool, float, string only)");
            }
        }

        internal static bool FromToml(TomlValue v, Type t, out object value)
        {
            value = null;
            if (t == typeof(bool) && v is TomlBoolean b) value = b.Value;
            else if (t == typeof(float) && v is TomlDouble d) value = (float)d.Value;
            else if (t == typeof(float) && v is TomlLong l) value = (float)l.Value;
            else if (t == typeof(string) && v is TomlString s) value = s.Value;
            return value != null;
        }
    }

    public class MelonPreferences_Category
    {
        internal MelonPreferences_Category(string id, string displayName, bool hidden, bool inlined)
        {
            Identifier = id; DisplayName = displayName; IsHidden = hidden; IsInlined = inlined;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
        public bool IsHidden { get; }
        public bool IsInlined { get; }
        public List<MelonPreferences_Entry> Entries { get; } = new List<MelonPreferences_Entry>();

        /// <summary>
        /// The validator argument is ignored in this stub, so values are never checked against it.
        /// In the loader, an entry's values are checked by its validator.
        /// </summary>
        public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null,
            string description = null, bool is_hidden = false, bool dont_save_default = false,
            ValueValidator validator = null, string oldIdentifier = null)
        {
            foreach (var old in Entries)
                if (old.Identifier == identifier) return (MelonPreferences_Entry<T>)old;
            MelonPreferences.ToToml(default_value);   // rejects unsupported types up front
            var e = new MelonPreferences_Entry<T>
            {
                Identifier = identifier, DisplayName = display_name ?? identifier, Description = description,
                IsHidden = is_hidden, DontSaveDefault = dont_save_default, Category = this,
                DefaultValue = default_value,
            };
            e.Value = default_value;
            TomlTable stored = MelonPreferences.StoredTable(Identifier);
            if (stored != null && (stored.TryGetValue(identifier, out TomlValue v)
                || (oldIdentifier != null && stored.TryGetValue(oldIdentifier, out v))))
                e.Load(v);
            Entries.Add(e);
            return e;
        }

        /// <summary>Writes this category's current values into the preferences file.</summary>
        public void SaveToFile(bool printmsg = true)
        {
            MelonPreferences.Save(this);
            if (printmsg) new MelonLogger.Instance("Preferences").Msg("Preferences saved to UserData/MelonPreferences.cfg (" + Identifier + ")");
        }
    }

    public abstract class MelonPreferences_Entry
    {
        public string Identifier { get; internal set; }
        public string DisplayName { get; internal set; }
        public string Description { get; internal set; }
        public bool IsHidden { get; internal set; }
        public bool DontSaveDefault { get; internal set; }
        public MelonPreferences_Category Category { get; internal set; }

        public abstract void ResetToDefault();
        internal abstract bool IsDefault { get; }
        internal abstract TomlValue ToToml();
        internal abstract void Load(TomlValue v);
    }

    public class MelonPreferences_Entry<T> : MelonPreferences_Entry
    {
        private T _value;

        public T DefaultValue { get; set; }

        /// <summary>
        /// Setting Value here only stores it. The loader's entry also raises its value-changed
        /// events, which this stub does not have.
        /// </summary>
        public T Value
        {
            get => _value;
            set => _value = value;
        }

        public override void ResetToDefault() => Value = DefaultValue;
        internal override bool IsDefault => EqualityComparer<T>.Default.Equals(_value, DefaultValue);
        internal override TomlValue ToToml() => MelonPreferences.ToToml(_value);

        internal override void Load(TomlValue v)
        {
            if (MelonPreferences.FromToml(v, typeof(T), out object o)) Value = (T)o;
            else new MelonLogger.Instance("Preferences").Warning("preference " + Category.Identifier + "." + Identifier
                + ": stored value " + v.SerializedValue + " is not a " + typeof(T).Name + ", keeping " + _value);
        }
    }
}
