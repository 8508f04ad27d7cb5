using System.Linq;
using LabFusion.Headless;
using UnityEngine;
using Xunit;

namespace Dalvanix.Tests
{
    public class RailgunTests : ModTest
    {
        public RailgunTests(ModFixture f) : base(f) { }

        // Right arm straight out, left hand at its wrist: the charge pose of the default aim.
        void Pose()
        {
            Rig.head.SetPositionAndRotation(new Vector3(0f, 1.6f, 0f), Quaternion.identity);
            Place(Rig.rightController, 0.17f, 1.4f, 0.55f);
            Place(Rig.leftController, 0.17f, 1.4f, 0.47f);
        }

        void Release() => Place(Rig.leftController, -0.2f, 1.2f, 0.2f);

        [Fact]
        public void FullChargeFiresABeamThatIsGoneOnceItsTimeRunsOut()
        {
            Pose();
            Seconds(1.25f);
            Release();
            Frames(10);
            Assert.Single(Live("dalvanix_RailgunBeam"));
            Seconds(2.1f);
            Assert.Empty(Live("dalvanix_RailgunBeam"));
            Assert.True(Railgun.CooldownEnd > Time.time + 7f);
            // During the cooldown the same pose starts no charge.
            Pose();
            Seconds(1.25f);
            Release();
            Frames(10);
            Assert.Empty(Live("dalvanix_RailgunBeam"));
        }

        [Fact]
        public void EarlyReleaseCancelsWithoutACooldown()
        {
            Pose();
            Seconds(0.9f);
            Release();
            Frames(10);
            Assert.Empty(Live("dalvanix_RailgunBeam"));
            Assert.Empty(Live("dalvanix_RailgunFx"));
            Assert.True(Railgun.CooldownEnd < Time.time);
        }

        [Fact]
        public void ChargeMessageRoundTripShowsTheOtherPlayersOrb()
        {
            Server.Join();
            Railgun.NetFx.Value = false;   // messages instead of the pack's networked objects
            try
            {
                int sent = Server.Messages.Count;
                Pose();
                Seconds(0.3f);
                Release();
                Frames(10);
                var start = Server.Messages.Skip(sent).First(m => m.Type == "RailgunChargeMessage" && m.Route == "reliable");
                Assert.Equal(17, start.Bytes.Length);
                Assert.Empty(Live("dalvanix_RailgunFx"));

                // The same bytes, coming from the other player, show an orb where the charge was.
                Assert.True(Server.Deliver("RailgunChargeMessage", Server.OtherSmallId, start.Bytes));
                Frames(1);
                GameObject orb = Assert.Single(Live("dalvanix_RailgunFx"));
                Assert.True(Vector3.Distance(orb.transform.position, new Vector3(0.17f, 1.4f, 0.55f)) < 0.2f);
                Seconds(0.5f);   // silence ends it
                Assert.Empty(Live("dalvanix_RailgunFx"));
                // Registration is retried every frame, yet each handler and the validator is registered once.
                Assert.Equal(5, Server.HandlerRegistrations.Count);
                Assert.All(Server.HandlerRegistrations.Values, n => Assert.Equal(1, n));
                Assert.Equal(1, Server.ValidatorCount);
            }
            finally { Railgun.NetFx.Value = true; }
        }

        [Fact]
        public void DropkickHitAimedAtMeKnocksMeOut()
        {
            Server.Join();
            Assert.True(Server.Deliver("DropkickHitMessage", Server.OtherSmallId, new[] { "5", "0", "0", "2", "3" }));
            Frames(3);
            Assert.False(LabFusion.Player.LocalRagdoll.KnockedOut);   // aimed at someone else
            Assert.True(Server.Deliver("DropkickHitMessage", Server.OtherSmallId, new[] { "0", "0", "0", "50", "10" }));
            Frames(3);
            Assert.True(LabFusion.Player.LocalRagdoll.KnockedOut);
            Frames(3);   // the push follows 0.03 s later
            Assert.Equal(40f, Rig.physicsRig.m_pelvis.GetComponent<Rigidbody>().velocity.z, 3);   // knockback 50, capped at 40
            Seconds(6.2f);                                                                 // ragdoll time clamped to 6 s
            Assert.False(LabFusion.Player.LocalRagdoll.KnockedOut);
        }
    }
}
