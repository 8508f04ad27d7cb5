/*
 * Xunit tests that drive the mod through a headless rig and a shared ModFixture. Each test poses
 * the controllers, presses buttons or picks menu entries, and advances frames or seconds, then
 * checks haptic logs, bone transforms, live objects with a dalvanix_ prefix, IgnoreCollision pairs
 * or saved prefs. Some state outlives a single test, such as the dropkick cooldown, the fist-bump
 * cooldown and the menu toggles. Tests therefore wait out any leftover cooldown first, and they
 * switch toggles back in a finally block so later tests start from the same settings.
 */
using System.Linq;
using BoneLib.Headless;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.Headless;
using Xunit;

namespace Dalvanix.Tests
{
    public class FeatureTests : ModTest
    {
        public FeatureTests(ModFixture f) : base(f) { }

        /// <summary>
        /// The ready pulse is told apart from other haptic pulses only by the "freq=240" text in
        /// the log entry. The jump tap is counted the same way with "freq=220".
        /// </summary>
        static int ReadyTaps(BaseController c) => c.Haptics.Count(h => h.Contains("freq=240"));

        /// <summary>
        /// First throws if the avatar has no Transform with that exact name, so a renamed bone
        /// fails the test at lookup.
        /// </summary>
        static Transform Bone(string name) => Rig.avatar.GetComponentsInChildren<Transform>().First(t => t.name == name);

        /// <summary>
        /// A fist here means the trigger and grip both at the same value; the tests use 0.8 for a
        /// closed fist.
        /// </summary>
        static void Fists(float v)
        {
            foreach (var c in new[] { Rig.leftController, Rig.rightController }) { c.SetTrigger(v); c.SetGrip(v); }
        }

        // Both fists 0.30 m apart, closing 0.02 m a frame: the fist bump of the design's scenario.
        static void Bump()
        {
            Fists(0.8f);
            // The loop runs 11 frames, i = 0 to 10. The left hand goes from x = -0.15 to -0.05 and
            // the right from 0.15 to 0.05, so the gap shrinks from 0.30 m to 0.10 m.
            for (int i = 0; i <= 10; i++)
            {
                Place(Rig.leftController, -0.15f + 0.01f * i, 1.2f, 0.3f);
                Place(Rig.rightController, 0.15f - 0.01f * i, 1.2f, 0.3f);
                Frames(1);
            }
        }

        [Fact]
        public void KickReadyPulseComesOnceWhenTheCooldownEnds()
        {
            // A cooldown left by an earlier kick runs out first.
            Seconds(Mathf.Max(0f, Dropkick.CooldownEnd - Time.time) + 0.1f);
            // The kick is started in the air. The b button is held for 5 frames and let go, and
            // IsKicking is checked one frame after the release.
            Rig.Jump(4f);
            Frames(5);
            Rig.rightController.SetButton("b", true);
            Frames(5);
            Rig.rightController.SetButton("b", false);
            Frames(1);
            Assert.True(Dropkick.IsKicking);
            // The logs are cleared after the kick starts, so only pulses sent from now on are
            // counted.
            Rig.leftController.Haptics.Clear();
            Rig.rightController.Haptics.Clear();

            // Stops 0.05 s short of CooldownEnd, so no ready tap may have come yet. The next 0.1 s
            // crosses the end and must give exactly two ready taps on each hand.
            Seconds(Dropkick.CooldownEnd - Time.time - 0.05f);
            Assert.Equal(0, ReadyTaps(Rig.rightController));
            Seconds(0.1f);
            Assert.Equal(2, ReadyTaps(Rig.leftController));
            Assert.Equal(2, ReadyTaps(Rig.rightController));

            // A cooldown that has already pulsed does not pulse again in the next level.
            Level.Load("dalvanix_TelleVo");
            // The controllers' haptic logs are not cleared before this check, so the count after
            // the load includes the earlier taps.
            Frames(3);
            Assert.Equal(0, ReadyTaps(Rig.rightController));
        }

