// Stand-in for the host game's prefabs and for the mod's content pack (harness): builds the player rig
// with its avatar skeleton, enemies, props, and a blank placeholder for every crate barcode, holding only
// the parts (names, bodies, colliders, components, materials) that the mod looks up.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Combat;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.AI;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.PuppetMasta;
using UnityEngine;
using BodyPart = Il2CppSLZ.Marrow.PlayerDamageReceiver.BodyPart;

namespace Il2CppSLZ.Headless
{
    internal static class Build
    {
        private const string Pack = "dalvanix.ralroLin.Spawnable.";
        private static readonly Color Skin = new Color(0.85f, 0.68f, 0.58f), Navy = new Color(0.08f, 0.12f, 0.35f),
            Cyan = new Color(0.2f, 0.9f, 1f), Steel = new Color(0.5f, 0.5f, 0.55f);

        // ---- small parts ----

        private static GameObject Node(Transform parent, string name, Vector3 localPos)
        {
            var go = new GameObject(name);
            if (parent != null) go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            return go;
        }

        private static Material Mat(string name, Color c)
        {
            var m = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = name };
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", c);
            return m;
        }

        private static MeshRenderer Look(GameObject go, Material m)
        {
            go.AddComponent<MeshFilter>();
            var r = go.AddComponent<MeshRenderer>();
            r.sharedMaterial = m;
            return r;
        }

        // A visible box or cylinder with its collider (from the primitive), under parent.
        private static GameObject Part(Transform parent, string name, PrimitiveType type, Vector3 localPos, Vector3 scale, Material m, int layer = 0)
        {
            var go = GameObject.CreatePrimitive(type);
            go.name = name;
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = scale;
            go.GetComponent<MeshRenderer>().sharedMaterial = m;
            go.layer = layer;
            return go;
        }

        private static Rigidbody Body(GameObject go, float mass, bool gravity = true)
        {
            var rb = go.AddComponent<Rigidbody>();
            rb.mass = mass;
            rb.useGravity = gravity;
            return rb;
        }

        private static Rigidbody Capsule(Transform parent, string name, Vector3 localPos, float mass, float radius, float height)
        {
            var go = Node(parent, name, localPos);
            var cap = go.AddComponent<CapsuleCollider>();
            cap.radius = radius;
            cap.height = height;
            return Body(go, mass);
        }

        // ---- the player's rig ----

        internal static RigManager Rig(string name, string avatarName, Vector3 at)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var rm = root.AddComponent<RigManager>();

            var cr = Node(root.transform, "ControllerRig", Vector3.zero).transform;
            rm.head = Node(cr, "Head", new Vector3(0f, 1.6f, 0f)).transform;
            rm.leftController = Controller(cr, "LeftController", new Vector3(-0.2f, 1.1f, 0.25f), true);
            rm.rightController = Controller(cr, "RightController", new Vector3(0.2f, 1.1f, 0.25f), false);

            var prGo = Node(root.transform, "PhysicsRig", Vector3.zero);
            var pr = prGo.AddComponent<PhysicsRig>();
            pr.Rig = rm;
            rm.physicsRig = pr;
            Transform p = prGo.transform;
            // The physics rig here has only capsules for the pelvis, chest, head and legs plus two
            // hand spheres, with no arm bodies, unlike the game's physics rig.
            pr.m_pelvis = RigBody(pr, "Pelvis", new Vector3(0f, 1f, 0f), 12f, 0.15f, 0.3f, BodyPart.Pelvis).transform;
            pr.m_chest = RigBody(pr, "Chest", new Vector3(0f, 1.3f, 0f), 15f, 0.17f, 0.4f, BodyPart.Chest).transform;
            RigBody(pr, "Head", new Vector3(0f, 1.65f, 0f), 5f, 0.1f, 0.22f, BodyPart.Head);
            foreach (var (leg, side, x) in new[] { (pr.legLf, "Lf", -0.1f), (pr.legRt, "Rt", 0.1f) })
            {
                leg.rbUpper = RigBody(pr, "Thigh" + side, new Vector3(x, 0.72f, 0f), 8f, 0.07f, 0.42f, BodyPart.LegUpper);
                leg.rbLower = RigBody(pr, "Shin" + side, new Vector3(x, 0.3f, 0f), 4f, 0.05f, 0.4f, BodyPart.LegLower);
                leg.rbEnd = RigBody(pr, "Foot" + side, new Vector3(x, 0.05f, 0.05f), 1f, 0.05f, 0.2f, BodyPart.Foot);
            }
            pr.KinematicLegs();
            pr.leftHand = PhysHand(p, "Hand (left)", rm.leftController);
            pr.rightHand = PhysHand(p, "Hand (right)", rm.rightController);

