/*
 * The stand-in game's commands. Local ones act on this peer only: typing on the terminal as a
 * player would, the map monitor's two buttons, reading the monitor, the menu stand-in, waiting and
 * quitting. Anything else is a world command for Level.Apply, which the session sends to every
 * peer. `monitor` finds what the screen shows as a renderer would: the screen's material, its
 * texture, the camera that draws into that texture and the canvas that camera draws; then it lists
 * the canvas's active texts, icons and images, with positions in pixels from the bottom left, and
 * what the screen's speaker plays. It stands in for the real game's screen and input.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Object = UnityEngine.Object;

namespace StandInGame;

public static class Commands
{
    /// <summary>
    /// Runs one line; the answer to print, "" for none, null to quit. wait is how long the
    /// next command must wait, in seconds. Without a session a world command applies here alone.
    /// </summary>
    public static string Run(Level level, Session session, string line, out double wait)
    {
        wait = 0;
        var word = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
        if (word.Length == 0 || line.StartsWith("#")) return "";
        string rest = word.Length > 1 ? word[1] : "";
        switch (word[0].ToLowerInvariant())
        {
            case "quit":
                return null;
            case "wait":
                wait = double.Parse(rest, CultureInfo.InvariantCulture);
                return "";
            case "terminal":
                return Terminal(level, rest);
            case "switch":
                level.Monitor.SwitchRadarTargetForward(true);
                return "";
            // A bare `power` is the monitor's button; `power on|off` is the world command.
            case "power" when rest.Length == 0:
                level.Monitor.SwitchScreenButton();
                return "";
            case "monitor":
                return Monitor(level);
            case "menu":
                return Menu(rest);
            default:
                var error = session != null ? session.World(line) : level.Apply(line);
                return error == null ? "" : "? " + error;
        }
    }

    /// <summary>The line goes after what the screen shows, as typed; the game then parses it and shows the node.</summary>
    public static string Terminal(Level level, string text)
    {
        var t = level.Terminal;
        t.screenText.text += text;
        t.textAdded = text.Length;
        var node = t.ParsePlayerSentence();
        t.screenText.text = node.clearPreviousText ? node.displayText : t.screenText.text + node.displayText;
        t.textAdded = 0;
        return node.displayText.TrimEnd();
    }

    static string Menu(string rest)
    {
        if (!BepInEx.Bootstrap.Chainloader.PluginInfos.ContainsKey("zenlebex.lethalcompany.modmenu"))
            return "? the menu is not loaded: start the game with --menu";
        if (rest.Length == 0)
        {
            return string.Join("\n", ModMenu.Menu.Settings.Select(s =>
                $"{s.Mod}  [{s.Entry.Definition.Section}] {s.Entry.Definition.Key} = {s.Entry.GetSerializedValue()}"));
        }
        // The value is the last word; the key, which may hold spaces, is the rest.
        int cut = rest.LastIndexOf(' ');
        if (cut < 0) return "? menu <key> <value>";
        string key = rest.Substring(0, cut).Trim(), value = rest.Substring(cut + 1);
        var entry = ModMenu.Menu.Set(key, value);
        if (entry == null) return $"? no setting '{key}'";
        return $"{entry.Definition.Key} = {entry.GetSerializedValue()}";
    }

    /// <summary>What the map monitor shows now.</summary>
    public static string Monitor(Level level)
    {
        var screen = level.Monitor;
        var material = screen.mesh.sharedMaterials[screen.materialIndex];
        if (material == screen.offScreenMat) return "monitor: off";
        var texture = material.mainTexture ?? material.GetTexturePropertyNames().Select(material.GetTexture).FirstOrDefault(t => t != null);
        var sb = new StringBuilder();
        if (texture == screen.mapCamera.targetTexture)
        {
            var p = screen.mapCamera.transform.position;
            sb.Append($"monitor: live radar, map camera over ({p.x:0.0}, {p.z:0.0})");
            var name = StartOfRound.Instance.mapScreenPlayerName;
            if (name != null && name.enabled) sb.Append($"\n  \"{name.text}\"");
            return sb.ToString();
        }
        var camera = Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.targetTexture == texture);
        var canvas = camera == null ? null : Object.FindObjectsOfType<Canvas>().FirstOrDefault(c => c.worldCamera == camera);
        sb.Append($"monitor: picture {texture?.name} {texture?.width}x{texture?.height}");
        if (canvas == null) return sb.Append(", drawn by nothing").ToString();
        sb.Append($", drawn by {camera.name} from {canvas.name}");
        var root = (RectTransform)canvas.transform;
        Walk(root, root.rect.size * 0.5f, sb);
        Speaker(screen.mesh.transform, sb);
        return sb.ToString();
    }

    /// <summary>Lists what an active branch shows; pivot is where t's pivot lies, from the canvas's bottom left.</summary>
    static void Walk(RectTransform t, Vector2 pivot, StringBuilder sb)
    {
        var centre = pivot + t.rect.center;
        string at = $"({centre.x:0}, {centre.y:0})";
        foreach (var g in t.gameObject.GetComponents<Graphic>().Where(g => g.enabled))
        {
            if (g is TextMeshProUGUI text && text.text.Length > 0) sb.Append($"\n  text \"{text.text}\" at {at}");
            else if (g is RawImage raw) sb.Append($"\n  image {t.name} shows {TextureName(raw.texture)} at {at}");
            else if (g is Image img && img.sprite != null) sb.Append($"\n  icon {t.parent.name}/{t.name} at {at}");
            else if (g is not Image && g.MeshVertexCount > 0) sb.Append($"\n  line {t.name} of {g.MeshVertexCount} vertices at {at}");
        }
        var rect = t.rect;
        var min = pivot + rect.min;
        for (int i = 0; i < t.childCount; i++)
        {
            if (t.GetChild(i) is not RectTransform c || !c.gameObject.activeSelf) continue;
            // The child's pivot: its anchors' box in this rectangle, the pivot's share of that box, and its offset.
            var lo = min + Vector2.Scale(rect.size, c.anchorMin);
            var hi = min + Vector2.Scale(rect.size, c.anchorMax);
            Walk(c, lo + Vector2.Scale(hi - lo, c.pivot) + c.anchoredPosition, sb);
        }
    }

    static string TextureName(Texture t) =>
        t == null ? "nothing" : $"{(t.name.Length > 0 ? t.name : t.GetType().Name)} {t.width}x{t.height}";

    static void Speaker(Transform t, StringBuilder sb)
    {
        foreach (var s in t.gameObject.GetComponents<AudioSource>().Where(s => s.isPlaying))
            sb.Append($"\n  speaker plays {s.clip.name} at {s.time:0.0}s of {s.clip.length:0.0}s, volume {s.volume:0.0}");
        for (int i = 0; i < t.childCount; i++) Speaker(t.GetChild(i), sb);
    }
}