        [Fact]
        public void JumpOnAMatchingAvatarRisesFasterWithATapAndAPlainAvatarDoesNot()
        {
            static float PelvisVy() => Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity.y;
            static int Taps(BaseController c) => c.Haptics.Count(h => h.Contains("freq=220"));
            float gravityStep = 9.81f * Engine.FrameTime;   // the take-off step's own fall

            Rig.Jump(4f);
            Frames(1);
            // A matching avatar should leave the ground at 4 * sqrt(1.5), about 4.90 m/s, which is
            // 1.5 times the jump height. One frame of gravity is taken off, with 0.05 of slack
            // below and 0.01 above.
            Assert.InRange(PelvisVy(), 4f * Mathf.Sqrt(1.5f) - gravityStep - 0.05f, 4f * Mathf.Sqrt(1.5f) + 0.01f);
            Assert.Equal(1, Taps(Rig.leftController));
            Assert.Equal(1, Taps(Rig.rightController));

            // The plain avatar is checked against the unscaled 4 m/s band and must give no 220
            // taps at all.
            Rig.SwapAvatar(Level.MakeAvatar("Ford"));
            Seconds(2f);                                    // lands
            Rig.leftController.Haptics.Clear();
            Rig.rightController.Haptics.Clear();
            Rig.Jump(4f);
            Frames(1);
            Assert.InRange(PelvisVy(), 4f - gravityStep - 0.05f, 4f + 0.01f);
            Assert.Equal(0, Taps(Rig.leftController) + Taps(Rig.rightController));
        }

        [Fact]
        public void SlimArmsThinTheArmBonesAndOffPutsThemBack()
        {
            Transform fore = Bone("LeftForeArm"), arm = Bone("LeftArm"), hand = Bone("LeftHand");
            Vector3 built = new Vector3(-0.1f, 0f, 0f);   // the upper arm's place on the shoulder as built
            Seconds(0.6f);
            // Slim arms scales X and Z to 0.85 and leaves Y at 1 for both arm bones.
            Assert.Equal(new Vector3(0.85f, 1f, 0.85f), fore.localScale);
            Assert.Equal(new Vector3(0.85f, 1f, 0.85f), arm.localScale);
            Assert.Equal(Vector3.one, hand.localScale);              // "Hands too" is off
            // The upper arm is moved 0.05 m from its built place, compared to 4 decimal places.
            Assert.Equal(0.05f, Vector3.Distance(built, arm.localPosition), 4);
            try
            {
                Menu.Select("dalvanix Avatar/Hip weapon/Arm look/Slim arms");
                Seconds(0.6f);
                Assert.Equal(Vector3.one, fore.localScale);
                Assert.Equal(Vector3.one, arm.localScale);
                Assert.Equal(built, arm.localPosition);
            }
            finally { if (!ArmSlim.Enabled.Value) Menu.Select("dalvanix Avatar/Hip weapon/Arm look/Slim arms"); }
        }

        [Fact]
        public void FistBumpGlowsBothHandsUntilThePowerEnds()
        {
            Seconds(FistPower.BumpCooldown.Value);   // the bump cooldown outlives a level, so an earlier bump has run out
            Bump();
            Frames(1);
            // Exactly two glows are expected, each within 1 mm of one of the two physics hands.
            var glows = Live("dalvanix_FistGlow");
            Assert.Equal(2, glows.Length);
            Assert.Contains(glows, g => Vector3.Distance(g.transform.position, Rig.physicsRig.leftHand.transform.position) < 0.001f);
            Assert.Contains(glows, g => Vector3.Distance(g.transform.position, Rig.physicsRig.rightHand.transform.position) < 0.001f);
            Seconds(8f);
            Assert.Empty(Live("dalvanix_FistGlow"));
        }

