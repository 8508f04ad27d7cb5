/*
 * Resets every entry of a preferences category to its registered default, runs the optional
 * callback so dependent state can be re-applied, saves, logs how many entries were reset, and
 * plays a ready pulse on both controllers as confirmation.
 */
using MelonLoader;

namespace Dalvanix;

// Restore a mod category to its shipped defaults: reset every entry to its registered default, save,
// then have the mod re-apply its side effects through the optional callback.
internal static class Prefs
{
    internal static void Reset(MelonPreferences_Category cat, string what, System.Action after = null)
    {
        if (cat == null) return;
        int n = 0;
        try
        {
            // Each entry has its own try, so one failing reset does not stop the rest; n counts
            // only the entries that succeeded.
            foreach (var e in cat.Entries) { try { e.ResetToDefault(); n++; } catch { } }
        }
        catch (System.Exception ex) { Melon<DalvanixMod>.Logger.Error("reset " + what + ": " + ex); return; }
        try { after?.Invoke(); } catch { }
        try { cat.SaveToFile(false); } catch { }
        Melon<DalvanixMod>.Logger.Msg("[reset] " + what + " 설정 " + n + "개를 기본값으로 되돌림 (메뉴 숫자는 다시 열면 갱신됨)");
        Haptics.ReadyBoth();
    }
}
