// Stand-in for the mod loader's plug-in model: the registration attributes, the mod base classes and
// the per-mod logger. MelonLoader.Headless.Loader starts the mod and drives its frames.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace MelonLoader
{
    /// <summary>Names the mod type of an assembly; the loader looks for it to start the mod.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class MelonInfoAttribute : Attribute
    {
        public MelonInfoAttribute(Type type, string name, string version, string author)
        {
            SystemType = type; Name = name; Version = version; Author = author;
        }
        public Type SystemType { get; }
        public string Name { get; }
        public string Version { get; }
        public string Author { get; }
    }

    /// <summary>Which game the mod is for (null = any game).</summary>
    [AttributeUsage(AttributeTargets.Assembly, AllowMultiple = true)]
    public sealed class MelonGameAttribute : Attribute
    {
        public MelonGameAttribute(string developer = null, string name = null) { Developer = developer; Name = name; }
        public string Developer { get; }
        public string Name { get; }
    }

    public abstract class MelonBase
    {
        internal static readonly Dictionary<Type, MelonBase> Started = new Dictionary<Type, MelonBase>();

        public MelonInfoAttribute Info { get; internal set; }
        public MelonLogger.Instance LoggerInstance { get; internal set; }
        public Assembly MelonAssembly { get; internal set; }
    }

    public abstract class MelonMod : MelonBase
    {
        public virtual void OnInitializeMelon() { }
        public virtual void OnUpdate() { }
        public virtual void OnFixedUpdate() { }
        public virtual void OnLateUpdate() { }
    }

    /// <summary>Static access to a started mod and its logger.</summary>
    public static class Melon<T> where T : MelonBase
    {
        private static MelonLogger.Instance _early;

        public static T Instance => MelonBase.Started.TryGetValue(typeof(T), out MelonBase m) ? (T)m : null;

        // Before the loader has started the mod, log under the name its assembly registers (or the type name).
        public static MelonLogger.Instance Logger
        {
            get
            {
                T m = Instance;
                if (m != null) return m.LoggerInstance;
                if (_early == null)
                {
                    var info = typeof(T).Assembly.GetCustomAttribute<MelonInfoAttribute>();
                    _early = new MelonLogger.Instance(info != null ? info.Name : typeof(T).Name);
                }
                return _early;
            }
        }
    }

    public static class MelonLogger
    {
        /// <summary>A named logger: each line goes to standard output as the loader's console shows it.</summary>
        public class Instance
        {
            public Instance(string name) { Name = name; }
            public string Name { get; }

            public void Msg(string s) => Write(null, s);
            public void Warning(string s) => Write("Warning", s);
            public void Error(string s) => Write("Error", s);

            private void Write(string level, string s)
            {
                string line = "[" + Name + "] " + (level != null ? "[" + level + "] " : "") + s;
                Headless.Loader.Record(line);
                Console.Out.WriteLine("[" + DateTime.Now.ToString("HH:mm:ss.fff") + "] " + line);
            }
        }
    }
}
