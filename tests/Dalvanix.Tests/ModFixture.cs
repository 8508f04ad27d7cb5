using System;
using System.IO;
using System.Linq;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using LabFusion.Headless;
using MelonLoader.Headless;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

// The mod's state is static, as in the game, so the tests share one started mod and run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dalvanix.Tests
{
    /// <summary>
    /// Starts the mod once, as the loader does, in a temporary working folder whose preferences file
    /// already holds a few values (so the start-up test can see the file win over the defaults).
    /// </summary>
    public sealed class ModFixture
    {
        public ModFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dalvanix-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Path.Combine(folder, "UserData"));
            File.WriteAllText(Path.Combine(folder, "UserData", "MelonPreferences.cfg"),
                "[dalvanixDropkick]\nKnockback = 18.0\n\n[dalvanixJump]\nHeightMultiplier = 1.5\n\n[dalvanixQuickMenu]\nBind = \"Bogus\"\n");
            Directory.SetCurrentDirectory(folder);
            // The multiplayer library is loaded before the mod, as the loader loads it as another mod.
            _ = typeof(Server);
            Loader.Start(typeof(DalvanixMod).Assembly);
        }
    }

    [CollectionDefinition("mod")]
    public sealed class ModCollection : ICollectionFixture<ModFixture> { }

    /// <summary>Each test starts offline in a fresh level with a matching avatar.</summary>
    [Collection("mod")]
    public abstract class ModTest
    {
        protected ModTest(ModFixture fixture)
        {
            Server.Leave();
            Level.Load("dalvanix_TelleVo");
            Frames(1);
        }

        protected static RigManager Rig => Level.Player;
        protected static void Frames(int n) => Loader.Frames(n);
        protected static void Seconds(float s) => Loader.Frames((int)Math.Ceiling(s / Engine.FrameTime));
        protected static string Prefs => File.ReadAllText(MelonLoader.MelonPreferences.FilePath);

        /// <summary>Live, active objects with this name.</summary>
        protected static GameObject[] Live(string name) =>
            Engine.SceneObjects.Where(g => g.name == name && g.activeInHierarchy).ToArray();

        protected static void Place(BaseController c, float x, float y, float z) => c.transform.position = new Vector3(x, y, z);
    }
}
