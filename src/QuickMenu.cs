// Quick menu - press a button pair for a panel of in-game settings
using System;
using System.Collections.Generic;
using BoneLib;
using BoneLib.BoneMenu;
using MelonLoader;
using UnityEngine;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using Il2CppTMPro;

namespace Dalvanix
{
    /// <summary>
    /// Shows a floating settings board in front of the player and drives it by polling from Update.
    /// BuildTable fills a static list of tabs whose rows point straight at preference entries. Open
    /// places a root object, and Build spawns collider-less cubes and TextMeshPro labels for the
    /// current tab and page, storing each button's action, tint and repeat flag in parallel lists.
    /// Each frame Update watches the face buttons for the open/close combo, finds the button
    /// nearest either hand, tints it, refreshes the labels and fires the hovered action on trigger
    /// or dwell. Row actions write the entry, save its category and run an optional follow-up.
    /// </summary>
    internal static class QuickMenu
    {
        // One panel tree: each group is one tab of settings rows. Adding a
        // setting is one F/B line in BuildTable, no UI code to write.
        private enum Kind { Float, Bool, Enum, Action }
        /// <summary>
        /// One settings row. K decides which fields are read: Float uses F, Step, Min and Max; Bool
        /// uses B; Enum uses Text and Next; Action uses Run. The other fields stay null.
        /// </summary>
        private class Item
        {
            public string Label;
            public Kind K;
            public MelonPreferences_Entry<float> F;
            public MelonPreferences_Entry<bool> B;
            /// <summary>
            /// Amount one +/- press moves the value; Step clamps the result into Min..Max.
            /// </summary>
            public float Step;
            public float Min, Max;
            public Func<string> Text;     // Kind.Enum text (shows the current value)
            public Action Next;           // Kind.Enum cycle
            public Action Run;            // Kind.Action
            public Action After;          // runs after any change, e.g. reapply
            /// <summary>
            /// Category saved after a Float or Bool change. Rows built by E or A leave it null, so
            /// their Next or Run must persist anything they change.
            /// </summary>
            public MelonPreferences_Category Cat;
        }
        /// <summary>
        /// One tab: Name appears on the tab button and in the header, and Items in order are the
        /// rows, seven to a page.
        /// </summary>
        private class Group
        {
            public string Name;
            public readonly List<Item> Items = new List<Item>();
        }
        /// <summary>
        /// Tabs in the order BuildTable adds them; filled once and never cleared, so later opens
        /// reuse the same list.
        /// </summary>
        private static readonly List<Group> _groups = new List<Group>();
        /// <summary>
        /// Current tab and page. They are static, so reopening the panel returns to the last tab
        /// and page viewed; Build clamps both into range.
        /// </summary>
        private static int _gi, _page;
        /// <summary>
        /// Rows per page. Build spaces rows 0.055 apart from y 0.19, so row 6 lands at -0.14, above
        /// the bottom buttons at -0.25.
        /// </summary>
        private const int Rows = 7;

        /// <summary>
        /// Panel's own preferences, created in Init; Bind stores the MenuBind name as text.
        /// </summary>
        internal static MelonPreferences_Category Cfg;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<float> Distance;
        internal static MelonPreferences_Entry<float> Drop;
        internal static MelonPreferences_Entry<string> Bind;
        internal static MelonPreferences_Entry<bool> FlipText;

        internal static void Init()
        {
            // Init must run before Update or BuildMenu use these entries; Update returns at once
            // while Enabled is still null.
            Cfg = MelonPreferences.CreateCategory("dalvanixQuickMenu", "dalvanix TelleVo - Quick Menu");
            Enabled = Cfg.CreateEntry("Enabled", true, "Quick menu",
                "Press left X and Y together to open the settings panel in front of you");
            Distance = Cfg.CreateEntry("Distance", 0.75f, "Distance", "How far in front of your head the panel sits (m)");
            Drop = Cfg.CreateEntry("Drop", 0.15f, "Drop", "How far below eye level the panel sits (m)");
            Bind = Cfg.CreateEntry("Bind", MenuBind.LeftY_RightB.ToString(), "Bind",
                "Hold the first button and tap the second one to open the panel");
            FlipText = Cfg.CreateEntry("FlipText", false, "Flip text",
                "Turn the panel text around. Try this if the text is invisible or reads backwards");
            // A stored string that does not parse as a MenuBind value falls back to LeftY_RightB
            // instead of throwing.
            if (!Enum.TryParse(Bind.Value, out _bind)) _bind = MenuBind.LeftY_RightB;
            // Writes the category so the newly created entries appear in the preference file.
            Cfg.SaveToFile(false);
            Log("ready (bind " + _bind + ")");
        }

        // ---------- key binding ----------
        private static MenuBind _bind = MenuBind.LeftY_RightB;

        // first button of the bind held
        private static bool ModHeld()
        {
            // Maps the bind to the held flag of its first button. Update keeps the flags current
            // from down/up events, reading left X as the left controller's A button and left Y as
            // its B button.
            switch (_bind)
            {
                case MenuBind.LeftY_RightA: return _lyDown;
                case MenuBind.LeftX_LeftY:  return _lxDown;
                case MenuBind.RightA_RightB: return _raDown;
                default: return _lyDown;     // LeftY_RightB
            }
        }
        /// <summary>
        /// Held flag of the bind's second button; Update uses it for the case where the second
        /// button is pressed first and kept down.
        /// </summary>
        private static bool TrigHeld()
        {
            switch (_bind)
            {
                case MenuBind.LeftY_RightA: return _raDown;
                case MenuBind.LeftX_LeftY:  return _lyDown;
                case MenuBind.RightA_RightB: return _rbDown;
                default: return _rbDown;     // LeftY_RightB
            }
        }
        // tells WeaponWheel not to fire on the same press
        internal static float BlockUntil;

        /// <summary>
        /// Text and cycle pair used by the "Panel bind" Enum row.
        /// </summary>
        internal static string BindText() => _bind.ToString();
        /// <summary>
        /// Advances to the next declared MenuBind value and wraps around: from the last value,
        /// IndexOf+1 equals Length and % turns it into index 0. The new name is saved at once so it
        /// survives a restart.
        /// </summary>
        internal static void BindNext()
        {
            var all = (MenuBind[])Enum.GetValues(typeof(MenuBind));
            _bind = all[(Array.IndexOf(all, _bind) + 1) % all.Length];
            Bind.Value = _bind.ToString();
            try { Cfg.SaveToFile(false); } catch { }
            Log("bind -> " + _bind);
        }