        [Fact]
        public void AFastFistLeavesATrailAndAFastOpenHandDoesNot()
        {
            // The open hand is placed first and given 1 s to settle, so the sweep starts from
            // rest.
            Place(Rig.rightController, 0.3f, 1.2f, 0.3f);
            Seconds(1f);
            // Six frames at 0.05 m each take the hand 0.30 m forward with the hand open.
            for (int i = 1; i <= 6; i++) { Place(Rig.rightController, 0.3f, 1.2f, 0.3f + 0.05f * i); Frames(1); }
            Assert.Empty(Live("dalvanix_FistTrail"));

            Rig.rightController.SetTrigger(0.8f);
            Rig.rightController.SetGrip(0.8f);
            // The same 0.30 m sweep back with a closed fist must leave exactly one trail, and the
            // trail must be gone within 0.5 s.
            for (int i = 1; i <= 6; i++) { Place(Rig.rightController, 0.3f, 1.2f, 0.6f - 0.05f * i); Frames(1); }
            Assert.Single(Live("dalvanix_FistTrail"));
            Seconds(0.5f);
            Assert.Empty(Live("dalvanix_FistTrail"));
        }

        [Fact]
        public void OpenWheelLabelsEachSlot()
        {
            Hand right = Rig.physicsRig.rightHand;
            right.Attach(Level.SpawnCrate("StandIn.Guns.Spawnable.Pistol", right.transform.position, Quaternion.identity));
            // Picking the slot entry while the pistol is held stores it in slot 2. The hand then
            // lets go, so the wheel is opened with nothing held.
            Menu.Select("dalvanix Avatar/Weapon Wheel/Slot 2: (empty - hold a weapon & press)");
            right.Detach();
            try
            {
                // Head at 1.6 m with no rotation and the left controller 0.3 m in front. One frame
                // after a press must show five labels, with only the second slot filled.
                Rig.head.SetPositionAndRotation(new Vector3(0f, 1.6f, 0f), Quaternion.identity);
                Place(Rig.leftController, 0f, 1.4f, 0.3f);
                Rig.leftController.SetButton("a", true);
                Frames(1);
                string[] labels = Live("dalvanix_WheelLabel").Select(g => g.GetComponent<TextMeshPro>().text).ToArray();
                Assert.Equal(new[] { "(empty)", "Pistol", "(empty)", "(empty)", "(empty)" }, labels);
            }
            finally { Menu.Select("dalvanix Avatar/Weapon Wheel/Slot 2: Pistol"); }   // nothing held: clears the slot
        }

        [Fact]
        public void MagazineHandPassesTheGunUntilLetGo()
        {
            Hand left = Rig.physicsRig.leftHand, right = Rig.physicsRig.rightHand;
            GameObject gun = Level.SpawnCrate("StandIn.Guns.Spawnable.Pistol", right.transform.position, Quaternion.identity);
            GameObject mag = Level.SpawnCrate("StandIn.Guns.Spawnable.PistolMagazine", left.transform.position, Quaternion.identity);
            right.Attach(gun);
            left.Attach(mag);
            // The hand collider is searched among the hand's children, while the magazine's
            // collider sits on the magazine object itself.
            Collider handCol = left.GetComponentInChildren<Collider>(), gunCol = gun.GetComponentInChildren<Collider>(), magCol = mag.GetComponent<Collider>();
            try
            {
                Seconds(0.2f);
                // While one hand holds the gun and the other the magazine, the hand-to-gun pair is
                // ignored but the magazine-to-gun pair is not, because that option is off.
                Assert.True(Physics.GetIgnoreCollision(handCol, gunCol));
                Assert.False(Physics.GetIgnoreCollision(magCol, gunCol));     // "Magazine through gun" is off

                Menu.Select("dalvanix Avatar/Reload/Magazine through gun");
                // The option change has to be saved to the prefs before the next check.
                Assert.Contains("MagThroughGun = true", Prefs);
                Seconds(0.2f);
                Assert.True(Physics.GetIgnoreCollision(magCol, gunCol));

                // Letting go of the magazine must clear both ignored pairs within 0.2 s.
                left.Detach();
                Seconds(0.2f);
                Assert.False(Physics.GetIgnoreCollision(handCol, gunCol));
                Assert.False(Physics.GetIgnoreCollision(magCol, gunCol));
            }
            finally { if (GunReload.MagThroughGun.Value) Menu.Select("dalvanix Avatar/Reload/Magazine through gun"); }
        }
    }
}
