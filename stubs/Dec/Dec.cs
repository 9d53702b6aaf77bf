/*
 * STAND-IN for the Dec library the game is built on (the real one is not served by a package
 * registry). Only what the mod and the game stand-in call: the Dec base class with its name and
 * PostLoad hook, a database of decs by type and name, the Recorder's direction, and the game's
 * reading of Decs XML files (element name = Dec class, decName attribute).
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;

namespace Dec
{
    /// <summary>A named definition; the game calls PostLoad on each once all are read.</summary>
    public class Dec
    {
        public string DecName { get; set; }

        public virtual void PostLoad(Action<string> reporter) { }
    }

    /// <summary>The registered decs of one type, by name.</summary>
    public static class Database<T> where T : Dec
    {
        private static readonly Dictionary<string, T> ByName = new();

        /// <summary>The dec of that name, or null when none is registered.</summary>
        public static T Get(string decName) => ByName.TryGetValue(decName, out T dec) ? dec : null;

        public static void Register(T dec) => ByName[dec.DecName] = dec;
    }

    /// <summary>Which way a save is going: read back from it, or written to it.</summary>
    public class Recorder
    {
        public enum Direction { Read, Write }

        public Recorder(Direction mode) => Mode = mode;

        public Direction Mode { get; }
    }

    /// <summary>Reads Decs XML files, registers every dec, then calls PostLoad on each.</summary>
    public static class Parser
    {
        public static List<Dec> LoadFiles(IEnumerable<string> files, Action<string> reporter)
        {
            var decs = new List<Dec>();
            foreach (XElement element in files.SelectMany(f => XDocument.Load(f).Root.Elements()))
            {
                string name = element.Name.LocalName;
                Type type = AppDomain.CurrentDomain.GetAssemblies()
                    .Select(a => a.GetType(name)).FirstOrDefault(t => t != null && typeof(Dec).IsAssignableFrom(t));
                if (type == null) { reporter($"no Dec class {name}; its declaration is skipped."); continue; }
                var dec = (Dec)Activator.CreateInstance(type);
                dec.DecName = (string)element.Attribute("decName");
                typeof(Database<>).MakeGenericType(type).GetMethod("Register").Invoke(null, new object[] { dec });
                decs.Add(dec);
            }
            foreach (Dec dec in decs)
                dec.PostLoad(reporter);
            return decs;
        }
    }
}