        /// <summary>
        /// Held state of left X, left Y, right A and right B. Update sets each flag on down and
        /// clears it on up, and OnLevelUnloaded clears them all.
        /// </summary>
        private static bool _lxDown, _lyDown, _raDown, _rbDown;
        // when the second button last went down, so the two can be pressed in either order
        private static float _trigDownAt = -1f;

        /// <summary>
        /// Mirrors the panel's own options on a BoneMenu page; each callback stores the value and
        /// saves straight away.
        /// </summary>
        internal static void BuildMenu(BoneLib.BoneMenu.Page top)
        {
            var p = top.CreatePage("Quick Menu", new Color(0.6f, 0.8f, 1f), 0, true);
            // Turning the panel off also closes it now, instead of waiting for the next Update.
            p.CreateBool("Quick menu", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); if (!v) Close(); });
            p.CreateEnum("Bind", Color.yellow, _bind, v => { _bind = (MenuBind)v; Bind.Value = _bind.ToString(); Save(); });
            // Labels take their rotation only when they are built, so an open panel is rebuilt to
            // show the new flip.
            p.CreateBool("Flip text", Color.cyan, FlipText.Value, v => { FlipText.Value = v; Save(); if (_open) Rebuild(); });
            // Slider values are rounded to two decimals before saving, so 0.05 steps are stored as
            // values like 0.75 without a float tail.
            p.CreateFloat("Distance (m)", Color.white, Distance.Value, 0.05f, 0.3f, 2f, v => { Distance.Value = (float)Math.Round(v, 2); Save(); });
            p.CreateFloat("Drop (m)", Color.white, Drop.Value, 0.05f, -0.5f, 1f, v => { Drop.Value = (float)Math.Round(v, 2); Save(); });
        }
        /// <summary>
        /// Save errors are swallowed, so a failed write never breaks a menu callback.
        /// </summary>
        private static void Save() { try { Cfg.SaveToFile(false); } catch { } }

        /// <summary>
        /// Writes output only when Dropkick's debug-log entry exists and is on; any exception here
        /// is ignored.
        /// </summary>
        private static void Log(string s)
        {
            try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[quickmenu] " + s); } catch { }
        }

        // ---------------- the tree: add rows here to add menus ----------------
        private static Group G(string name)
        {
            // Registers the group at once, so the order of G calls is the order of the tabs.
            var g = new Group { Name = name };
            _groups.Add(g);
            return g;
        }
        /// <summary>
        /// Float row: Step uses the stored step, bounds and category. The optional after callback
        /// runs after every save, for values that must be pushed to live objects.
        /// </summary>
        private static void F(Group g, string label, MelonPreferences_Entry<float> e, float step, float min, float max, MelonPreferences_Category cat, Action after = null)
            => g.Items.Add(new Item { Label = label, K = Kind.Float, F = e, Step = step, Min = min, Max = max, Cat = cat, After = after });
        private static void B(Group g, string label, MelonPreferences_Entry<bool> e, MelonPreferences_Category cat, Action after = null)
            => g.Items.Add(new Item { Label = label, K = Kind.Bool, B = e, Cat = cat, After = after });
        /// <summary>
        /// Enum rows carry no entry or category: text reads the current value, and next changes and
        /// persists it.
        /// </summary>
        private static void E(Group g, string label, Func<string> text, Action next)
            => g.Items.Add(new Item { Label = label, K = Kind.Enum, Text = text, Next = next });
        private static void A(Group g, string label, Action run)
            => g.Items.Add(new Item { Label = label, K = Kind.Action, Run = run });

        /// <summary>
        /// Fills the tabs lazily on the first Open, and the guard makes later calls return at once.
        /// Each Item keeps the entry reference it sees at this moment, so every entry field read
        /// here must already be created by its class.
        /// </summary>
        private static void BuildTable()
        {
            if (_groups.Count > 0) return;
            var avatar = G("Avatar");
            F(avatar, "Health x", DalvanixMod.HealthMult, 0.25f, 0.5f, 15f, DalvanixMod.AvatarCat);
            F(avatar, "Arm length x", DalvanixMod.ArmLengthMult, 0.05f, 0.5f, 2f, DalvanixMod.AvatarCat);
            F(avatar, "Arm weight x", DalvanixMod.ArmMassMult, 0.05f, 0.1f, 3f, DalvanixMod.AvatarCat);
            F(avatar, "Upper strength x", DalvanixMod.StrengthUpperMult, 1f, 1f, 40f, DalvanixMod.AvatarCat);
            F(avatar, "Lower strength x", DalvanixMod.StrengthLowerMult, 1f, 1f, 40f, DalvanixMod.AvatarCat);
            F(avatar, "Speed x", DalvanixMod.SpeedMult, 0.1f, 0.5f, 10f, DalvanixMod.AvatarCat);
            F(avatar, "Agility x", DalvanixMod.AgilityMult, 0.25f, 0.5f, 15f, DalvanixMod.AvatarCat);
            // The multiplier rows above only change stored values; this action row reapplies them
            // on demand.
            A(avatar, "Apply avatar stats", () => DalvanixMod.ReapplyAvatar());
            B(avatar, "Reload help", GunReload.Enabled, GunReload.Cat);
            B(avatar, "Hand thru gun", GunReload.HandThroughGun, GunReload.Cat);
            B(avatar, "Mag thru gun", GunReload.MagThroughGun, GunReload.Cat);

            var dk = G("Dropkick");
            B(dk, "Enabled", Dropkick.Enabled, Dropkick.Cat);
            // Enum row whose text and cycling live in Dropkick itself.
            E(dk, "Bind", Dropkick.EnumText, Dropkick.EnumNext);
            F(dk, "Damage", Dropkick.Damage, 0.5f, 0f, 50f, Dropkick.Cat);
            F(dk, "Knockback", Dropkick.Knockback, 1f, 0f, 60f, Dropkick.Cat);
            F(dk, "Lunge speed", Dropkick.LungeSpeed, 0.5f, 0f, 20f, Dropkick.Cat);
            F(dk, "Pose strength", Dropkick.PoseStrength, 1f, 1f, 60f, Dropkick.Cat);
            F(dk, "Lie angle", Dropkick.LieAngle, 5f, -30f, 60f, Dropkick.Cat);
            F(dk, "Kick time", Dropkick.KickTime, 0.1f, 0.2f, 3f, Dropkick.Cat);
            F(dk, "Ragdoll time", Dropkick.RagdollTime, 0.5f, 0f, 10f, Dropkick.Cat);
            F(dk, "Cooldown", Dropkick.Cooldown, 0.25f, 0f, 10f, Dropkick.Cat);
            F(dk, "Player dmg %", Dropkick.PlayerDamage, 5f, 0f, 100f, Dropkick.Cat);
            F(dk, "Punch volume", Dropkick.PunchVolume, 0.1f, 0f, 2f, Dropkick.Cat);
            B(dk, "Lie down", Dropkick.LieDown, Dropkick.Cat);
            B(dk, "Instant lie", Dropkick.InstantLie, Dropkick.Cat);
            B(dk, "Punch sound", Dropkick.PunchSound, Dropkick.Cat);
            B(dk, "Hit players", Dropkick.HitPlayers, Dropkick.Cat);
            B(dk, "Allow hit on me", Dropkick.AllowHitOnMe, Dropkick.Cat);
            B(dk, "Gravity assist", Dropkick.GravityAssist, Dropkick.Cat);
            B(dk, "Debug log", Dropkick.DebugLog, Dropkick.Cat);
            B(dk, "Ground kick", Dropkick.GroundKick, Dropkick.Cat);
            B(dk, "Gk left leg", Dropkick.GroundKickLeft, Dropkick.Cat);
            F(dk, "Gk time", Dropkick.GroundKickTime, 0.05f, 0.2f, 1.5f, Dropkick.Cat);
            F(dk, "Gk cooldown", Dropkick.GroundKickCooldown, 0.1f, 0f, 5f, Dropkick.Cat);
            F(dk, "Gk height", Dropkick.GroundKickHeight, 0.05f, -0.5f, 1f, Dropkick.Cat);

            var rg = G("Railgun");
            B(rg, "Enabled", Railgun.Enabled, Railgun.Cat);
            E(rg, "Aim mode", Railgun.EnumText, Railgun.EnumNext);
            B(rg, "Left arm", Railgun.LeftHanded, Railgun.Cat);
            F(rg, "Charge time", Railgun.ChargeTime, 0.1f, 0.2f, 5f, Railgun.Cat);
            F(rg, "Cooldown", Railgun.Cooldown, 1f, 0f, 60f, Railgun.Cat);
            F(rg, "Beam time", Railgun.BeamTime, 0.2f, 0.2f, 6f, Railgun.Cat);
            F(rg, "Beam width", Railgun.BeamSize, 0.5f, 0.5f, 15f, Railgun.Cat);
            F(rg, "Range", Railgun.Range, 10f, 10f, 300f, Railgun.Cat);
            F(rg, "Hit radius", Railgun.HitRadius, 0.25f, 0.1f, 8f, Railgun.Cat);
            F(rg, "Enemy push", Railgun.EnemyKnockback, 1f, 0f, 100f, Railgun.Cat);
            F(rg, "Enemy damage", Railgun.EnemyDamage, 0.25f, 0f, 20f, Railgun.Cat);
            F(rg, "Prop force", Railgun.PropForce, 1f, 0f, 100f, Railgun.Cat);
            F(rg, "Player dmg %", Railgun.PlayerDamage, 5f, 0f, 100f, Railgun.Cat);
            F(rg, "Player push", Railgun.PlayerKnockback, 2f, 0f, 60f, Railgun.Cat);
            F(rg, "Player knockout", Railgun.PlayerRagdoll, 0.5f, 0f, 6f, Railgun.Cat);
            F(rg, "Recoil", Railgun.Recoil, 1f, 0f, 20f, Railgun.Cat);
            F(rg, "Volume", Railgun.Volume, 0.1f, 0f, 2f, Railgun.Cat);
            F(rg, "Arm reach", Railgun.ArmReach, 0.05f, 0.2f, 1f, Railgun.Cat);
            F(rg, "Wrist distance", Railgun.WristDistance, 0.02f, 0.05f, 0.5f, Railgun.Cat);
            B(rg, "Kill enemies", Railgun.KillEnemies, Railgun.Cat);
            B(rg, "Show w/o mod", Railgun.NetFx, Railgun.Cat);

            var fist = G("Fist");
            F(fist, "Slam shock force", FistPower.BumpForce, 1f, 0f, 50f, FistPower.Cat);
            F(fist, "Slam shock props", FistPower.BumpPropForce, 1f, 0f, 50f, FistPower.Cat);
            F(fist, "Slam shock ragdoll", FistPower.BumpRagdoll, 0.25f, 0f, 6f, FistPower.Cat);
            B(fist, "Slam shock players", FistPower.BumpHitPlayers, FistPower.Cat);
            F(fist, "Fist press", FistPower.FistPress, 0.05f, 0.1f, 1f, FistPower.Cat);
            B(fist, "Fist trail", FistPower.TrailEnabled, FistPower.Cat);
            B(fist, "Trail only fist", FistPower.TrailFistOnly, FistPower.Cat);
            F(fist, "Trail speed", FistPower.TrailSpeed, 0.25f, 0.5f, 10f, FistPower.Cat);
            F(fist, "Trail time", FistPower.TrailTime, 0.05f, 0.05f, 1.5f, FistPower.Cat);
            F(fist, "Trail width", FistPower.TrailWidth, 0.05f, 0.05f, 1f, FistPower.Cat);
            B(fist, "Trail on others", FistPower.TrailOthers, FistPower.Cat);
            F(fist, "Volume", FistPower.Volume, 0.1f, 0f, 2f, FistPower.Cat);
            B(fist, "Show w/o mod", FistPower.NetFx, FistPower.Cat);

            var sword = G("Sword");
            B(sword, "Enabled", DalvanixMod.SwordEnabled, DalvanixMod.Cat);
            B(sword, "Red blade", SwordRecolor.Enabled, SwordRecolor.Cat);
            F(sword, "Pos X", DalvanixMod.SwordX, 0.01f, -1f, 1f, DalvanixMod.Cat);
            F(sword, "Pos Y", DalvanixMod.SwordY, 0.01f, -1f, 1f, DalvanixMod.Cat);
            F(sword, "Pos Z", DalvanixMod.SwordZ, 0.01f, -1f, 1f, DalvanixMod.Cat);
            F(sword, "Tilt", DalvanixMod.SwordTilt, 5f, -90f, 90f, DalvanixMod.Cat);
            F(sword, "Return delay", DalvanixMod.SwordReturnDelay, 0.5f, 0f, 30f, DalvanixMod.Cat);
            B(sword, "Return anim", DalvanixMod.SwordReturnAnim, DalvanixMod.Cat);
            F(sword, "Return anim time", DalvanixMod.SwordReturnAnimTime, 0.1f, 0.1f, 3f, DalvanixMod.Cat);
            F(sword, "Hip snap", DalvanixMod.SwordHipSnap, 0.05f, 0f, 1f, DalvanixMod.Cat);
            B(sword, "Only I can draw", DalvanixMod.SwordOwnerOnlyDraw, DalvanixMod.Cat);
            // The sword damage and weight rows pass ApplySwordStatsNow as After, so every step
            // also reapplies the stats right after saving.
            F(sword, "Stab damage", DalvanixMod.SwordStabDamage, 0.5f, 0f, 100f, DalvanixMod.Cat, DalvanixMod.ApplySwordStatsNow);
            F(sword, "Slash damage", DalvanixMod.SwordSlashDamage, 0.5f, 0f, 100f, DalvanixMod.Cat, DalvanixMod.ApplySwordStatsNow);
            F(sword, "Weight", DalvanixMod.SwordMass, 0.1f, 0.1f, 20f, DalvanixMod.Cat, DalvanixMod.ApplySwordStatsNow);
            F(sword, "Blunt mult", DalvanixMod.SwordBluntMult, 0.25f, 0f, 20f, DalvanixMod.Cat, DalvanixMod.ApplySwordStatsNow);

            var wheel = G("Wheel");
            B(wheel, "Enabled", WeaponWheel.Enabled, WeaponWheel.Cat);
            E(wheel, "Open button", WeaponWheel.EnumText, WeaponWheel.EnumNext);
            F(wheel, "Cooldown", WeaponWheel.Cooldown, 0.5f, 0f, 10f, WeaponWheel.Cat);
            B(wheel, "Delete previous", WeaponWheel.DeleteOld, WeaponWheel.Cat);

            var haptics = G("Haptics");
            B(haptics, "Enabled", Haptics.Enabled, Haptics.Cat);
            F(haptics, "Strength", Haptics.Strength, 0.1f, 0f, 2f, Haptics.Cat);
            B(haptics, "Ready pulse", Haptics.ReadyPulse, Haptics.Cat);

            var arms = G("Arm look");
            B(arms, "Slim arms", ArmSlim.Enabled, ArmSlim.Cat);
            F(arms, "Thickness", ArmSlim.Thickness, 0.05f, 0.5f, 1.5f, ArmSlim.Cat);
            B(arms, "Upper arm too", ArmSlim.IncludeUpper, ArmSlim.Cat);
            B(arms, "Hands too", ArmSlim.IncludeHand, ArmSlim.Cat);

            var misc = G("Jump/Menu");
            F(misc, "Jump height", Jump.Height, 0.1f, 1f, 4f, Jump.Cat);
            // Uses the same BindText/BindNext pair as the key binding section, so cycling here
            // saves the bind as well.
            E(misc, "Panel bind", BindText, BindNext);
            // These bounds match the clamp Open applies to Distance (0.3 to 1.5 m).
            F(misc, "Panel distance", Distance, 0.05f, 0.3f, 1.5f, Cfg);
            F(misc, "Panel drop", Drop, 0.05f, -0.3f, 0.6f, Cfg);
        }

        // ---------------- the panel ----------------
        internal static bool IsOpen { get { return _open; } }
        /// <summary>
        /// True for 0.25 s after the first combo button was last seen held or the combo fired.
        /// WeaponWheel reads BlockUntil so the same press does not also fire the wheel.
        /// </summary>
        internal static bool Blocked { get { return Time.time < BlockUntil; } }
        private static bool _open;
        private static float _openedAt;
        /// <summary>
        /// Parent of every panel object. It stays in place across Rebuild, and only Close destroys
        /// it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Parallel lists: index i in _btn, _act, _tint and _repeatable describes the same button.
        /// That button's material sits at i plus the plate count in _mat.
        /// </summary>
        private static readonly List<GameObject> _btn = new List<GameObject>();
        private static readonly List<Material> _mat = new List<Material>();       // plate materials first, then one per button, tinted
        private static readonly List<Action> _act = new List<Action>();
        private static readonly List<Func<Color>> _tint = new List<Func<Color>>();
        private static readonly List<bool> _repeatable = new List<bool>();
        /// <summary>
        /// Labels that RefreshLive rewrites every frame, paired by index with their getters in
        /// _liveText.
        /// </summary>
        private static readonly List<TextMeshPro> _live = new List<TextMeshPro>();
        private static readonly List<Func<string>> _liveText = new List<Func<string>>();
        /// <summary>
        /// Labels created since the last ClearWidgets; the first one (count 0) is chosen for the
        /// font diagnostics log.
        /// </summary>
        private static int _labels;
        /// <summary>
        /// Every spawned object (plates, buttons and label holders) that ClearWidgets destroys.
        /// </summary>
        private static readonly List<GameObject> _kill = new List<GameObject>();
        /// <summary>
        /// Index into _btn of the hovered button, or -1 when none is hovered; _hoverLeft tells
        /// which hand is hovering it.
        /// </summary>
        private static int _hover = -1;
        private static bool _hoverLeft;
        private static float _hoverSince;          // when the current hover began, for the dwell press
        private static bool _rebuilt;              // set by Rebuild: the hand still rests on the button that pressed
        /// <summary>
        /// Earliest time a held trigger may fire a repeatable button again.
        /// </summary>
        private static float _nextRepeat;
        /// <summary>
        /// Distance in metres from a hand tip to a button centre within which the button counts as
        /// hovered.
        /// </summary>
        private const float HoverDist = 0.09f;
        private const float DwellTime = 0.4f;      // hovering this long without the trigger presses once
        private const float RepeatDelay = 0.35f;
        private const float RepeatEvery = 0.1f;
        private const float AutoClose = 180f;      // seconds open before the panel closes itself
        /// <summary>
        /// Distance in metres between panel and head beyond which Update closes the panel, for
        /// example after the player walks away.
        /// </summary>
        private const float CloseDist = 3f;
        /// <summary>
        /// Set when the combo toggles and cleared only once both bind buttons are up, so holding
        /// them toggles just once.
        /// </summary>
        private static bool _comboHeld;

        private static readonly Color PanelColor = new Color(0.1f, 0.11f, 0.14f, 1f);
        private static readonly Color BtnColor = new Color(0.22f, 0.24f, 0.3f, 1f);
        private static readonly Color PickColor = new Color(0.95f, 0.65f, 0.15f, 1f);
        private static readonly Color OnColor = new Color(0.2f, 0.75f, 0.3f, 1f);
        private static readonly Color TabColor = new Color(0.3f, 0.34f, 0.44f, 1f);
        private const float LabelFontSize = 0.16f; // TMP font size; the holder's scale sizes the text

        /// <summary>
        /// Per-frame driver. It must be called every frame for the combo timing, hover, dwell and
        /// repeat timers to work.
        /// </summary>
        internal static void Update()
        {
            // log the first label's numbers once TMP has built its mesh, then drop the references
            if (_diagAt > 0f && Time.time >= _diagAt)
            {
                // Zeroed first, so the log runs only once even if LogFirstLabel throws.
                _diagAt = 0f;
                try
                {
                    if (_diagLabel != null && _diagGo != null) LogFirstLabel(_diagLabel, _diagGo, _diagFont, _diagText, _diagScale);
                }
                catch { }
                _diagLabel = null;
                _diagGo = null;
                _diagFont = null;
            }
            // Switching the option off, or DalvanixMod.IsTarget rejecting the current avatar,
            // closes an open panel.
            if (Enabled == null || !Enabled.Value) { if (_open) Close(); return; }
            Il2CppSLZ.VRMK.Avatar av = null;
            try { av = BoneLib.Player.Avatar; } catch { }
            if (!DalvanixMod.IsTarget(av)) { if (_open) Close(); return; }

            BaseController left = null, right = null;
            Transform head = null;
            try { left = BoneLib.Player.LeftController; right = BoneLib.Player.RightController; head = BoneLib.Player.Head; } catch { }
            // Without both controllers and the head there is nothing to read or to place the panel
            // against, so the frame is skipped with the state unchanged.
            if (left == null || right == null || head == null) return;

            bool modPress = false, trigPress = false;
            try
            {
                // Down events last one frame, so the held flags are kept from down and up events.
                if (left.GetAButtonDown()) _lxDown = true;
                if (left.GetAButtonUp()) _lxDown = false;
                if (left.GetBButtonDown()) _lyDown = true;
                if (left.GetBButtonUp()) _lyDown = false;
                if (right.GetAButtonDown()) _raDown = true;
                if (right.GetAButtonUp()) _raDown = false;
                if (right.GetBButtonDown()) _rbDown = true;
                if (right.GetBButtonUp()) _rbDown = false;

                // modPress is the first button's down event this frame, and trigPress is the
                // second button's down event this frame.
                switch (_bind)
                {
                    case MenuBind.LeftY_RightA:
                        modPress = left.GetBButtonDown(); trigPress = right.GetAButtonDown(); break;
                    case MenuBind.LeftX_LeftY:
                        modPress = left.GetAButtonDown(); trigPress = left.GetBButtonDown(); break;
                    case MenuBind.RightA_RightB:
                        modPress = right.GetAButtonDown(); trigPress = right.GetBButtonDown(); break;
                    default: // LeftY_RightB
                        modPress = left.GetBButtonDown(); trigPress = right.GetBButtonDown(); break;
                }
            }
            catch { }

            bool held = ModHeld();
            bool trigHeld = TrigHeld();
            // The second button's press time, kept for the case where it is tapped just before the
            // first button.
            if (trigPress) _trigDownAt = Time.time;     // remember when the second button went down
            // Holding the first button alone already blocks the wheel; this is refreshed every
            // frame to 0.25 s ahead.
            if (held) BlockUntil = Time.time + 0.25f;

            // both buttons together, pressed in either order, toggle the panel
            if (((held && trigPress) || (modPress && trigHeld) ||
                (modPress && _trigDownAt > 0f && Time.time - _trigDownAt < 0.2f)) && !_comboHeld)
            {
                // The toggle fires in three cases: first button held and second pressed; second
                // held and first pressed; or second pressed less than 0.2 s before the first. For
                // example, right B down at t=10.00 and released, then left Y down at 10.15: 0.15 <
                // 0.2, so the panel opens. The initial -1 in _trigDownAt rules out the third case
                // before any press.
                _comboHeld = true;
                BlockUntil = Time.time + 0.25f;   // and don't let the same press fire the wheel
                if (_open) { Close(); Log("closed (" + _bind + ")"); }
                else { try { WeaponWheel.ForceClose(); } catch { } Open(head); Log("opened (" + _bind + ") items=" + _btn.Count + " labels=" + _labels); }
            }
            else if (!held && !trigHeld) _comboHeld = false;

            if (!_open) return;
            // By operator precedence, the 3 m check applies only when a root exists, while the 180
            // s limit applies in every case.
            if (_root != null && (_root.transform.position - head.position).magnitude > CloseDist || Time.time - _openedAt > AutoClose) { Close(); return; }

            // find which button each controller's touch sphere is over
            int best = -1; float bd = HoverDist; bool bestLeft = false;
            // The right hand is side 0 and the left hand side 1. The tip is 5 cm along the
            // controller's forward. Because bd starts at HoverDist, nothing farther than 0.09 m
            // counts, and the strict < keeps the earlier hit on a tie.
            for (int side = 0; side < 2; side++)
            {
                bool isLeft = side == 1;
                BaseController ctrl = isLeft ? left : right;
                Vector3 tip;
                try { tip = ctrl.transform.position + ctrl.transform.forward * 0.05f; } catch { continue; }
                for (int i = 0; i < _btn.Count; i++)
                {
                    if (_btn[i] == null) continue;
                    float d = (_btn[i].transform.position - tip).magnitude;
                    if (d < bd) { bd = d; best = i; bestLeft = isLeft; }
                }
            }
            // A new target, or the same button under the other hand, restarts the dwell and repeat
            // timers.
            if (best != _hover || bestLeft != _hoverLeft)
            {
                _hover = best; _hoverLeft = bestLeft;
                // The first hover after a Rebuild is the button that just pressed, so its dwell is spent.
                _hoverSince = _rebuilt ? Time.time + 99f : Time.time;
                _nextRepeat = Time.time + RepeatDelay;
            }
            _rebuilt = false;
            // Tinting and live text also run with nothing hovered, so the highlight clears and the
            // values stay current.
            Tint();
            RefreshLive();
            if (_hover < 0) return;

            bool trigger = false, pressDown = false;
            try
            {
                var c = _hoverLeft ? left : right;
                // The trigger counts as held past 0.6 of its travel; the down event is the single
                // press.
                trigger = c.GetPrimaryInteractionButtonAxis() > 0.6f;
                pressDown = c.GetPrimaryInteractionButtonDown();
            }
            catch { }
            bool fire = pressDown;
            // Repeat example: the hover on "+" starts at t=5.00, so the first repeat is due at
            // 5.35. With the trigger held, the button fires at 5.35, 5.45, 5.55 and so on, one
            // step each time.
            if (!fire && _repeatable[_hover] && trigger && Time.time >= _nextRepeat)
            {
                fire = true;
                _nextRepeat = Time.time + RepeatEvery;
            }
            // The trigger presses; holding it on a repeatable button keeps firing
            // at a steady rate. Hovering without the trigger presses once after
            // DwellTime, and again later only on repeatable buttons.
            if (!fire && !trigger && Time.time - _hoverSince >= DwellTime)
            {
                // Dwell example: resting on "+" without the trigger fires at 0.4 s and then every
                // 0.4 s. A non-repeatable button instead pushes its next dwell press about 99 s
                // away, so moving off and back is how to press it again.
                fire = true; _hoverSince = Time.time;
                if (!_repeatable[_hover]) _hoverSince = Time.time + 99f; // non-repeat happens once
            }
            // The action may call Rebuild or Close, which clear these lists, so nothing after the
            // call indexes them.
            if (fire) { var a = _act[_hover]; if (a != null) a(); }
        }

        private static void Open(Transform head)
        {
            // BuildTable must run before Build reads _groups, and Close clears any leftover panel
            // first.
            BuildTable();
            Close();
            _open = true;
            _openedAt = Time.time;
            _hover = -1;
            try
            {
                _root = new GameObject("dalvanix_QuickMenu");
                // panel goes where the user was LOOKING when they opened it
                // (flat, so pitching your head up/down never moves it), not
                // wherever they happen to be holding their hand that frame
                Vector3 fwd = head.forward;
                // Flattening keeps the panel level. Looking straight up or down makes the flat
                // vector near zero, so the unflattened forward is used instead.
                fwd.y = 0f;
                if (fwd.sqrMagnitude < 0.0001f) fwd = head.forward;
                fwd.Normalize();
                // Example: Distance 0.75 and Drop 0.15 put the centre 0.75 m ahead horizontally
                // and 0.15 m below the head. A Distance outside 0.3..1.5 is clamped.
                Vector3 pos = head.position + fwd * Mathf.Clamp(Distance.Value, 0.3f, 1.5f) + Vector3.down * Drop.Value;
                // The panel's +Z points away from the head, so parts at negative local Z sit on
                // the player's side. That is why labels and buttons use small negative Z values
                // and the plate uses +0.01.
                _root.transform.SetPositionAndRotation(pos, Quaternion.LookRotation((pos - head.position).normalized, Vector3.up));
                Build();
                Log("opened");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("quick menu open: " + e); }
        }

        internal static void Close()
        {
            // Also called when nothing is open; every step copes with a null root and empty lists.
            _open = false;
            _hover = -1;
            _rebuilt = false;
            ClearWidgets();
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            _root = null;
        }

        // destroys only the buttons, so a button's own action can rebuild the panel in place
        private static void ClearWidgets()
        {
            // Materials are destroyed separately, because destroying a GameObject does not destroy
            // the Material objects its renderer uses.
            for (int i = 0; i < _mat.Count; i++)
                try { if (_mat[i] != null) UnityEngine.Object.Destroy(_mat[i]); } catch { }
            for (int i = 0; i < _kill.Count; i++)
                try { if (_kill[i] != null) UnityEngine.Object.Destroy(_kill[i]); } catch { }
            // Resetting _labels makes the first label of the next Build the diagnostics candidate
            // again.
            _labels = 0;
            _btn.Clear();
            _mat.Clear();
            _act.Clear();
            _tint.Clear();
            _repeatable.Clear();
            _live.Clear();
            _liveText.Clear();
            _kill.Clear();
        }

        private static void Rebuild()
        {
            ClearWidgets();
            Build();
            // Resetting the hover makes the next Update see a change and restart repeat timing for
            // the new layout; _rebuilt keeps the dwell press from firing again on the same button.
            _hover = -1;
            _rebuilt = true;
        }

        // ----- pages: keep every group to seven rows, or the far end runs off the panel -----
        private static void Build()
        {
            // Without a root (a closed panel) nothing is built.
            if (_root == null) return;
            var g = _groups[Mathf.Clamp(_gi, 0, _groups.Count - 1)];
            // Ceiling division: Dropkick's 24 rows give (24+6)/7 = 4 pages, and an empty group
            // still gets one page.
            int pages = Mathf.Max(1, (g.Items.Count + Rows - 1) / Rows);
            // This clamp keeps the arrow buttons in range. "<" on the first page sets _page to -1
            // and this turns it back to 0, and ">" on the last page likewise stays put.
            _page = Mathf.Clamp(_page, 0, pages - 1);
            // panel backing
            Plate(new Vector3(0f, 0f, 0.010f), new Vector3(1.000f, 0.620f, 0.010f), PanelColor);
            Label(new Vector3(-0.440f, 0.270f, -0.006f), g.Name + "  " + (_page + 1) + "/" + pages, 0.055f,
                TextAlignmentOptions.Left, 0.5f);
            // category tabs down the left, the highlighted one is where you are
            for (int i = 0; i < _groups.Count; i++)
            {
                // A copy of the loop variable, so each tab's lambda captures its own index.
                int idx = i;
                // Tabs use the row spacing, stepping down 0.055 from 0.19.
                float ty = 0.190f - i * 0.055f;
                Button(new Vector3(-0.400f, ty, -0.010f), new Vector3(0.170f, 0.045f, 0.012f), _groups[i].Name, 0.038f,
                    () => { if (_gi != idx) { _gi = idx; _page = 0; Rebuild(); } },
                    () => idx == _gi ? PickColor : TabColor, false);
            }
            // Row r shows item page*7+r, so page 1 starts at item 7; the loop stops early on a
            // short last page.
            int start = _page * Rows;
            for (int r = 0; r < Rows; r++)
            {
                int i = start + r;
                if (i >= g.Items.Count) break;
                var it = g.Items[i];
                float y = 0.190f - r * 0.055f;
                Label(new Vector3(-0.270f, y, -0.012f), it.Label, 0.040f, TextAlignmentOptions.Left, 0.3f);
                if (it.K == Kind.Float)
                {
                    // The readout shows at most two decimals: 1.25 shows "1.25" and 2 shows "2".
                    LiveLabel(new Vector3(0.140f, y, -0.012f), () => it.F.Value.ToString("0.##"), 0.040f);
                    // Only the +/- buttons are marked repeatable, so a held trigger keeps stepping
                    // only here.
                    Button(new Vector3(0.280f, y, -0.010f), new Vector3(0.050f, 0.045f, 0.012f), "-", 0.045f, () => Step(it, -1),
                        () => BtnColor, true);
                    Button(new Vector3(0.360f, y, -0.010f), new Vector3(0.050f, 0.045f, 0.012f), "+", 0.045f, () => Step(it, 1),
                        () => BtnColor, true);
                }
                else if (it.K == Kind.Bool)
                {
                    // The button has no caption of its own; the ON/OFF live label on top replaces
                    // it, and the tint turns green while on.
                    Button(new Vector3(0.320f, y, -0.010f), new Vector3(0.130f, 0.045f, 0.012f), "",
                        0.034f, () => { it.B.Value = !it.B.Value; SaveOf(it); },
                        () => it.B.Value ? OnColor : BtnColor, false);
                    // At z -0.018 the text sits in front of the button cube's near face at -0.016,
                    // so the cube does not hide it.
                    LiveLabel(new Vector3(0.320f, y, -0.018f), () => it.B.Value ? "ON" : "OFF", 0.038f);
                }
                else if (it.K == Kind.Enum)
                {
                    // Pressing the button calls the row's Next, and the live label on top reads
                    // Text.
                    Button(new Vector3(0.320f, y, -0.010f), new Vector3(0.200f, 0.045f, 0.012f), "",
                        0.030f, () => { if (it.Next != null) it.Next(); },
                        () => BtnColor, false);
                    LiveLabel(new Vector3(0.320f, y, -0.018f), () => it.Text != null ? it.Text() : "?", 0.032f);
                }
                else
                {
                    // Action rows never save or run After; Run does all of its own work.
                    Button(new Vector3(0.320f, y, -0.010f), new Vector3(0.200f, 0.045f, 0.012f), "RUN",
                        0.032f, () => { if (it.Run != null) it.Run(); },
                        () => BtnColor, false);
                }
            }
            // page arrows and CLOSE along the bottom edge, below the last row; the arrows stay right
            // of the tab column, whose ninth tab sits at this height
            Button(new Vector3(-0.230f, -0.250f, -0.010f), new Vector3(0.100f, 0.045f, 0.012f), "<", 0.045f, () => { _page--; Rebuild(); },
                () => BtnColor, false);
            Button(new Vector3(-0.100f, -0.250f, -0.010f), new Vector3(0.100f, 0.045f, 0.012f), ">", 0.045f, () => { _page++; Rebuild(); },
                () => BtnColor, false);
            // Close is the action itself, so it destroys the root from inside Update's press
            // handling.
            Button(new Vector3(0.360f, -0.250f, -0.010f), new Vector3(0.120f, 0.045f, 0.012f), "CLOSE", 0.030f, Close,
                () => BtnColor, false);
        }

        private static void Step(Item it, int sign)
        {
            // Example: a value of 14.9 with step 0.25 and + gives 15.15, which is clamped to 15.
            // Rounding to three decimals drops float error, so 0.1 steps store 0.3 rather than
            // 0.30000001.
            float v = it.F.Value + sign * it.Step;
            v = Mathf.Clamp(v, it.Min, it.Max);
            it.F.Value = (float)Math.Round(v, 3);
            SaveOf(it);
        }

        private static void SaveOf(Item it)
        {
            // The save and the follow-up are guarded separately, so a failed save still runs
            // After, and a throwing After is ignored.
            try { if (it.Cat != null) it.Cat.SaveToFile(false); } catch { }
            try { if (it.After != null) it.After(); } catch { }
        }

        // panel backing: a flat cube with its collider removed, coloured once.
        private static void Plate(Vector3 lpos, Vector3 scale, Color c)
        {
            // CreatePrimitive adds a collider; it is disabled and destroyed so the plate has no
            // physical presence.
            GameObject pobj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            pobj.name = "dalvanix_QmPlate";
            try { var pcol = pobj.GetComponent<Collider>(); if (pcol != null) { pcol.enabled = false; UnityEngine.Object.Destroy(pcol); } } catch { }
            pobj.transform.SetParent(_root.transform, false);
            pobj.transform.localPosition = lpos;
            pobj.transform.localScale = scale;
            Material pmat = FxMaterials.New();
            var pr = pobj.GetComponent<Renderer>();
            if (pr != null)
            {
                // Falls back to the renderer's own material when FxMaterials.New gives none; that
                // instance is still tracked for destruction.
                if (pmat != null) pr.material = pmat; else pmat = pr.material;
                try { pmat.color = c; } catch { }
                pr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                pr.receiveShadows = false;
            }
            if (pmat != null) _mat.Add(pmat);
            _kill.Add(pobj);
        }

        // a button is a cube without a collider; hovering is found by distance to its centre
        private static void Button(Vector3 lpos, Vector3 scale, string text, float size,
            Action act, Func<Color> tint, bool repeatable)
        {
            // Same cube recipe as Plate; without a collider, hovering depends only on the centre
            // distance that Update computes.
            GameObject obj = GameObject.CreatePrimitive(PrimitiveType.Cube);
            obj.name = "dalvanix_QmBtn";
            try { var col = obj.GetComponent<Collider>(); if (col != null) { col.enabled = false; UnityEngine.Object.Destroy(col); } } catch { }
            obj.transform.SetParent(_root.transform, false);
            obj.transform.localPosition = lpos;
            obj.transform.localScale = scale;   // EXACT size shown, no shrink
            Material mat = FxMaterials.New();
            var r = obj.GetComponent<Renderer>();
            if (r != null)
            {
                if (mat != null) r.material = mat; else mat = r.material;
                r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                r.receiveShadows = false;
            }
            _btn.Add(obj);
            // Added even when null, so the material list stays aligned with _btn; Tint skips null
            // entries.
            _mat.Add(mat);
            _act.Add(act);
            _tint.Add(tint);
            _repeatable.Add(repeatable);
            _kill.Add(obj);
            // The caption is a separate label 0.008 further toward the player and as wide as the
            // button.
            if (!string.IsNullOrEmpty(text))
                Label(lpos + new Vector3(0f, 0f, -0.008f), text, size,
                    TextAlignmentOptions.Center, scale.x);
        }

        // Each label is its own holder on the panel with a TMP child, not part of
        // a button cube. Size is roughly metres of letter height; the holder's scale does it.
        private static TextMeshPro Label(Vector3 lpos, string text, float size,
            TextAlignmentOptions align, float width)
        {
            try
            {
                // Example: size 0.04 gives sc 0.25, so font size 0.16 under a 0.25 scale draws
                // letters about 0.04 high. Sizes under 0.004 are raised to 0.004.
                float sc = Mathf.Max(0.004f, size) / LabelFontSize;
                GameObject tparent = new GameObject("dalvanix_QmLabelHolder");
                tparent.transform.SetParent(_root.transform, false);
                tparent.transform.localPosition = lpos;
                // FlipText spins the lettering 180 degrees around Y
                tparent.transform.localRotation = FlipText != null && FlipText.Value
                    ? Quaternion.Euler(0f, 180f, 0f) : Quaternion.identity;
                tparent.transform.localScale = Vector3.one * sc;
                GameObject go = new GameObject("dalvanix_QmLabel");
                go.transform.SetParent(tparent.transform, false);
                go.transform.localPosition = Vector3.zero;
                go.transform.localRotation = Quaternion.identity;
                TextMeshPro t = go.AddComponent<TextMeshPro>();
                TMP_FontAsset font = Font();
                if (font != null) t.font = font;
                t.fontSize = LabelFontSize;               // the holder's scale sets the size
                t.alignment = align;
                t.enableWordWrapping = false;
                t.color = Color.white;
                // give TMP a box big enough for the text
                try { t.rectTransform.sizeDelta = new Vector2(Mathf.Max(0.2f, width / sc), 0.040f / sc); } catch { }
                t.text = text;
                // the first label is logged later from Update, once TMP has built its mesh
                if (_labels == 0)
                {
                    // Only the first label's references are kept, and only until Update has logged
                    // them.
                    _diagLabel = t; _diagGo = go; _diagFont = font; _diagText = text; _diagScale = sc;
                    _diagAt = Time.time + 0.5f;   // TMP needs several frames for the real mesh bounds
                }
                _labels++;
                // The holder is the object tracked for destruction, and destroying it also removes
                // the TMP child.
                _kill.Add(tparent);
                return t;
            }
            catch (Exception e) { Log("label failed: " + e.Message); return null; }
        }

        private static TextMeshPro _diagLabel;
        private static GameObject _diagGo;
        private static TMP_FontAsset _diagFont;
        private static string _diagText;
        private static float _diagScale;
        private static float _diagAt;

        /// <summary>
        /// Diagnostic only: -1 counts and a "?" shader mean that value could not be read. Each read
        /// is guarded on its own, so one failure does not hide the rest.
        /// </summary>
        private static void LogFirstLabel(TextMeshPro t, GameObject go, TMP_FontAsset f, string text, float sc)
        {
            int verts = -1, chars = -1;
            bool rOk = false, rVis = false;
            string shader = "?";
            try { if (t.mesh != null) verts = t.mesh.vertexCount; } catch { }
            try { if (t.textInfo != null) chars = t.textInfo.characterCount; } catch { }
            try
            {
                var r = go.GetComponent<Renderer>();
                if (r != null) { rOk = r.enabled; rVis = r.isVisible; if (r.material != null) shader = r.material.shader != null ? r.material.shader.name : "no shader"; }
            }
            catch { }
            Log("first label '" + text + "' verts=" + verts + " chars=" + chars +
                " renderer=" + rOk + " visible=" + rVis + " shader=" + shader +
                " font=" + (f != null ? f.name : "none") + " holderScale=" + sc.ToString("0.###"));
        }

        // a label that reads a value back off a field each frame
        private static void LiveLabel(Vector3 lpos, Func<string> get, float size)
        {
            // get is called once here for the initial text; if the label fails, it is not tracked
            // for refresh.
            var t = Label(lpos, get(), size, TextAlignmentOptions.Center, 0.2f);
            if (t == null) return;
            _live.Add(t);
            _liveText.Add(get);
        }
        private static void RefreshLive()
        {
            // Runs on every open frame, so values changed elsewhere, such as from BoneMenu, show
            // without a rebuild.
            for (int i = 0; i < _live.Count; i++)
            {
                if (_live[i] == null) continue;
                try { _live[i].text = _liveText[i](); } catch { }
            }
        }

        // colours each button by its state; the hovered one leans to the pick colour
        private static void Tint()
        {
            // Example: one plate and 20 buttons give 21 materials and an offset of 1, so button i
            // uses _mat[i+1]. A negative offset means the lists are out of step, and tinting is
            // skipped.
            int off = _mat.Count - _btn.Count;   // plate materials come before the buttons'
            if (off < 0) return;
            for (int i = 0; i < _btn.Count; i++)
            {
                if (_mat[i + off] == null) continue;
                // A hovered button moves 60% of the way from its state colour toward PickColor.
                Color c = _tint[i] != null ? _tint[i]() : BtnColor;
                if (i == _hover) c = Color.Lerp(c, PickColor, 0.6f);
                try { _mat[i + off].color = c; }
                catch { }
            }
        }

        // ---------------- fonts ----------------
        private static TMP_FontAsset _font;
        private static bool _fontSearched;

        private static TMP_FontAsset Font()
        {
            // The search runs only once, and a null result is cached as well; labels then keep
            // whatever font TMP gives them.
            if (_fontSearched) return _font;
            _fontSearched = true;
            try { _font = TMP_Settings.defaultFontAsset; } catch { }
            if (_font == null)
            {
                // the default font may be unassigned, so take any loaded one.
                // Without a font TMP has nothing to draw with.
                try
                {
                    var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>();
                    // Takes the first loaded font asset found.
                    if (all != null && all.Length > 0) _font = all[0];
                }
                catch { }
            }
            Log("font: " + (_font != null ? _font.name : "none"));
            return _font;
        }

        /// <summary>
        /// Down/up events can be missed across a level change, so the held flags and combo state
        /// are cleared along with the panel.
        /// </summary>
        internal static void OnLevelUnloaded()
        {
            Close();
            _lxDown = _lyDown = _raDown = _rbDown = false;
            _comboHeld = false;
            _trigDownAt = -1f;
        }
    }
}
