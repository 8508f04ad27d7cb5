/*
 * Lets the player register up to five spawnable crates from held objects and summon them from a
 * ring of spheres that appears in front of the head. Init creates the preference entries,
 * BuildMenu adds BoneMenu controls whose callbacks write those entries and save, and RegisterHeld
 * copies a held object's crate barcode into a slot. Update runs each frame: it opens the wheel
 * when the bind is pressed while the head looks at the left controller and both hands are empty,
 * then tracks the slot nearest either controller tip and fires on a trigger press or after a
 * dwell. Summon spawns the crate locally or over the network and puts it in the hovering hand,
 * optionally removing the previous one first. The arrays _slotGo, _slotMat and _slotText are
 * filled by Open and cleared by Close and OnLevelUnloaded, so they hold nulls whenever the wheel
 * is shut.
 */
using System;
using BoneLib;
using BoneLib.BoneMenu;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppTMPro;

namespace Dalvanix
{
    internal static partial class WeaponWheel
    {
        /// <summary>
        /// Sizes every per-slot array and sets the angular step of the ring, 72 degrees for five
        /// slots.
        /// </summary>
        internal const int SlotCount = 5;
        internal static MelonPreferences_Category Cat;
        internal static MelonPreferences_Entry<bool> Enabled;
        internal static MelonPreferences_Entry<string> Bind;
        internal static MelonPreferences_Entry<float> Cooldown;
        internal static MelonPreferences_Entry<bool> DeleteOld;
        /// <summary>
        /// A slot counts as empty when its barcode is empty; the name is only for display and falls
        /// back to the barcode.
        /// </summary>
        internal static MelonPreferences_Entry<string>[] SlotBarcode = new MelonPreferences_Entry<string>[SlotCount];
        internal static MelonPreferences_Entry<string>[] SlotName = new MelonPreferences_Entry<string>[SlotCount];
        /// <summary>
        /// Parsed copy of Bind, kept in sync by the menu callback and EnumNext and read by BindDown
        /// every frame.
        /// </summary>
        static WheelBind _bind = WheelBind.LeftX;
        /// <summary>
        /// Kept so RegisterHeld can rename a slot's menu row after the slot changes.
        /// </summary>
        static readonly FunctionElement[] _slotEls = new FunctionElement[SlotCount];

        /// <summary>
        /// LookAngle is in degrees between head forward and the head-to-left-controller vector;
        /// LookMaxDist is that vector's greatest length.
        /// </summary>
        const float LookAngle = 35, LookMaxDist = 0.75f;
        const float WheelRadius = 0.15f, SlotSize = 0.065f;
        /// <summary>
        /// WheelDist and WheelDrop place the wheel centre ahead of and below the head; CloseDist is
        /// the head distance beyond which an open wheel closes.
        /// </summary>
        const float WheelDist = 0.45f, WheelDrop = 0.12f; const float CloseDist = 1.2f;
        /// <summary>
        /// HoverDist is the largest tip-to-slot distance that counts as hovering, DwellTime the
        /// seconds of hovering that fire a slot, AutoClose the seconds after opening before the
        /// wheel shuts itself.
        /// </summary>
        const float HoverDist = 0.06f, DwellTime = 0.4f, AutoClose = 12f;

        static bool _open; static float _openedAt;
        static GameObject _root;
        static readonly GameObject[] _slotGo = new GameObject[SlotCount];
        static readonly Material[] _slotMat = new Material[SlotCount];
        static readonly TextMeshPro[] _slotText = new TextMeshPro[SlotCount];
        /// <summary>
        /// _hover is -1 when no slot is hovered; _hoverSince restarts whenever the hovered slot or
        /// hand changes and drives both the dwell and the grow animation.
        /// </summary>
        static int _hover = -1; static bool _hoverLeft; static float _hoverSince;
        /// <summary>
        /// Time.time before which Summon refuses; armed only once a summon has passed its other
        /// checks.
        /// </summary>
        static float _nextAllowed;
        /// <summary>
        /// _lastId is nonzero only for network spawns; _fontSearched makes the font lookup run
        /// once, even when it finds nothing.
        /// </summary>
        static GameObject _last; static ushort _lastId; static TMP_FontAsset _font; static bool _fontSearched;

