// The start: a short host that does the mod loader's and the host game's part with the stand-ins in
// stubs/. It starts the mod through the loader stand-in, then reads one command a line from standard
// input and prints the mod's log and what each command shows (see the README for the commands).
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using BoneLib.Headless;
using Il2CppSLZ.Headless;
using Il2CppSLZ.Marrow;
using LabFusion.Headless;
using MelonLoader.Headless;
using UnityEngine;
using UnityEngine.Headless;

static class Program
{
    /// <summary>
    /// Invariant culture makes "1.5" parse as one and a half whatever the machine's locale is.
    /// </summary>
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    static void Main()
    {
        // The multiplayer library is loaded before the mod, as the loader loads it as another mod.
        Console.WriteLine("[host] multiplayer library: " + typeof(Server).Assembly.GetName().Name);
        // The handlers are attached before Loader.Start so that log lines, haptics and network
        // sends made while the mod starts up are printed too.
        Level.Logged += Console.WriteLine;
        BaseController.HapticPlayed += (c, line) => Console.WriteLine(line);
        Server.Sent += Console.WriteLine;
        Loader.Start(typeof(Dalvanix.DalvanixMod).Assembly);
        string line;
        // The loop ends at the end of input (ReadLine returns null) or at "quit".
        while ((line = Console.ReadLine()) != null)
        {
            string[] a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // Blank lines and lines starting with # are skipped without being echoed, so a script
            // can hold comments.
            if (a.Length == 0 || a[0].StartsWith("#")) continue;
            Console.WriteLine("> " + line.Trim());
            if (a[0] == "quit") break;
            // A missing argument (IndexOutOfRangeException) or a bad number (FormatException)
            // prints one error line, and the loop goes on to the next command.
            try { Run(a, line.Trim()); }
            catch (Exception e) { Console.WriteLine("error: " + e.Message); }
        }
    }

    static void Run(string[] a, string line)
    {
        // The rig is read once per command and is null until a level is loaded; Need turns that
        // null into a readable error.
        RigManager rig = Level.Player;
        switch (a[0])
        {
            case "level": Level.Load(a[1]); break;
            case "unload": Level.Unload(); break;
            case "frames": Loader.Frames(int.Parse(a[1], Inv)); break;
            case "menu":
                if (a.Length == 1) { Console.Write(Menu.Print()); break; }
                // Substring(5) drops "menu " from the trimmed line, so spaces inside a menu path
                // are kept.
                string path = line.Substring(5).Trim(), dir = null;
                // A trailing " +" or " -" becomes the direction. Example: "menu Hip/Snap +" gives
                // path "Hip/Snap" and dir "+".
                if (path.EndsWith(" +") || path.EndsWith(" -")) { dir = path.Substring(path.Length - 1); path = path.Substring(0, path.Length - 2); }
                Console.WriteLine(Menu.Select(path, dir));
                break;
            // Form: hand left|right x y z [rx ry rz], with the numbers starting at index 2.
            case "hand": Place(Controller(rig, a[1]).transform, a, 2); break;
            case "head": Place(Need(rig).head, a, 1); break;
            case "move": Need(rig).Move(Vec(a, 1)); break;
            case "button": Controller(rig, a[1]).SetButton(a[2], a[3] == "down"); break;
            case "axis":
                var c = Controller(rig, a[1]);
                float v = float.Parse(a[3], Inv);
                if (a[2] == "trigger") c.SetTrigger(v);
                else if (a[2] == "grip") c.SetGrip(v);
                else throw new ArgumentException("axis is trigger or grip");
                break;
            case "jump": Need(rig).Jump(4f); break;
            // Health is lowered by the amount given, with no clamping, and then printed as
            // current/max.
            case "hurt": Need(rig).health.curr_Health -= float.Parse(a[1], Inv); Console.WriteLine("health " + rig.health.curr_Health.ToString(Inv) + "/" + rig.health.max_Health.ToString(Inv)); break;
            case "spawn": Spawn(a); break;
            case "grab": Grab(Hand(rig, a[1])); break;
            case "drop": Hand(rig, a[1]).Detach(); break;
            case "avatar": Need(rig).SwapAvatar(Level.MakeAvatar(a[1])); break;
            case "stats": Console.WriteLine(Need(rig).avatar.gameObject.name + ": " + rig.avatar.Stats()); break;
            case "scene": Scene(); break;
            case "server":
                // Joining a server loads the level anew, as in the game, so the mod starts it networked.
                if (rig != null) Level.Load(rig.avatar.gameObject.name);
                Server.Join();
                break;
            // The arguments after the message name are delivered as if sent by the other player's
            // small id. False means no handler was registered for that name.
            case "recv": if (!Server.Deliver(a[1], Server.OtherSmallId, a.Skip(2).ToArray())) Console.WriteLine("error: no handler registered for " + a[1]); break;
            default: Console.WriteLine("error: unknown command '" + a[0] + "' (see the README)"); break;
        }
    }

