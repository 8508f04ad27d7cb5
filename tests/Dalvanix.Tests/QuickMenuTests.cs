using System.Linq;
using BoneLib.Headless;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace Dalvanix.Tests
{
    public class QuickMenuTests : ModTest
    {
        public QuickMenuTests(ModFixture f) : base(f) { }

        private const string DistancePath = "dalvanix Avatar/Quick Menu/Distance (m)";

        // Hold left Y, tap right B, let go, and wait out the either-order window.
        private static void Combo()
        {
            Rig.leftController.SetButton("b", true); Frames(2);
            Rig.rightController.SetButton("b", true); Frames(2);
            Rig.rightController.SetButton("b", false); Rig.leftController.SetButton("b", false);
            Seconds(0.5f);
        }

        // Puts the right hand's tip on the panel button at this panel-local point and pulls the trigger,
        // or, with dwell, rests it there for a second without the trigger.
        private static void Press(float x, float y, bool dwell = false)
        {
            Transform panel = Live("dalvanix_QuickMenu").Single().transform;
            BaseController c = Rig.rightController;
            c.transform.SetPositionAndRotation(panel.TransformPoint(new Vector3(x, y, -0.01f)) - Vector3.forward * 0.05f, Quaternion.identity);
            if (dwell) Seconds(1f);
            else { c.SetTrigger(1f); Frames(1); c.SetTrigger(0f); }
            Place(c, 0f, 0f, 0f); Frames(1);
        }

        private static bool Shows(string text) => Live("dalvanix_QmLabel").Any(g => g.GetComponent<TextMeshPro>().text == text);

        [Fact]
        public void ComboOpensTheBoardWhoseButtonsChangeAndSaveSettingsAndClosesIt()
        {
            try
            {
                Menu.Select(DistancePath, "+");
                Assert.Matches(@"\[dalvanixQuickMenu\][^\[]*Distance = 0\.8\b", Prefs);
                Rig.head.SetPositionAndRotation(new Vector3(0f, 1.6f, 0f), Quaternion.identity);
                Combo();
                Transform panel = Assert.Single(Live("dalvanix_QuickMenu")).transform;
                Assert.Equal(0.8f, panel.position.z, 3);          // the saved distance in front of the head
                Assert.True(Shows("Avatar  1/2"));

                Press(-0.4f, 0.135f);                              // the Dropkick tab
                Assert.True(Shows("Dropkick  1/4"));
                Press(-0.1f, -0.25f);                              // ">"
                Assert.True(Shows("Dropkick  2/4"));
                Press(-0.1f, -0.25f, dwell: true);                 // resting on ">" turns one page
                Assert.True(Shows("Dropkick  3/4"));
                Press(-0.4f, 0.19f);                               // back to the Avatar tab
                Assert.True(Shows("Avatar  1/2"));
                Press(0.36f, 0.19f);                               // "+" on the "Health x" row
                Assert.Equal(3.75f, DalvanixMod.HealthMult.Value);
                Assert.Matches(@"HealthMult = 3\.75\b", Prefs);

                Combo();
                Assert.Empty(Live("dalvanix_QuickMenu"));
            }
            finally
            {
                while (QuickMenu.Distance.Value > 0.75f) Menu.Select(DistancePath, "-");
                DalvanixMod.HealthMult.Value = 3.5f;
                DalvanixMod.SaveAvatar();
            }
        }
    }
}
