/*
 * Stand-in for the game's data library ("Dec"): a small working replacement. A dec is a named
 * definition; Database<T> holds the decs of one type by name; DecLoader reads decs from XML files
 * (element name = dec type, decName attribute, child elements = fields, references to other decs
 * by name, <li> items for lists) and calls PostLoad on every dec once all are loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace Dec
{
    public class Dec
    {
        public string DecName;
        public virtual void PostLoad(Action<string> reporter) { }
        public override string ToString() => DecName;
    }

    public static class Database<T> where T : Dec
    {
        public static T Get(string name) => Database.Find(typeof(T), name) as T;
        public static IEnumerable<T> List => Database.All().OfType<T>();
    }

    public static class Database
    {
        private static readonly Dictionary<Type, Dictionary<string, Dec>> _byType = new();

        public static T Create<T>(string decName) where T : Dec, new()
        {
            var d = new T { DecName = decName };
            Register(d);
            return d;
        }

        public static void Register(Dec d)
        {
            // A dec is found under its own type and under every base type up to Dec.
            for (var t = d.GetType(); t != null && typeof(Dec).IsAssignableFrom(t); t = t.BaseType)
            {
                if (!_byType.TryGetValue(t, out var map)) _byType[t] = map = new Dictionary<string, Dec>(StringComparer.Ordinal);
                map[d.DecName] = d;
            }
        }

        internal static Dec Find(Type t, string name)
            => name != null && _byType.TryGetValue(t, out var map) && map.TryGetValue(name, out var d) ? d : null;

        public static IEnumerable<Dec> All()
            => _byType.TryGetValue(typeof(Dec), out var map) ? map.Values : Enumerable.Empty<Dec>();
    }

    /// <summary>Reads decs from XML files; resolves dec references and lists, then runs PostLoad.</summary>
    public static class DecLoader
    {
        private static readonly List<(Dec dec, XElement xml)> _pending = new();
        private static readonly List<Assembly> _assemblies = new();

        /// <summary>Creates the decs of one file; their fields are filled by <see cref="Finish"/>.</summary>
        public static void AddFile(string path, IEnumerable<Assembly> assemblies, Action<string> report)
        {
            foreach (var a in assemblies) if (!_assemblies.Contains(a)) _assemblies.Add(a);
            foreach (var e in XDocument.Load(path).Root.Elements())
            {
                var type = _assemblies.SelectMany(SafeTypes).FirstOrDefault(t => t.Name == e.Name.LocalName && typeof(Dec).IsAssignableFrom(t));
                if (type == null) { report($"{Path.GetFileName(path)}: no dec type {e.Name.LocalName}"); continue; }
                var name = (string)e.Attribute("decName");
                var dec = Database.Find(type, name) ?? (Dec)Activator.CreateInstance(type);
                dec.DecName = name;
                Database.Register(dec);
                _pending.Add((dec, e));
            }
        }

        /// <summary>Fills every pending dec's fields, then calls PostLoad on each of them.</summary>
        public static void Finish(Action<string> report)
        {
            var done = _pending.ToList();
            _pending.Clear();
            foreach (var (dec, xml) in done)
                Fill(dec, xml, report);
            foreach (var (dec, _) in done) dec.PostLoad(report);
        }

        private static void Fill(object target, XElement xml, Action<string> report)
        {
            foreach (var f in xml.Elements())
            {
                var fi = target.GetType().GetField(f.Name.LocalName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (fi == null) { report($"{target}: no field {f.Name.LocalName}"); continue; }
                try { fi.SetValue(target, Parse(fi.FieldType, f)); }
                catch (Exception ex) { report($"{target}.{fi.Name}: {ex.Message}"); }
            }
        }

        private static object Parse(Type t, XElement e)
        {
            // An object that is not a dec is written in place, its class named by the Class attribute.
            if ((string)e.Attribute("Class") is string cls)
            {
                var type = _assemblies.SelectMany(SafeTypes).First(x => x.Name == cls && t.IsAssignableFrom(x));
                var o = Activator.CreateInstance(type);
                Fill(o, e, _ => { });
                return o;
            }
            if (typeof(Dec).IsAssignableFrom(t))
                return Database.Find(t, e.Value.Trim()) ?? throw new InvalidOperationException($"no {t.Name} named {e.Value.Trim()}");
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                var list = (IList)Activator.CreateInstance(t);
                foreach (var li in e.Elements("li")) list.Add(Parse(t.GetGenericArguments()[0], li));
                return list;
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(Dictionary<,>))
            {
                // Keys are decs named by the child elements: <Steel>4</Steel>.
                var dict = (IDictionary)Activator.CreateInstance(t);
                var kv = t.GetGenericArguments();
                foreach (var c in e.Elements()) dict[Database.Find(kv[0], c.Name.LocalName)] = Parse(kv[1], c);
                return dict;
            }
            var s = e.Value.Trim();
            if (t == typeof(string)) return s;
            if (t.IsClass && !t.IsArray)
            {
                var o = Activator.CreateInstance(t);
                Fill(o, e, _ => { });
                return o;
            }
            if (t.IsEnum) return Enum.Parse(t, s);
            if (t == typeof(Godot.Vector3))
            {
                var p = s.Trim('(', ')').Split(',').Select(x => float.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Godot.Vector3(p[0], p[1], p[2]);
            }
            if (t == typeof(Godot.Vector3I))
            {
                var p = s.Trim('(', ')').Split(',').Select(x => int.Parse(x, CultureInfo.InvariantCulture)).ToArray();
                return new Godot.Vector3I(p[0], p[1], p[2]);
            }
            return Convert.ChangeType(s, t, CultureInfo.InvariantCulture);
        }

        private static IEnumerable<Type> SafeTypes(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException ex) { return ex.Types.Where(t => t != null); }
        }
    }
}
