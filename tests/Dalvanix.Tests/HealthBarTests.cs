/*
 * Checks the health bar shown over the head. With the head pitched 60 degrees up, an object named
 * for the health level is live, and the fill of dalvanix_MyHealthBar scales with current health.
 * Looking up only 30 degrees hides the bar until the angle is lowered in the menu, and the new
 * angle is saved to preferences. The finally block steps the angle back up to 45.
 */
using BoneLib.Headless;
using LabFusion.Headless;
using UnityEngine;
using Xunit;

namespace Dalvanix.Tests
{
    public class HealthBarTests : ModTest
    {
        public HealthBarTests(ModFixture f) : base(f) { }

        private const string AnglePath = "dalvanix Avatar/Health Bar/Look up angle (deg)";

        /// <summary>
        /// Local x scale of the Fill child of the single live bar: 0.6 at full health, so 70 health
        /// gives 0.6 x 0.7 = 0.42.
        /// </summary>
        private static float Fill() => Assert.Single(Live("dalvanix_MyHealthBar")).transform.Find("Fill").localScale.x;

        [Fact]
        public void BarForTheHealthLevelFloatsOverTheHeadAndShowsWhenLookingUp()
        {
            Server.Join();
            try
            {
                // A pitch of -60 looks up 60 degrees, past the 45-degree threshold.
                Rig.head.SetPositionAndRotation(new Vector3(0f, 1.6f, 0f), Quaternion.Euler(-60f, 0f, 0f));
                Seconds(0.5f);
                Assert.Single(Live("dalvanix_HealthBar100"));
                Assert.Equal(0.6f, Fill(), 3);                    // the whole bar length

                // Taking 30 off the health swaps the level object from dalvanix_HealthBar100 to
                // dalvanix_HealthBar70.
                Rig.health.curr_Health -= 30f;
                Seconds(0.5f);
                Assert.Single(Live("dalvanix_HealthBar70"));
                Assert.Empty(Live("dalvanix_HealthBar100"));
                Assert.Equal(0.42f, Fill(), 3);

                // 30 degrees up is short of the set 45; lowering the angle in the menu shows the bar and saves.
                Rig.head.rotation = Quaternion.Euler(-30f, 0f, 0f);
                Frames(1);
                Assert.Empty(Live("dalvanix_MyHealthBar"));
                // Three - steps take the threshold from 45 to 30, so 30 degrees up now counts and
                // the preferences hold 30.0.
                for (int i = 0; i < 3; i++) Menu.Select(AnglePath, "-");
                Frames(1);
                Assert.Single(Live("dalvanix_MyHealthBar"));
                Assert.Matches(@"LookUpAngle = 30\.0", Prefs);
            }
            finally
            {
                while (HealthBar.LookUpAngle.Value < 45f) Menu.Select(AnglePath, "+");
                Server.Leave();
            }
        }
    }
}
