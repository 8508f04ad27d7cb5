/*
 * Tests the railgun carried at the hip. Holstered, it follows a fixed pelvis-local point, is
 * kinematic, and its layer-10 colliders are triggers that ignore the pelvis collider; grabbing it
 * undoes all of this. Further tests cover the snap-back and the delayed return after a drop,
 * removal when the weapon is switched off or the avatar does not match, and the neon emission and
 * red blade settings. The last test covers the holster state, which is sent as SwordStateMessage
 * and applied to another player's weapon. CarryAndDrop attaches the left hand, moves it and
 * detaches, waiting one frame after each step.
 */
using System.Linq;
using BoneLib.Headless;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using LabFusion.Headless;
using UnityEngine;
using Xunit;

namespace Dalvanix.Tests
{
    public class HipWeaponTests : ModTest
    {
        public HipWeaponTests(ModFixture f) : base(f) { }

        /// <summary>
        /// Name of the weapon's live object; the tests assert that exactly one exists, or none.
        /// </summary>
        const string Gun = "dalvanix_Railgun";

        /// <summary>
        /// World position of the holster point, the pelvis-local offset (-0.3, 0.13, 0.1). It is
        /// recomputed on every read, so it follows the rig as it moves.
        /// </summary>
        static Vector3 Hip => Rig.physicsRig.m_pelvis.TransformPoint(new Vector3(-0.3f, 0.13f, 0.1f));

        /// <summary>
        /// Layer-10 colliders in the weapon, inactive ones included; holstering turns these into
        /// triggers.
        /// </summary>
        static Collider[] Solid(GameObject go) => go.GetComponentsInChildren<Collider>(true).Where(c => c.gameObject.layer == 10).ToArray();

        /// <summary>
        /// The only material whose name contains "blade"; Single throws if there is none or more
        /// than one.
        /// </summary>
        static Material Blade(GameObject go) =>
            go.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).Single(m => m.name.Contains("blade"));

        // Takes the weapon in the left hand, carries it to (x, y, z) and lets go.
        static void CarryAndDrop(GameObject gun, float x, float y, float z)
        {
            Hand hand = Rig.physicsRig.leftHand;
            // The controller goes to the gun before the attach and to the target before the
            // detach. A frame passes after each move so it takes effect.
            Place(Rig.leftController, gun.transform.position.x, gun.transform.position.y, gun.transform.position.z);
            Frames(1);
            hand.Attach(gun);
            Place(Rig.leftController, x, y, z);
            Frames(1);
            hand.Detach();
            Frames(1);
        }

        [Fact]
        public void OneWeaponIsHolsteredAtTheHipFreedWhenDrawnAndGoneWhenSwitchedOff()
        {
            // The holstered state: within a millimetre of the hip, kinematic, trigger colliders,
            // and physics ignoring contact with the pelvis collider.
            GameObject gun = Assert.Single(Live(Gun));
            Assert.True(Vector3.Distance(gun.transform.position, Hip) < 0.001f);
            Assert.True(gun.GetComponent<Rigidbody>().isKinematic);
            Assert.All(Solid(gun), c => Assert.True(c.isTrigger));
            Collider rigCol = Rig.physicsRig.m_pelvis.GetComponent<Collider>();
            Assert.True(Physics.GetIgnoreCollision(Solid(gun)[0], rigCol));

            // After the rig moves by (1, 0, 2), the weapon must sit at the recomputed hip point
            // one frame later.
            Rig.Move(new Vector3(1f, 0f, 2f));
            Frames(1);
            Assert.True(Vector3.Distance(gun.transform.position, Hip) < 0.001f);

            // Holding the weapon must undo the holster: it becomes non-kinematic and its colliders
            // become solid.
            Rig.physicsRig.leftHand.Attach(gun);
            Frames(1);
            Assert.False(gun.GetComponent<Rigidbody>().isKinematic);
            Assert.All(Solid(gun), c => Assert.False(c.isTrigger));
            Rig.physicsRig.leftHand.Detach();

            try
            {
                // Selecting the entry turns the weapon off. The finally selects it again, so it is
                // back on even if an assert fails.
                Menu.Select("dalvanix Avatar/Hip weapon/Hip weapon enabled");
                Seconds(3.5f);                  // past the once-a-second check and the 3 s spawn throttle
                Assert.Empty(Live(Gun));
            }
            finally { Menu.Select("dalvanix Avatar/Hip weapon/Hip weapon enabled"); }
            // Turning the weapon back on brings it back within one frame, unlike the 3.5 s wait
            // after turning it off.
            Frames(1);
            Assert.Single(Live(Gun));
        }