            var av = NewAvatar(avatarName);
            av.transform.SetParent(root.transform, false);
            rm.avatar = av;
            pr.Sync();
            return rm;
        }

        private static BaseController Controller(Transform parent, string name, Vector3 localPos, bool left)
        {
            var c = Node(parent, name, localPos).AddComponent<BaseController>();
            c.IsLeft = left;
            return c;
        }

        private static Rigidbody RigBody(PhysicsRig pr, string name, Vector3 localPos, float mass, float radius, float height, BodyPart part)
        {
            var rb = Capsule(pr.transform, name, localPos, mass, radius, height);
            rb.gameObject.AddComponent<PlayerDamageReceiver>().bodyPart = part;
            pr.Rest.Add((rb, localPos, Quaternion.identity));
            return rb;
        }

        private static Hand PhysHand(Transform parent, string name, BaseController ctrl)
        {
            var go = Node(parent, name, ctrl.transform.localPosition);
            go.AddComponent<SphereCollider>().radius = 0.05f;
            Body(go, 0.5f);
            go.AddComponent<PlayerDamageReceiver>().bodyPart = BodyPart.Hand;
            var sfx = go.AddComponent<HandSFX>();
            sfx.punch = new[] { AudioClip.Create("punch_1", 4410, 1, 44100, false), AudioClip.Create("punch_2", 5292, 1, 44100, false) };
            sfx.fallbackImpact = new[] { AudioClip.Create("impact_1", 4410, 1, 44100, false) };
            var hand = go.AddComponent<Hand>();
            hand.Controller = ctrl;
            return hand;
        }

        // ---- the avatar: skeleton with the bone names the mod looks up, body and arm renderers ----

        internal static Il2CppSLZ.VRMK.Avatar NewAvatar(string avatarName)
        {
            var go = new GameObject(avatarName);
            var av = go.AddComponent<Il2CppSLZ.VRMK.Avatar>();
            Transform hips = Node(go.transform, "Hips", new Vector3(0f, 1f, 0f)).transform;
            Transform spine = Node(hips, "Spine", new Vector3(0f, 0.15f, 0f)).transform;
            Transform chest = Node(spine, "Chest", new Vector3(0f, 0.2f, 0f)).transform;
            Node(Node(chest, "Neck", new Vector3(0f, 0.15f, 0f)).transform, "Head", new Vector3(0f, 0.1f, 0f));
            foreach (var (side, s) in new[] { ("Left", -1f), ("Right", 1f) })
            {
                Transform shoulder = Node(chest, side + "Shoulder", new Vector3(s * 0.08f, 0.1f, 0f)).transform;
                Transform arm = Node(shoulder, side + "Arm", new Vector3(s * 0.1f, 0f, 0f)).transform;
                arm.localRotation = Quaternion.Euler(0f, 0f, 180f); // its length (+y) hangs down
                Transform fore = Node(arm, side + "ForeArm", new Vector3(0f, 0.28f, 0f)).transform;
                Transform hand = Node(fore, side + "Hand", new Vector3(0f, 0.26f, 0f)).transform;
                // Fingers run along the hand's +z; the thumb is on the inner side.
                Finger(hand, side + " Index", new Vector3(-s * 0.035f, 0f, 0.09f), 2);
                Finger(hand, side + " Middle", new Vector3(-s * 0.012f, 0f, 0.095f), 3);
                Finger(hand, side + " Ring", new Vector3(s * 0.012f, 0f, 0.09f), 2);
                Finger(hand, side + " Pinky", new Vector3(s * 0.033f, 0f, 0.08f), 2);
                Finger(hand, side + " Thumb", new Vector3(-s * 0.045f, -0.01f, 0.03f), 2);
                if (s < 0f) { av.LeftArm = arm; av.LeftHand = hand; } else { av.RightArm = arm; av.RightHand = hand; }
            }
            Look(Node(go.transform, "Body", Vector3.zero), Mat("BodySkin", Skin));
            Look(Node(go.transform, "Arms", Vector3.zero), Mat("ArmSkin", Skin));
            return av;
        }

        private static void Finger(Transform hand, string name, Vector3 localPos, int joints)
        {
            Transform t = Node(hand, name + " 1", localPos).transform;
            for (int i = 2; i <= joints; i++) t = Node(t, name + " " + i, new Vector3(0f, 0f, 0.04f)).transform;
        }

        // ---- enemies and props ----

        internal static AIBrain Enemy(string name, Vector3 at)
        {
            var root = new GameObject(name);
            root.transform.position = at;
            var brain = root.AddComponent<AIBrain>();
            var nav = root.AddComponent<BehaviourBaseNav>();
            var pm = root.AddComponent<PuppetMaster>();
            root.AddComponent<ImpactSFX>();
            root.AddComponent<MarrowEntity>();
            nav.health = new SubBehaviourHealth { Brain = brain };
            brain.behaviour = nav;
            brain.puppetMaster = pm;
            pm.Brain = brain;
            // An enemy puppet here has four muscles, with both legs as one capsule and no arms,
            // whereas a humanoid PuppetMaster ragdoll has a muscle for each limb segment. Pelvis
            // must stay first, because PuppetMaster.Step follows muscle 0 when the puppet is limp.
            var parts = new[]
            {
                ("Pelvis", new Vector3(0f, 1f, 0f), 12f, 0.15f, 0.3f, false),
                ("Legs", new Vector3(0f, 0.5f, 0f), 15f, 0.15f, 0.9f, false),
                ("Chest", new Vector3(0f, 1.35f, 0f), 15f, 0.18f, 0.45f, true),
                ("Head", new Vector3(0f, 1.72f, 0f), 5f, 0.11f, 0.25f, true),
            };
            var muscles = new Muscle[parts.Length];
            for (int i = 0; i < parts.Length; i++)
            {
                var (part, pos, mass, r, h, dent) = parts[i];
                Rigidbody rb = Capsule(root.transform, part, pos, mass, r, h);
                rb.gameObject.AddComponent<ImpactProperties>();
                if (dent) rb.gameObject.AddComponent<VisualDamageReceiver>();
                muscles[i] = new Muscle { transform = rb.transform, rigidbody = rb, RestPos = pos, RestRot = Quaternion.identity };
            }
            pm.muscles = muscles;
            return brain;
        }

        private static int _props;

        internal static GameObject Prop(Vector3 at)
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Cube);
            go.name = "Prop " + (++_props);
            go.transform.position = at;
            go.transform.localScale = Vector3.one * 0.4f;
            go.GetComponent<MeshRenderer>().sharedMaterial = Mat("Wood", new Color(0.6f, 0.45f, 0.3f));
            Body(go, 2f);
            return go;
        }

        // ---- crate placeholders ----

        internal static void RegisterPlaceholders()
        {
            Crates.Register(Pack + "dalvanixRailgun", "dalvanix Railgun", Railgun);
            Crates.Register(Pack + "dalvanixSword", "dalvanix Sword", Sword);
            Crates.Register(Pack + "dalvanixRailgunCharge", "dalvanix Railgun Charge", () => Fx("dalvanix_RailgunCharge", Vector3.one * 0.2f, Cyan, true, true));
            foreach (int len in new[] { 10, 20, 40, 80 })
                Crates.Register(Pack + "dalvanixRailgunBeam" + len + "m", "dalvanix Railgun Beam " + len + "m",
                    () => Fx("dalvanix_RailgunBeam" + len + "m", new Vector3(0.1f, 0.1f, len), Cyan, true, true));
            for (int hp = 0; hp <= 100; hp += 10)
            {
                int level = hp;
                Crates.Register(Pack + "dalvanixHealthBar" + level, "dalvanix Health Bar " + level,
                    () => Fx("dalvanix_HealthBar" + level, new Vector3(0.3f * level / 100f + 0.01f, 0.03f, 0.01f), Color.green, false, false));
            }
            Crates.Register(Pack + "dalvanixMiddleFinger", "dalvanix Middle Finger", () => Fx("dalvanix_MiddleFinger", new Vector3(0.03f, 0.03f, 0.09f), Skin, false, false));
            Crates.Register(Pack + "dalvanixFistShock", "dalvanix Fist Shock", () => Fx("dalvanix_FistShock", Vector3.one * 0.5f, Cyan, true, true));
            Crates.Register(Pack + "dalvanixFistGlow", "dalvanix Fist Glow", () => Fx("dalvanix_FistGlow", Vector3.one * 0.12f, Cyan, true, false));
            Crates.Register("StandIn.Guns.Spawnable.Pistol", "Pistol", () => GunCrate("Pistol", 1f, 0.2f));
            Crates.Register("StandIn.Guns.Spawnable.Rifle", "Rifle", () => GunCrate("Rifle", 3.5f, 0.8f));
            Crates.Register("StandIn.Guns.Spawnable.PistolMagazine", "Pistol Magazine", MagazineCrate);
        }

        // The hip railgun: solid colliders on layer 10, a grab zone, grip orientation and muzzle markers,
        // the glow / navy / panel materials that the neon looks for, and a blade the red recolour looks for.
        private static GameObject Railgun()
        {
            var root = new GameObject("dalvanix_Railgun");
            Body(root, 1.9f);
            root.AddComponent<InteractableHost>();
            root.AddComponent<WeaponSlot>();
            Blades(root.AddComponent<StabSlash>(), 2);
            Transform t = root.transform;
            Part(t, "Body", PrimitiveType.Cube, new Vector3(0f, 0f, 0.1f), new Vector3(0.08f, 0.12f, 0.5f), Mat("railgun_navy", Navy), 10);
            Part(t, "Barrel", PrimitiveType.Cylinder, new Vector3(0f, 0.03f, 0.45f), new Vector3(0.04f, 0.2f, 0.04f), Mat("railgun_glow", Cyan), 10)
                .transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            Part(t, "Panel", PrimitiveType.Cube, new Vector3(0.045f, 0f, 0.1f), new Vector3(0.01f, 0.08f, 0.3f), Mat("railgun_panel", Navy));
            Look(Node(t, "Blade", new Vector3(0f, 0.07f, 0.3f)), Mat("railgun_blade", Steel));
            GameObject grip = Node(t, "gripPoint", new Vector3(0f, -0.1f, -0.05f));
            var cap = grip.AddComponent<CapsuleCollider>();
            cap.radius = 0.04f; cap.height = 0.15f; cap.isTrigger = true;
            grip.AddComponent<Grip>();
            grip.AddComponent<CylinderGrip>();
            Node(grip.transform, "gripTarget", Vector3.zero);
            Node(t, "foreGrip", new Vector3(0f, -0.03f, 0.3f)).AddComponent<CylinderGrip>();
            Node(t, "muzzleTip", new Vector3(0f, 0.03f, 0.6f));
            return root;
        }

        private static GameObject Sword()
        {
            var root = new GameObject("dalvanix_Sword");
            Body(root, 1.9f);
            root.AddComponent<InteractableHost>();
            root.AddComponent<WeaponSlot>();
            Blades(root.AddComponent<StabSlash>(), 1);
            Part(root.transform, "Blade", PrimitiveType.Cube, new Vector3(0f, 0f, 0.5f), new Vector3(0.02f, 0.06f, 0.8f), Mat("sword_glow", Cyan), 10);
            Part(root.transform, "Handle", PrimitiveType.Cylinder, Vector3.zero, new Vector3(0.04f, 0.1f, 0.04f), Mat("sword_panel", Navy))
                .AddComponent<Grip>();
            return root;
        }

        private static void Blades(StabSlash ss, int n)
        {
            var pts = new StabSlash.StabPoint[n];
            var blades = new StabSlash.SlashBlade[n];
            for (int i = 0; i < n; i++) { pts[i] = new StabSlash.StabPoint { damage = 3f }; blades[i] = new StabSlash.SlashBlade { damage = 2f }; }
            ss.stabPoints = pts;
            ss.slashBlades = blades;
            ss.bladeAudio = new StabSlash.BladeAudio { bluntDamageMult = 1f };
        }

        // A networked effect: a weightless body with a renderer, optionally a light and a looping sound.
        private static GameObject Fx(string name, Vector3 size, Color c, bool light, bool sound)
        {
            var root = new GameObject(name);
            Body(root, 0.1f, false);
            var vis = Node(root.transform, "Visual", Vector3.zero);
            vis.transform.localScale = size;
            Look(vis, Mat(name + "_glow", c));
            if (light)
            {
                var l = vis.AddComponent<Light>();
                l.type = LightType.Point; l.color = c; l.intensity = 2f; l.range = 3f;
            }
            if (sound)
            {
                var a = vis.AddComponent<AudioSource>();
                a.clip = AudioClip.Create(name + "_hum", 44100, 1, 44100, false);
                a.loop = true;
                a.Play();
            }
            return root;
        }

        private static GameObject GunCrate(string name, float mass, float length)
        {
            var root = new GameObject(name);
            Body(root, mass);
            root.AddComponent<InteractableHost>();
            root.AddComponent<Gun>();
            Part(root.transform, "Frame", PrimitiveType.Cube, new Vector3(0f, 0f, length * 0.5f), new Vector3(0.04f, 0.1f, length), Mat(name + "_steel", Steel));
            var grip = Part(root.transform, "Grip", PrimitiveType.Cube, new Vector3(0f, -0.08f, 0f), new Vector3(0.035f, 0.1f, 0.04f), Mat(name + "_grip", Steel));
            grip.GetComponent<Collider>().isTrigger = true;
            grip.AddComponent<Grip>();
            grip.AddComponent<ForcePullGrip>();
            return root;
        }

        private static GameObject MagazineCrate()
        {
            var root = GameObject.CreatePrimitive(PrimitiveType.Cube);
            root.name = "Pistol Magazine";
            root.transform.localScale = new Vector3(0.025f, 0.1f, 0.035f);
            root.GetComponent<MeshRenderer>().sharedMaterial = Mat("magazine_steel", Steel);
            Body(root, 0.2f);
            root.AddComponent<InteractableHost>();
            root.AddComponent<Magazine>();
            root.AddComponent<Grip>();
            root.AddComponent<ForcePullGrip>();
            return root;
        }
    }
}