        /// <summary>
        /// Must run before BuildMenu and Update, which both dereference these entries; slot entries
        /// default to empty strings.
        /// </summary>
        internal static void Init()
        {
            Cat = MelonPreferences.CreateCategory("dalvanixWheel", "dalvanix TelleVo - Weapon Wheel");
            Enabled = Cat.CreateEntry("Enabled", true, "Weapon wheel enabled",
                "Look at your left wrist and press the button to open the weapon wheel");
            Bind = Cat.CreateEntry("Bind", WheelBind.LeftX.ToString(), "Open button",
                "LeftX, LeftY or LeftStickClick (while looking at your left wrist)");
            Cooldown = Cat.CreateEntry("Cooldown", 1.0f, "Cooldown", "Seconds between summons");
            DeleteOld = Cat.CreateEntry("DeleteOld", true, "Delete previous weapon", "When you summon a new weapon, the previously summoned one is removed");
            for (int i = 0; i < SlotCount; i++)
            {
                SlotBarcode[i] = Cat.CreateEntry("Slot" + (i + 1) + "Barcode", "", "Slot " + (i + 1) + " barcode",
                    "Spawnable crate barcode for this slot (set it from BoneMenu while holding the weapon)");
                SlotName[i] = Cat.CreateEntry("Slot" + (i + 1) + "Name", "", "Slot " + (i + 1) + " name", "Shown on the wheel");
            }
            // A stored bind that does not parse falls back to LeftX in memory, while the stored
            // text is left unchanged until the next change.
            if (!Enum.TryParse(Bind.Value, out _bind)) _bind = WheelBind.LeftX;
            // Saving right after creation writes defaults for newly created entries to the file.
            Cat.SaveToFile(false);
        }

        /// <summary>
        /// Swallows write failures so a menu callback never throws because of the preference file.
        /// </summary>
        static void Save() { try { Cat.SaveToFile(false); } catch { } }
        /// <summary>
        /// Writes only when the Dropkick.DebugLog entry exists and is true; any exception is
        /// ignored.
        /// </summary>
        static void Log(string s) { try { if (Dropkick.DebugLog != null && Dropkick.DebugLog.Value) Melon<DalvanixMod>.Logger.Msg("[wheel] " + s); } catch { } }

        // ---------------------------------------------------------- BoneMenu ---
        internal static void BuildMenu(Page top)
        {
            Page page = top.CreatePage("Weapon Wheel", new Color(0.3f, 1f, 0.4f));

            // Turning the wheel off closes an open one at once instead of waiting for Update.
            page.CreateBool("Weapon wheel enabled", Color.white, Enabled.Value, delegate (bool v) { Enabled.Value = v; Save(); if (!v) Close(); });
            page.CreateEnum("Open button", Color.yellow, _bind, delegate (Enum v) { _bind = (WheelBind)v; Bind.Value = _bind.ToString(); Save(); });
            page.CreateBool("Delete previous weapon", Color.white, DeleteOld.Value, delegate (bool v) { DeleteOld.Value = v; Save(); });
            // The slider moves in 0.5 steps within 0 to 10, and the stored value is rounded to one
            // decimal.
            page.CreateFloat("Cooldown (sec)", Color.white, Cooldown.Value, 0.5f, 0f, 10f, delegate (float v) { Cooldown.Value = (float)Math.Round(v, 1); Save(); });

            for (int i = 0; i < SlotCount; i++)
            {
                // A per-iteration copy, because a for-loop variable is shared by all closures and
                // every delegate would otherwise see SlotCount.
                int idx = i;
                _slotEls[i] = page.CreateFunction(SlotLabel(i), Color.cyan, delegate { RegisterHeld(idx); });
            }
        }