        [Fact]
        public void LetGoNearTheHipSnapsBackAndFarAwayReturnsAfterTheDelay()
        {
            GameObject gun = Assert.Single(Live(Gun));
            CarryAndDrop(gun, -0.3f, 1.3f, 0.2f);   // 0.2 m from the hip, within the 0.3 m snap
            Assert.True(Vector3.Distance(gun.transform.position, Hip) < 0.001f);
            Assert.True(gun.GetComponent<Rigidbody>().isKinematic);

            // Dropped far away, the weapon stays where it fell at 4.8 s and is back at the hip,
            // kinematic, by 6.3 s. Only one weapon is live, so the return reuses the same object.
            CarryAndDrop(gun, 2f, 1.5f, 2f);
            Seconds(4.8f);
            Assert.True(Vector3.Distance(gun.transform.position, Hip) > 2f);   // still where it fell
            Seconds(1.5f);                                                       // 5 s delay, then the fly-back
            Assert.True(Vector3.Distance(gun.transform.position, Hip) < 0.001f);
            Assert.True(gun.GetComponent<Rigidbody>().isKinematic);
            Assert.Single(Live(Gun));
        }

        [Fact]
        public void AvatarSwitchEndsAKickAndKeepsTheWeaponOnlyForAMatchingAvatar()
        {
            // Ten frames into a jump of 4, a one-frame press of right B starts the dropkick
            // checked three frames later.
            Rig.Jump(4f);
            Frames(10);
            Rig.rightController.SetButton("b", true);
            Frames(1);
            Rig.rightController.SetButton("b", false);
            Frames(3);
            Assert.True(Dropkick.IsKicking);

            // Swapping to a plain avatar must end the kick at once without leaving the rig
            // ragdolled, and the weapon is gone 1.5 s later.
            Rig.SwapAvatar(Level.MakeAvatar("Plain_Avatar"));
            Assert.False(Dropkick.IsKicking);
            Assert.False(Rig.physicsRig.IsRagdolled);
            Seconds(1.5f);
            Assert.Empty(Live(Gun));

            // The avatar dalvanix_Other counts as matching: the weapon is back one frame after the
            // swap.
            Rig.SwapAvatar(Level.MakeAvatar("dalvanix_Other"));
            Frames(1);
            Assert.Single(Live(Gun));
        }

        [Fact]
        public void NeonLightsTheGlowAndPanelsOfTheWeaponAndOffClearsIt()
        {
            GameObject gun = Assert.Single(Live(Gun));
            // Takes the first material whose name contains the part, searching all renderers,
            // including inactive ones.
            Material Mat(string part) => gun.GetComponentsInChildren<MeshRenderer>(true).SelectMany(r => r.sharedMaterials).First(m => m.name.Contains(part));
            Material glow = Mat("glow"), panel = Mat("panel");
            float strength = RailgunNeon.Strength.Value, share = RailgunNeon.PanelShare.Value;
            // Emission equals the base colour times Strength, panels are scaled further by
            // PanelShare, and the blade stays black.
            Assert.Equal(glow.GetColor("_BaseColor") * strength, glow.GetColor("_EmissionColor"));
            Assert.Equal(panel.GetColor("_BaseColor") * strength * share, panel.GetColor("_EmissionColor"));
            Assert.Equal(Color.black, Blade(gun).GetColor("_EmissionColor"));
            try
            {
                // Turning Neon off clears both emissions to black with no frame waited; the
                // finally turns it back on only if it is still off.
                Menu.Select("dalvanix Avatar/Hip weapon/Railgun neon/Neon");
                Assert.All(new[] { glow, panel }, m => Assert.Equal(Color.black, m.GetColor("_EmissionColor")));
            }
            finally { if (!RailgunNeon.Enabled.Value) Menu.Select("dalvanix Avatar/Hip weapon/Railgun neon/Neon"); }
        }

