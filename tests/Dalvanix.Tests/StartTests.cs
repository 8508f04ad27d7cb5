/*
 * Checks start-up and settings. Start-up writes the loader's log line and a section per category,
 * and takes the values ModFixture stored: jump height 1.5 wins, knockback 18 becomes 5, and the
 * unknown bind falls back to the default. Menu pages are present, menu steps save and stay in
 * range, and the avatar multipliers reach a matching avatar once and no other. The arm length
 * multiplier is clamped to 2. Tests that change settings restore the defaults and save in finally.
 */
using System.Linq;
using BoneLib.Headless;
using Il2CppSLZ.Headless;
using MelonLoader.Headless;
using Xunit;

namespace Dalvanix.Tests
{
    public class StartTests : ModTest
    {
        public StartTests(ModFixture f) : base(f) { }

        [Fact]
        public void StartWritesEveryCategoryAndTakesStoredValues()
        {
            Assert.Contains("[Dalvanix] loaded", Loader.Lines);
            string file = Prefs;
            // Each of these sections must be in the saved file, including ones the fixture never
            // wrote.
            foreach (string cat in new[] { "dalvanixSword", "dalvanixAvatar", "dalvanixDropkick", "dalvanixJump", "dalvanixRailgun",
                "dalvanixWheel", "dalvanixFist", "dalvanixRailgunNeon", "dalvanixArmSlim", "dalvanixHaptics", "dalvanixReload",
                "dalvanixSwordRecolor", "dalvanixHealthBar", "dalvanixFinger", "dalvanixQuickMenu" })
                Assert.Contains("[" + cat + "]", file);
            // The stored jump height wins over the default; an old knockback of 18 is migrated to 5.
            Assert.Equal(1.5f, Jump.Height.Value);
            // The fixture stored Knockback = 18.0; both the loaded value and the rewritten file
            // now hold 5.
            Assert.Equal(5f, Dropkick.Knockback.Value);
            Assert.Matches(@"\[dalvanixDropkick\][^\[]*Knockback = 5\.0", file);
            // A stored bind that is not a MenuBind falls back to the default.
            Assert.Equal("LeftY_RightB", QuickMenu.BindText());
        }

        [Fact]
        public void MenuStepsSaveAndStayInRange()
        {
            // The printed menu tree must have a bracketed heading for every page.
            string tree = Menu.Print();
            foreach (string page in new[] { "Hip weapon", "Avatar", "Dropkick", "Railgun", "Weapon Wheel", "Fist", "Jump", "Reload", "Haptics",
                "Health Bar", "Middle Finger", "Quick Menu" })
                Assert.Contains("[" + page + "]", tree);
            try
            {
                // One + step takes the default 1.5 to 1.6, and the new value is saved at once.
                Menu.Select("dalvanix Avatar/Avatar/Speed x", "+");
                Assert.Equal(1.6f, DalvanixMod.SpeedMult.Value);
                Assert.Matches(@"SpeedMult = 1\.6\b", Prefs);
                // Five - steps from the default 5 end at 1 and go no lower.
                Menu.Select("dalvanix Avatar/Avatar/Upper strength x", "-");
                Menu.Select("dalvanix Avatar/Avatar/Upper strength x", "-");
                Menu.Select("dalvanix Avatar/Avatar/Upper strength x", "-");
                Menu.Select("dalvanix Avatar/Avatar/Upper strength x", "-");
                Menu.Select("dalvanix Avatar/Avatar/Upper strength x", "-");
                Assert.Equal(1f, DalvanixMod.StrengthUpperMult.Value);
                // The logged hip values match the pelvis-local offset that the hip weapon tests
                // use.
                Menu.Select("dalvanix Avatar/Hip weapon/Railgun hip/Log current hip values");
                Assert.Contains(Loader.Lines, l => l.Contains("[railgun] hip X=-0.3 Y=0.13 Z=0.1 tilt=45"));
            }
            finally
            {
                // Puts the defaults back and saves them, so later tests read the same preferences.
                DalvanixMod.SpeedMult.Value = 1.5f;
                DalvanixMod.StrengthUpperMult.Value = 5f;
                DalvanixMod.SaveAvatar();
            }
        }

        [Fact]
        public void MatchingAvatarGetsMultipliedStatsOnce()
        {
            // The avatar loaded by the ModTest level matches, so its stats carry the multipliers.
            var av = Rig.avatar;
            Assert.Equal(3f, av._speed);            // base 2 x 1.5
            Assert.Equal(50f, av._strengthUpper);   // base 10 x 5
            av.ComputeBaseStats();                  // recomputed from the base values, so nothing compounds
            Assert.Equal(3f, av._speed);
            Assert.Equal(7f, av._vitality);         // base 2 x 3.5

            Rig.SwapAvatar(Level.MakeAvatar("Ford"));
            Assert.Equal(2f, Rig.avatar._speed);    // other avatars are left alone
        }

        [Fact]
        public void ArmLengthMultiplierIsClampedToTwo()
        {
            try
            {
                // Setting the value directly skips the menu, so the clamp has to come from
                // applying the stats.
                DalvanixMod.ArmLengthMult.Value = 3f;
                Menu.Select("dalvanix Avatar/Avatar/Apply now (respawn avatar)");
                Assert.Equal(1.2f, Rig.avatar._armLength, 4);   // 0.6 x 2, not x 3
                Assert.Contains("[Dalvanix] [avatar] stats reapplied", Loader.Lines);
            }
            finally { DalvanixMod.ArmLengthMult.Value = 1f; }
        }
    }
}