        /// <summary>
        /// The quick menu's "Open button" row: the bind's name, and a step to the next bind that
        /// does what the menu's enum callback does.
        /// </summary>
        internal static string EnumText() => _bind.ToString();

        internal static void EnumNext()
        {
            var values = (WheelBind[])Enum.GetValues(typeof(WheelBind));
            // Wraps past the last value, e.g. with three values index 2 becomes (2 + 1) % 3 = 0.
            _bind = values[(Array.IndexOf(values, _bind) + 1) % values.Length];
            Bind.Value = _bind.ToString();
            Save();
        }

        static string SlotLabel(int i)
        {
            string name = SlotName[i].Value;
            // E.g. slot index 0 with a barcode and no name reads "Slot 1: " followed by the
            // barcode.
            return "Slot " + (i + 1) + ": " + (string.IsNullOrEmpty(SlotBarcode[i].Value)
                ? "(empty - hold a weapon & press)" : (string.IsNullOrEmpty(name) ? SlotBarcode[i].Value : name));
        }

        /// <summary>
        /// Checks the right hand, then the left, and takes the first held object that has a crate;
        /// with nothing spawnable in either hand the slot is cleared, so pressing with empty hands
        /// empties it.
        /// </summary>
        static void RegisterHeld(int i)
        {
            string barcode = null, title = null;
            Hand[] hs = new Hand[] { SafeHand(false), SafeHand(true) };
            foreach (Hand h in hs)
            {
                if (h == null) continue;
                GameObject held = null; try { held = Player.GetObjectInHand(h); } catch { }
                if (held == null) continue;
                // TryGetCrate resets both outputs to null on failure, so a failed right hand
                // leaves no stale barcode when the left hand is checked.
                if (TryGetCrate(held, out barcode, out title)) break;
            }
            if (string.IsNullOrEmpty(barcode))
            {
                SlotBarcode[i].Value = ""; SlotName[i].Value = "";
                Melon<DalvanixMod>.Logger.Msg("[wheel] slot " + (i + 1) + " cleared (no spawnable in hand)");
            }
            else
            {
                SlotBarcode[i].Value = barcode;
                // A crate without a title is shown by its barcode.
                SlotName[i].Value = title ?? barcode;
                Melon<DalvanixMod>.Logger.Msg("[wheel] slot " + (i + 1) + " = " + SlotName[i].Value + " (" + barcode + ")");
            }
            Save();
            // Renames the BoneMenu row, and an open wheel gets new labels on the next line.
            try { if (_slotEls[i] != null) _slotEls[i].ElementName = SlotLabel(i); } catch { }
            if (_open) RefreshLabels();
        }

        /// <summary>
        /// Walks up to the Poolee in the object's parents and reads its SpawnableCrate; true only
        /// when the barcode is non-empty, and any exception gives false.
        /// </summary>
        static bool TryGetCrate(GameObject obj, out string barcode, out string title)
        {
            barcode = null; title = null;
            try
            {
                Poolee p = obj.GetComponentInParent<Poolee>();
                if (p == null) return false;
                SpawnableCrate c = p.SpawnableCrate;
                if (c == null) return false;
                barcode = c.Barcode.ID;
                title = c.Title;
                return !string.IsNullOrEmpty(barcode);
            }
            catch { return false; }
        }

        /// <summary>
        /// Returns null on any exception, and callers treat null as no hand.
        /// </summary>
        static Hand SafeHand(bool left) { try { return left ? BoneLib.Player.LeftHand : BoneLib.Player.RightHand; } catch { return null; } }

        // ------------------------------------------------------------ update ---
        internal static void OnLevelUnloaded()
        {
            // Scene objects are destroyed with the level, so references are only dropped here, not
            // destroyed again; the slot materials are not scene objects and are destroyed.
            _open = false; _root = null;
            for (int i = 0; i < SlotCount; i++)
            {
                try { if (_slotMat[i] != null) UnityEngine.Object.Destroy(_slotMat[i]); } catch { }
                _slotGo[i] = null; _slotMat[i] = null; _slotText[i] = null;
            }
            // Cleared so RemoveLast in the next level does not act on an object from the unloaded
            // one.
            _last = null; _lastId = 0; _hover = -1;
        }