        [Fact]
        public void RedBladeColoursOnlyTheBladeOfAnAdoptedWeapon()
        {
            // Blade colour of the weapon as built, compared again after the recolour is turned
            // off.
            Color asBuilt = Blade(Assert.Single(Live(Gun))).GetColor("_BaseColor");
            try
            {
                // The recolour is checked on a weapon respawned after enabling it. Its blade
                // becomes (0.85, 0.05, 0.04), while the navy material keeps a different colour.
                SwordRecolor.Enabled.Value = true;
                Menu.Select("dalvanix Avatar/Hip weapon/Respawn weapon");
                Frames(1);
                GameObject gun = Assert.Single(Live(Gun));
                Assert.Equal(new Color(0.85f, 0.05f, 0.04f, 1f), Blade(gun).GetColor("_BaseColor"));
                Material navy = gun.GetComponentsInChildren<MeshRenderer>().SelectMany(r => r.sharedMaterials).First(m => m.name.Contains("navy"));
                Assert.NotEqual(new Color(0.85f, 0.05f, 0.04f, 1f), navy.GetColor("_BaseColor"));
            }
            finally { SwordRecolor.Enabled.Value = false; }
            // With the recolour disabled, a further respawn must give back the as-built blade
            // colour.
            Menu.Select("dalvanix Avatar/Hip weapon/Respawn weapon");
            Frames(1);
            Assert.Equal(asBuilt, Blade(Assert.Single(Live(Gun))).GetColor("_BaseColor"));
        }

        [Fact]
        public void HolsterStateIsSentOnDrawAndHolsterAndAppliedToTheOtherPlayersWeapon()
        {
            // Joins, reloads the level and joins again, so that the weapon comes up as a network
            // entity.
            Server.Join();
            Level.Load("dalvanix_TelleVo");   // joining a server loads a level, so the weapon is a network entity
            Server.Join();
            Frames(2);
            GameObject gun = Assert.Single(Live(Gun));
            var state = Server.Messages.Last(m => m.Type == "SwordStateMessage");
            Assert.Equal(new byte[] { (byte)FusionSword.MyEntityId, 0, 1 }, state.Bytes);   // id, holstered
            // A carry and drop near the hip must send exactly two SwordStateMessages, whose third
            // bytes are 0 and then 1.
            int n = Server.Messages.Count;
            CarryAndDrop(gun, -0.3f, 1.3f, 0.2f);
            Assert.Equal(new byte[] { 0, 1 }, Server.Messages.Skip(n).Where(m => m.Type == "SwordStateMessage").Select(m => m.Bytes[2]));

            // The other player's weapon, holstered and drawn by its owner.
            GameObject other = Level.SpawnCrate(DalvanixMod.RailgunBarcode, new Vector3(0f, 1f, 3f), Quaternion.identity);
            // Takes the id of the one entity owned by the other player, the crate just spawned.
            string id = Server.Entities.Single(e => e.OwnerID.SmallID == Server.OtherSmallId).ID.ToString();
            var entity = Server.Entities.Single(e => e.ID.ToString() == id);
            // While the weapon is delivered as holstered, its colliders are triggers and a
            // takeover leaves the owner unchanged. After "false" they are solid and ownership
            // passes to the local player.
            Assert.True(Server.Deliver("SwordStateMessage", Server.OtherSmallId, new[] { id, "true" }));
            Assert.All(Solid(other), c => Assert.True(c.isTrigger));
            LabFusion.Entities.NetworkEntityManager.TakeOwnership(entity);   // holstered: not to be taken
            Assert.Equal(Server.OtherSmallId, entity.OwnerID.SmallID);
            Assert.True(Server.Deliver("SwordStateMessage", Server.OtherSmallId, new[] { id, "false" }));
            Assert.All(Solid(other), c => Assert.False(c.isTrigger));
            LabFusion.Entities.NetworkEntityManager.TakeOwnership(entity);   // drawn: it may be
            Assert.Equal(Server.LocalSmallId, entity.OwnerID.SmallID);
        }
    }
}
