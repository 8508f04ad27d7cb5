/*
 * Turns gameplay events into controller vibration, using a preferences category that Init must
 * create before BuildMenu or any pulse runs. Every pulse goes through Pulse, which checks the
 * Enabled switch, scales amplitude by Strength and silently drops the call when no controller can
 * be reached. The named presets fix timing, frequency and base amplitude. WatchReady keeps per-key
 * cooldown end times in two dictionaries so each cooldown seen running gives exactly one ready pulse,
 * and OnLevelUnloaded empties only the watch dictionary, keeping the done marks so a cooldown that
 * already pulsed does not pulse again in the next level.
 */
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.VRMK;
using MelonLoader;
using UnityEngine;
using Il2CppAvatar = Il2CppSLZ.VRMK.Avatar;

namespace Dalvanix;

// Controller haptics: a tap when a cast lands, a harder thump when its strike connects, and two quick
// taps the instant an ability comes off cooldown, so you no longer have to stare at the HP panel to know
// a power is back. The cooldown ready pulse is detected here from the cooldown end time.
internal static class Haptics
{
    internal static MelonPreferences_Category Cat;
    internal static MelonPreferences_Entry<bool> Enabled;
    internal static MelonPreferences_Entry<float> Strength;
    internal static MelonPreferences_Entry<bool> ReadyPulse;

    internal static void Init()
    {
        Cat = MelonPreferences.CreateCategory("dalvanixHaptics", "dalvanix TelleVo - Haptics");
        Enabled = Cat.CreateEntry("Enabled", true, "Haptics", "Buzz the controllers when your abilities land, fire or come off cooldown");
        Strength = Cat.CreateEntry("Strength", 1f, "Strength", "Overall haptic strength. 0 = off, 1 = as tuned, 2 = double");
        ReadyPulse = Cat.CreateEntry("ReadyPulse", true, "Cooldown ready pulse", "Two short taps the moment an ability comes off cooldown, so you don't have to guess");
        Cat.SaveToFile(false);
    }

    internal static void BuildMenu(Page top)
    {
        Page opts = top.CreatePage("Haptics", new Color(1f, 0.8f, 0.4f));
        opts.CreateBool("Haptics", Color.white, Enabled.Value, v => { Enabled.Value = v; Save(); });
        opts.CreateFloat("Strength", Color.yellow, Strength.Value, 0.1f, 0f, 2f, v =>
        {
            // Rounding keeps slider steps from storing float drift such as 0.30000001. The Hit
            // that follows plays on the right controller at the new strength, so the change can be
            // felt at once.
            Strength.Value = (float)System.Math.Round(v, 2);
            Save();
            Hit(false);
        });
        opts.CreateBool("Cooldown ready pulse", Color.white, ReadyPulse.Value, v => { ReadyPulse.Value = v; Save(); });
        opts.CreateFunction("Test (both hands)", Color.green, () => { Heavy(true); Heavy(false); });
    }

    /// <summary>
    /// A failed save is swallowed so a menu callback never throws; the new value still holds in
    /// memory for this session.
    /// </summary>
    private static void Save() { try { Cat.SaveToFile(false); } catch { } }

    // ---------------- low level pulses ----------------

    // Level change: drop the session's watch state so stale cooldown clocks don't fire a spurious
    // ready pulse in the new map. _done is kept: cleared, a cooldown that already pulsed would
    // pulse again on the new map's second frame.
    internal static void OnLevelUnloaded() { _watch.Clear(); }

    private static BaseController Ctrl(bool left)
    {
        // Reading the controllers can throw before a rig exists; the null return makes Pulse skip
        // quietly.
        try { return left ? Player.LeftController : Player.RightController; } catch { return null; }
    }

    // delay, duration, frequency, amplitude; amplitude is scaled by Strength and clamped 0..1.
    private static void Pulse(bool left, float delay, float dur, float freq, float amp)
    {
        if (Enabled == null || !Enabled.Value) return;
        // Strength is clamped even if the saved file holds a larger value. Example: Hit's 0.70 at
        // strength 2 gives 1.4, which Clamp01 cuts to 1.0; at strength 0.5 it gives 0.35.
        float s = Mathf.Clamp(Strength.Value, 0f, 2f);
        if (s <= 0f) return;
        BaseController ctrl = Ctrl(left);
        if (ctrl == null) return;
        try { ctrl.HapticAction(delay, dur, freq, Mathf.Clamp01(amp * s)); } catch { }
    }

    internal static void Tap(bool left) => Pulse(left, 0f, 0.05f, 220f, 0.35f);
    internal static void Hit(bool left) => Pulse(left, 0f, 0.08f, 150f, 0.70f);
    internal static void Heavy(bool left) => Pulse(left, 0f, 0.18f, 90f, 1.00f);
    internal static void Subtle(bool left) => Pulse(left, 0f, 0.04f, 260f, 0.20f);

    internal static void TapBoth() { Tap(true); Tap(false); }
    internal static void HitBoth() { Hit(true); Hit(false); }
    internal static void HeavyBoth() { Heavy(true); Heavy(false); }

    // Two quick taps: reads differently from a single cast tap so "my power is back" is unmistakable.
    internal static void Ready(bool left)
    {
        if (ReadyPulse == null || !ReadyPulse.Value) return;
        Pulse(left, 0.00f, 0.04f, 240f, 0.45f);
        // The second tap starts 0.09 s after the first, which ends at 0.04 s, leaving a 0.05 s gap
        // between the two taps.
        Pulse(left, 0.09f, 0.04f, 240f, 0.45f);
    }
    internal static void ReadyBoth() { Ready(true); Ready(false); }

    // ---------------- cooldown watch ----------------

    private static readonly System.Collections.Generic.Dictionary<string, float> _watch =
        new System.Collections.Generic.Dictionary<string, float>();
    /// <summary>
    /// Maps a key to the cooldownEnd value it has already pulsed for, so a later cast with a new
    /// end time can pulse again.
    /// </summary>
    private static readonly System.Collections.Generic.Dictionary<string, float> _done =
        new System.Collections.Generic.Dictionary<string, float>();

    // Fire one ready pulse when cooldownEnd has passed for a cast we actually saw go on cooldown.
    // A cast sets cooldownEnd = Time.time + cooldown, so we only pulse for keys seen armed at least once
    // this session (_watch), and _done stops it firing every frame once cooldownEnd is in the past.
    internal static void WatchReady(string key, float cooldownEnd, bool bothHands)
    {
        if (Enabled == null || !Enabled.Value) return;
        if (cooldownEnd <= 0f) return;
        // Trace: a cast at t=10 with a 5 s cooldown reports 15. The first call stores 15 and
        // returns. Later calls see prev equal to 15 and wait until Time.time reaches 15, then
        // pulse once and record 15 here. From then on they stop at this line until a new cast
        // reports, say, 25.
        if (_done.TryGetValue(key, out float done) && done == cooldownEnd) return;

        bool hadPrev = _watch.TryGetValue(key, out float prev);
        _watch[key] = cooldownEnd;

        // first frame we've ever seen this clock; one already elapsed was never seen armed
        if (!hadPrev) { if (Time.time >= cooldownEnd) _done[key] = cooldownEnd; return; }
        if (prev != cooldownEnd) return; // cast in progress: cooldownEnd just moved to a future time
        if (Time.time < cooldownEnd) return; // not elapsed yet

        _done[key] = cooldownEnd;
        if (bothHands) ReadyBoth(); else Ready(false);
    }
}