        internal static void Update()
        {
            // Disabling or switching to another avatar closes the wheel, but missing controllers
            // or head further down only skip the frame.
            if (!Enabled.Value) { if (_open) Close(); return; }
            Avatar avatar = null; try { avatar = BoneLib.Player.Avatar; } catch { }
            if (!DalvanixMod.IsTarget(avatar)) { if (_open) Close(); return; }

            BaseController lc = null, rc = null; Transform head = null;
            try { lc = BoneLib.Player.LeftController; rc = BoneLib.Player.RightController; head = BoneLib.Player.Head; } catch { }
            if (lc == null || rc == null || head == null) return;

            Vector3 toWrist = lc.transform.position - head.position;
            // E.g. a left controller 0.5 away and 20 degrees off head forward counts as looked at;
            // one 0.8 away does not.
            bool looking = toWrist.magnitude <= LookMaxDist && Vector3.Angle(head.forward, toWrist) <= LookAngle;
            // The quick menu's combo blocks the wheel, so the same press does not fire both.
            bool btn = !QuickMenu.Blocked && BindDown(lc);
            // Anything held or attached in either hand blocks opening and closes an open wheel.
            bool busy = HoldingSomething(true) || HoldingSomething(false);

            if (!_open)
            {
                if (btn && looking && !busy) Open(head);
                return;
            }

            bool tooFar = _root != null && (_root.transform.position - head.position).magnitude > CloseDist;
            // Pressing the bind again while open closes the wheel, so the button toggles it.
            if (btn || busy || tooFar || Time.time - _openedAt > AutoClose) { Close(); return; }

            // best starts at HoverDist, so only slots closer than 0.06 count; the nearest slot
            // over both controllers wins, and because the test is strict a left-controller tie
            // does not replace a right-controller hit.
            int hover = -1; float best = HoverDist; bool hoverLeft = false;
            foreach (bool left in new bool[] { false, true })
            {
                BaseController c = left ? lc : rc;
                // The pointing tip is 0.05 ahead of the controller along its forward axis.
                Vector3 tip = c.transform.position + c.transform.forward * 0.05f;
                for (int i = 0; i < SlotCount; i++)
                {
                    if (_slotGo[i] == null) continue;
                    float d = (_slotGo[i].transform.position - tip).magnitude;
                    if (d < best) { best = d; hover = i; hoverLeft = left; }
                }
            }
            // _hoverSince resets only on a change, so the dwell measures continuous hovering over
            // one slot with one hand.
            if (hover != _hover || hoverLeft != _hoverLeft) { _hover = hover; _hoverLeft = hoverLeft; _hoverSince = Time.time; }
            UpdateSlotLooks();

            bool fire = false;
            if (_hover >= 0)
            {
                bool trig = false;
                try { trig = (_hoverLeft ? lc : rc).GetPrimaryInteractionButtonDown(); } catch { }
                // E.g. hovering one slot for 0.4 seconds fires it without a trigger press.
                if (trig || Time.time - _hoverSince >= DwellTime) fire = true;
            }
            // Close resets _hover to -1, so slot and hand are copied first; the wheel is gone
            // before the spawn starts.
            if (fire) { int s = _hover; bool l = _hoverLeft; Close(); Summon(s, l); }
        }

        /// <summary>
        /// Counts attached objects as well as grabbed ones; an exception counts as an empty hand.
        /// </summary>
        static bool HoldingSomething(bool left)
        {
            try
            {
                Hand h = SafeHand(left);
                if (h == null) return false;
                if (Player.GetObjectInHand(h) != null) return true;
                return h.HasAttachedObject();
            }
            catch { return false; }
        }

