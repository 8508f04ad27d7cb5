// Stand-in for the mod loader itself (harness): finds the mod through [MelonInfo], creates it, applies
// its Harmony patches, initialises it and calls its per-frame methods; keeps the log for the host and tests.
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine.Headless;

namespace MelonLoader.Headless
{
    public static class Loader
    {
        private static readonly Dictionary<Assembly, MelonMod> _mods = new Dictionary<Assembly, MelonMod>();

        /// <summary>Every log line since start, without the time stamp, e.g. "[Dalvanix] loaded",
        /// "[Dalvanix] [Warning] ...", "[Dalvanix] [Error] ...".</summary>
        public static readonly List<string> Lines = new List<string>();

        /// <summary>Raised for each log line (same text as in Lines).</summary>
        public static event Action<string> Logged;

        /// <summary>The mod that Start created last (the one Frames drives).</summary>
        public static MelonMod Mod { get; private set; }

        /// <summary>Starts the mod of an assembly as the loader does: find it through [MelonInfo], create it,
        /// patch with Harmony, call OnInitializeMelon. Once per assembly; a second call returns the same mod.</summary>
        public static MelonMod Start(Assembly modAssembly)
        {
            if (_mods.TryGetValue(modAssembly, out MelonMod started)) return Mod = started;
            var info = modAssembly.GetCustomAttribute<MelonInfoAttribute>();
            if (info == null || info.SystemType == null || !typeof(MelonMod).IsAssignableFrom(info.SystemType))
                throw new InvalidOperationException(modAssembly.GetName().Name + " has no [assembly: MelonInfo(typeof(<a MelonMod>), ...)]");

            var mod = (MelonMod)Activator.CreateInstance(info.SystemType, true);
            mod.Info = info;
            mod.MelonAssembly = modAssembly;
            mod.LoggerInstance = new MelonLogger.Instance(info.Name);
            MelonBase.Started[info.SystemType] = mod;
            _mods[modAssembly] = mod;
            Mod = mod;

            new Harmony(modAssembly.GetName().Name).PatchAll(modAssembly);
            mod.OnInitializeMelon();
            return mod;
        }

        /// <summary>Steps the engine n frames with the mod's OnFixedUpdate, OnUpdate and OnLateUpdate.
        /// An exception from the mod is logged as an error (as the loader does) and the frames go on.</summary>
        public static void Frames(int n)
        {
            MelonMod m = Mod;
            for (int i = 0; i < n; i++)
            {
                if (m == null) Engine.Step(null, null, null);
                else Engine.Step(() => Guard(m, m.OnFixedUpdate), () => Guard(m, m.OnUpdate), () => Guard(m, m.OnLateUpdate));
            }
        }

        private static void Guard(MelonMod m, Action a)
        {
            try { a(); }
            catch (Exception ex) { m.LoggerInstance.Error(a.Method.Name + ": " + ex); }
        }

        internal static void Record(string line)
        {
            lock (Lines) Lines.Add(line);
            Logged?.Invoke(line);
        }
    }
}
