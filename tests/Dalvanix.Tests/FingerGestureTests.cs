/*
 * Checks the middle-finger gesture through the headless rig and menu. A held half trigger on an
 * allowed hand makes one active dalvanix_MiddleFinger object under that hand, lined up with its
 * middle finger, and letting go removes it. The second test joins the fake server. It checks that
 * the gesture goes out as a FingerGestureMessage or as a spawn, as the menu toggle decides, and
 * that a delivered message shows the block on the other player's rig. Each test puts back the
 * settings it changed in finally, because the mod's state is shared.
 */
using System.Linq;
using BoneLib.Headless;
using Il2CppSLZ.Marrow;
using LabFusion.Headless;
using UnityEngine;
using Xunit;

namespace Dalvanix.Tests
{
    public class FingerGestureTests : ModTest
    {
        public FingerGestureTests(ModFixture f) : base(f) { }

        /// <summary>
        /// Menu path prefix: Page + "Hands" selects the entry dalvanix Avatar/Middle Finger/Hands.
        /// </summary>
        private const string Page = "dalvanix Avatar/Middle Finger/";

        [Fact]
        public void HalfTriggerOnAnEmptyHandShowsTheBlockAlongThatMiddleFinger()
        {
            try
            {
                Rig.rightController.SetTrigger(0.5f);
                Seconds(0.05f);
                Assert.Empty(Live("dalvanix_MiddleFinger"));      // not before the hold time
                // The trigger must be held for a while. Nothing is live after 0.05 s, and one
                // block is live after a further 0.1 s; Seconds rounds each wait up to whole
                // frames.
                Seconds(0.1f);
                Transform block = Assert.Single(Live("dalvanix_MiddleFinger")).transform;
                Assert.Equal("RightHand", block.parent.name);
                // Runs from the first middle-finger bone to the third; the block's forward axis
                // must lie within 15 degrees of it.
                Vector3 finger = block.parent.Find("Right Middle 1/Right Middle 2/Right Middle 3").position - block.parent.Find("Right Middle 1").position;
                Assert.True(Vector3.Angle(block.forward, finger) < 15f);
                Rig.rightController.SetTrigger(0f);
                // One frame after the trigger drops to zero the block is already gone, so removal
                // has no delay.
                Frames(1);
                Assert.Empty(Live("dalvanix_MiddleFinger"));

                Menu.Select(Page + "Hands");                      // LeftOnly
                Rig.rightController.SetTrigger(0.5f);
                Rig.leftController.SetTrigger(0.5f);
                // Both triggers are held, but with Hands on LeftOnly the single block sits on the
                // left hand.
                Seconds(0.3f);
                Assert.Equal("LeftHand", Assert.Single(Live("dalvanix_MiddleFinger")).transform.parent.name);
            }
            finally
            {
                // Releases both triggers so the next test starts idle; the loop below selects
                // Hands repeatedly until it reads Both again.
                Rig.rightController.SetTrigger(0f);
                Rig.leftController.SetTrigger(0f);
                while (FingerGesture.Hands.Value != "Both") Menu.Select(Page + "Hands");
            }
        }

        [Fact]
        public void GestureIsSentOrSpawnedAndTheOtherPlayersIsShown()
        {
            Server.Join();
            try
            {
                Menu.Select(Page + "Show to players w/o mod");    // off: the gesture goes as a message
                Seconds(8.5f);                                    // nothing is sent in the first 8 s
                // Counts the messages so far, so that only those sent after the trigger pull are
                // examined.
                int sent = Server.Messages.Count;
                Rig.rightController.SetTrigger(0.5f);
                Seconds(0.3f);
                // Exactly one FingerGestureMessage follows the pull, and its payload is the single
                // byte 2.
                Assert.Equal(new byte[] { 2 }, Server.Messages.Skip(sent).Single(m => m.Type == "FingerGestureMessage").Bytes);

                Menu.Select(Page + "Show to players w/o mod");    // on: the networked finger is spawned instead
                Seconds(0.3f);
                // With the toggle on, the server log must record the spawn of the networked
                // finger's barcode.
                Assert.Contains(Server.Log, l => l.Contains("spawn dalvanix.ralroLin.Spawnable.dalvanixMiddleFinger"));
                Rig.rightController.SetTrigger(0f);
                Frames(1);

                // Delivers a message as if from the other player; the block must appear on a left
                // hand inside Server.OtherRig.
                Assert.True(Server.Deliver("FingerGestureMessage", Server.OtherSmallId, new[] { "1" }));
                Frames(1);
                Transform other = Assert.Single(Live("dalvanix_MiddleFinger")).transform;
                Assert.Equal("LeftHand", other.parent.name);
                Assert.Same(Server.OtherRig, other.GetComponentInParent<RigManager>());
            }
            finally
            {
                Rig.rightController.SetTrigger(0f);
                // Selecting the entry flips the toggle, so it is only selected again if NetFinger
                // was left off.
                if (!FingerGesture.NetFinger.Value) Menu.Select(Page + "Show to players w/o mod");
                Server.Leave();
            }
        }
    }
}