        /// <summary>
        /// Reads only the left controller: LeftY maps to the B button, LeftStickClick to the stick
        /// click, and LeftX or any other value to the A button; exceptions give false.
        /// </summary>
        static bool BindDown(BaseController lc)
        {
            try
            {
                switch (_bind)
                {
                    case WheelBind.LeftY: return lc.GetBButtonDown();
                    case WheelBind.LeftStickClick: return lc.GetThumbStickDown();
                    default: return lc.GetAButtonDown();
                }
            }
            catch { return false; }
        }

        // ------------------------------------------------------------- wheel ---
        static void Open(Transform head)
        {
            // Clears any previous wheel objects and materials before building a new one.
            Close();
            _open = true; _openedAt = Time.time; _hover = -1;
            try
            {
                _root = new GameObject("dalvanix_WeaponWheel");
                // Forward is flattened so the wheel stays upright when looking up or down; looking
                // almost straight up or down flattens it to nearly zero, so the raw forward is
                // used instead.
                Vector3 facing = head.forward; facing.y = 0f;
                if (facing.sqrMagnitude < 1e-4f) facing = head.forward;
                facing.Normalize();
                Vector3 center = head.position + facing * WheelDist + Vector3.down * WheelDrop;
                // The root faces away from the head, so its local XY plane faces the player and
                // negative local z points toward the head.
                _root.transform.SetPositionAndRotation(center, Quaternion.LookRotation((center - head.position).normalized, Vector3.up));
                for (int i = 0; i < SlotCount; i++)
                {
                    // Slot 0 sits at the top (pi/2) and the rest follow clockwise as the player
                    // sees them, e.g. slot 1 at pi/2 - 1.257 ≈ 0.314 rad, upper right.
                    float ang = (float)(Math.PI / 2.0 - i * Math.PI * 2.0 / SlotCount);
                    Vector3 local = new Vector3(Mathf.Cos(ang) * WheelRadius, Mathf.Sin(ang) * WheelRadius, 0f);

                    GameObject o = GameObject.CreatePrimitive(PrimitiveType.Sphere);
                    o.name = "dalvanix_WheelSlot" + i;
                    // Hovering is measured by distance, so the collider is not needed; it is
                    // disabled first because Destroy only takes effect at the end of the frame.
                    try { Collider c = o.GetComponent<Collider>(); if (c != null) { c.enabled = false; UnityEngine.Object.Destroy(c); } } catch { }
                    o.transform.SetParent(_root.transform, false);
                    o.transform.localPosition = local;
                    o.transform.localScale = Vector3.one * SlotSize;
                    Material m = FxMaterials.New();
                    Renderer r = o.GetComponent<Renderer>();
                    // When FxMaterials.New gives null, the renderer's own material instance is
                    // stored instead, so Close destroys that one too.
                    if (r != null) { if (m != null) r.material = m; else m = r.material; r.shadowCastingMode = ShadowCastingMode.Off; r.receiveShadows = false; }
                    _slotGo[i] = o; _slotMat[i] = m;

                    // Each label sits 0.05 below its sphere and slightly toward the head.
                    _slotText[i] = MakeLabel(_root.transform, local + new Vector3(0f, -0.05f, -0.005f));
                }
                RefreshLabels();
                UpdateSlotLooks();
                Log("opened");
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("weapon wheel open: " + e); }
        }

        /// <summary>
        /// Also runs when nothing is open, where it only resets state; materials are separate
        /// objects and are not destroyed along with the root.
        /// </summary>
        static void Close()
        {
            _open = false; _hover = -1;
            try { if (_root != null) UnityEngine.Object.Destroy(_root); } catch { }
            for (int i = 0; i < SlotCount; i++)
            {
                try { if (_slotMat[i] != null) UnityEngine.Object.Destroy(_slotMat[i]); } catch { }
                _slotGo[i] = null; _slotMat[i] = null; _slotText[i] = null;
            }
            _root = null;
        }

        /// <summary>
        /// Closes the wheel from outside, as when the quick menu opens.
        /// </summary>
        internal static void ForceClose() { Close(); }