    static RigManager Need(RigManager rig) => rig != null ? rig : throw new InvalidOperationException("no level loaded (level NAME)");

    static BaseController Controller(RigManager rig, string side) =>
        side == "left" ? Need(rig).leftController : side == "right" ? rig.rightController : throw new ArgumentException("left or right");

    static Hand Hand(RigManager rig, string side) =>
        side == "left" ? Need(rig).physicsRig.leftHand : side == "right" ? rig.physicsRig.rightHand : throw new ArgumentException("left or right");

    /// <summary>
    /// Reads three consecutive floats starting at index i as x, y and z.
    /// </summary>
    static Vector3 Vec(string[] a, int i) => new Vector3(float.Parse(a[i], Inv), float.Parse(a[i + 1], Inv), float.Parse(a[i + 2], Inv));

    static void Place(Transform t, string[] a, int i)
    {
        // Euler angles are used only when three more numbers follow the position; otherwise the
        // current rotation is kept. Example: "hand left 0 1 0 0 90 0" has 8 parts, i=2, 8 >= 8, so
        // the hand is turned 90 degrees about y.
        Quaternion rot = a.Length >= i + 6 ? Quaternion.Euler(Vec(a, i + 3)) : t.rotation;
        t.SetPositionAndRotation(Vec(a, i), rot);
    }

    static void Spawn(string[] a)
    {
        Vector3 at = Vec(a, 2);
        // "enemy" and "prop" are fixed kinds, and any other word is treated as a crate barcode. A
        // null result is reported as an unknown barcode.
        GameObject go = a[1] == "enemy" ? Level.SpawnEnemy(at).gameObject
            : a[1] == "prop" ? Level.SpawnProp(at)
            : Level.SpawnCrate(a[1], at, Quaternion.identity);
        Console.WriteLine(go != null ? "spawned " + go.name + " at " + Level.Fmt(at) : "error: unknown barcode " + a[1]);
    }

    // Holds the nearest object that is not part of a rig, within reach of the hand.
    static void Grab(Hand hand)
    {
        Vector3 p = hand.transform.position;
        Collider best = null;
        // The best distance starts at the sphere radius. Because the test is <=, a later collider
        // at an equal distance replaces an earlier one.
        float bestD = 0.4f;
        foreach (Collider c in Physics.OverlapSphere(p, 0.4f))
        {
            // Colliders under any RigManager are skipped, so a hand never grabs its own body or
            // another rig.
            if (c.GetComponentInParent<RigManager>() != null) continue;
            float d = Vector3.Distance(c.ClosestPoint(p), p);
            if (d <= bestD) { bestD = d; best = c; }
        }
        if (best == null) { Console.WriteLine("nothing within reach of " + hand.name); return; }
        hand.Attach(best.gameObject);
    }

    // Root objects with their positions, and the mod's own objects below them.
    static void Scene()
    {
        var sb = new StringBuilder();
        foreach (GameObject go in Engine.SceneObjects)
        {
            Transform t = go.transform;
            bool root = t.parent == null;
            // Child objects are listed only when their name contains "dalvanix", ignoring case,
            // and they are indented two spaces under the roots.
            if (!root && go.name.IndexOf("dalvanix", StringComparison.OrdinalIgnoreCase) < 0) continue;
            sb.Append(root ? "" : "  ").Append(go.name).Append(go.activeInHierarchy ? "" : " (inactive)")
              .Append(" at ").Append(Level.Fmt(t.position));
            var text = go.GetComponent<Il2CppTMPro.TextMeshPro>();
            if (text != null) sb.Append(" \"").Append(text.text).Append('"');
            sb.Append('\n');
        }
        Console.Write(sb.ToString());
    }
}