        /// <summary>
        /// Writes each slot's label: the registered weapon's name (its barcode when it has none),
        /// shortened to fit under the slot, or "(empty)".
        /// </summary>
        static void RefreshLabels()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (_slotText[i] == null) continue;
                string name = string.IsNullOrEmpty(SlotName[i].Value) ? SlotBarcode[i].Value : SlotName[i].Value;
                _slotText[i].text = string.IsNullOrEmpty(SlotBarcode[i].Value) ? "(empty)" : Shorten(name, 12);
            }
        }

        /// <summary>
        /// The font lookup runs once: the TextMeshPro default, else the first loaded font asset;
        /// returns null on failure, and RefreshLabels skips null labels.
        /// </summary>
        static TextMeshPro MakeLabel(Transform parent, Vector3 lpos)
        {
            try
            {
                GameObject go = new GameObject("dalvanix_WheelLabel");
                go.transform.SetParent(parent, false);
                go.transform.localPosition = lpos;
                go.transform.localRotation = Quaternion.identity;
                TextMeshPro t = go.AddComponent<TextMeshPro>();
                if (!_fontSearched)
                {
                    _fontSearched = true;
                    try { _font = TMP_Settings.defaultFontAsset; } catch { }
                    if (_font == null) { try { var all = Resources.FindObjectsOfTypeAll<TMP_FontAsset>(); if (all != null && all.Length > 0) _font = all[0]; } catch { } }
                    Log("label font: " + (_font != null ? _font.name : "none"));
                }
                if (_font != null) t.font = _font;
                t.fontSize = 0.16f;
                t.alignment = TextAlignmentOptions.Center;
                // No wrapping in a 0.2 by 0.04 rect, which is why RefreshLabels cuts names to 12
                // characters.
                t.enableWordWrapping = false;
                t.color = Color.white;
                try { t.rectTransform.sizeDelta = new Vector2(0.2f, 0.04f); } catch { }
                return t;
            }
            catch (Exception e) { Log("label failed: " + e.Message); return null; }
        }

        static string Shorten(string s, int max)
        {
            // E.g. a 15-character name with max 12 becomes its first 11 characters plus the
            // ellipsis, 12 in total.
            return s.Length <= max ? s : s.Substring(0, max - 1) + "…";
        }

        // The hover slot becomes larger / brighter (runs only while the wheel is open).
        static void UpdateSlotLooks()
        {
            for (int i = 0; i < SlotCount; i++)
            {
                if (_slotGo[i] == null) continue;
                bool empty = string.IsNullOrEmpty(SlotBarcode[i].Value);
                bool hover = i == _hover;
                // Empty slots stay grey whether hovered or not.
                Color c = empty ? new Color(0.35f, 0.35f, 0.35f)
                    : (hover ? Color.Lerp(Railgun.BeamColor, Railgun.Core, 0.5f) * 1.8f
                        : Railgun.BeamColor * 0.6f);
                FxMaterials.SetColor(_slotMat[i], c, hover ? 1f : 0.75f);
                // A hovered slot grows from 1.35 to 1.6 times SlotSize across the dwell, e.g. 0.2
                // seconds in it is 1.35 + 0.125 = 1.475, reaching full size as the dwell fires.
                float s = SlotSize * (hover ? 1.35f + 0.25f * Mathf.Clamp01((Time.time - _hoverSince) / DwellTime) : 1f);
                _slotGo[i].transform.localScale = Vector3.one * s;
            }
        }

        // ---------------------------------------------------------- summon ---
        static void Summon(int slot, bool leftHand)
        {
            // Checks run in order: empty slot, still connecting, cooldown; a skipped summon does
            // not arm the cooldown.
            string barcode = SlotBarcode[slot].Value;
            if (string.IsNullOrEmpty(barcode)) { Log("slot " + (slot + 1) + " empty"); return; }
            if (FusionSword.Connecting) { Log("still connecting to server, summon skipped"); return; }
            if (Time.time < _nextAllowed) { Log("cooldown"); return; }
            // E.g. with Cooldown 1.0 a summon at t = 10 blocks the next until t = 11; a negative
            // setting counts as 0.
            _nextAllowed = Time.time + Mathf.Max(0f, Cooldown.Value);

            // The previous summon is removed before the new one is spawned.
            if (DeleteOld.Value) RemoveLast();

            Hand h = SafeHand(leftHand);
            Transform ctrl = null; try { ctrl = (leftHand ? BoneLib.Player.LeftController : BoneLib.Player.RightController).transform; } catch { }
            Vector3 pos;
            // Spawns at the hand, else the controller, else the world origin, then 0.12 further
            // along the controller's forward.
            if (h != null) pos = h.transform.position;
            else if (ctrl != null) pos = ctrl.position;
            else pos = Vector3.zero;
            if (ctrl != null) pos += ctrl.forward * 0.12f;
            Quaternion rot = ctrl != null ? ctrl.rotation : Quaternion.identity;

            string title = SlotName[slot].Value;
            Log("summon slot " + (slot + 1) + " " + title + " (" + barcode + ") hand=" + (leftHand ? "L" : "R") + " net=" + FusionSword.InServer);
            try
            {
                if (FusionSword.InServer)
                {
                    // The spawn completes in a callback; the network path returns an id that
                    // RemoveLast later passes to FusionSword.DespawnId, and _last changes only on
                    // success.
                    RailNetFxImpl.Spawn(barcode, pos, rot, delegate (GameObject go, ushort id)
                    {
                        if (go == null) { Melon<DalvanixMod>.Logger.Warning("[wheel] network spawn failed: " + barcode); return; }
                        _last = go; _lastId = id;
                        PutInHand(go, leftHand);
                    });
                }
                else BoneLib.HelperMethods.SpawnCrate(barcode, pos, rot, UnityEngine.Vector3.one, true, delegate (GameObject go)
                {
                    if (go == null) { Melon<DalvanixMod>.Logger.Warning("[wheel] spawn failed: " + barcode); return; }
                    // Local spawns keep id 0, so RemoveLast handles them through the object
                    // itself.
                    _last = go; _lastId = 0;
                    PutInHand(go, leftHand);
                }, null);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("weapon wheel summon: " + e); }
        }

        // Puts the summoned object into the empty hand: ForcePullGrip first, otherwise any Grip.
        static void PutInHand(GameObject go, bool leftHand)
        {
            // Does nothing when the hand has grabbed something since the summon began; a
            // ForcePullGrip is preferred over a plain Grip.
            Hand h = SafeHand(leftHand);
            if (h == null) return;
            try { if (Player.GetObjectInHand(h) != null) return; } catch { }
            try
            {
                ForcePullGrip fp = go.GetComponentInChildren<ForcePullGrip>();
                if (fp != null) { fp.Pull(h); Log("pulled to hand (ForcePullGrip " + fp.name + ")"); return; }
                Grip gp = go.GetComponentInChildren<Grip>();
                if (gp != null) { gp.Snatch(h, true); Log("snatched to hand (Grip " + gp.name + ")"); return; }
                Log("no grip found on " + go.name);
            }
            catch (Exception e) { Melon<DalvanixMod>.Logger.Error("weapon wheel put in hand: " + e); }
        }

        /// <summary>
        /// A network id takes precedence; a local object goes back to its pool when it has a Poolee
        /// and is destroyed otherwise, and an inactive one is left alone.
        /// </summary>
        static void RemoveLast()
        {
            if (_last == null && _lastId == 0) return;
            try
            {
                if (_lastId != 0) FusionSword.DespawnId(_lastId);
                else if (_last != null && _last.activeInHierarchy)
                {
                    Poolee p = _last.GetComponentInParent<Poolee>();
                    if (p != null) p.Despawn(); else UnityEngine.Object.Destroy(_last);
                }
                Log("previous weapon removed");
            }
            catch (Exception e) { Log("remove previous failed: " + e.Message); }
            // Both references are cleared even after a failure, so the same removal is not tried
            // again.
            _last = null; _lastId = 0;
        }
    }
}
