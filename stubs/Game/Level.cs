/*
 * Stand-in for the game's level: the ship with its map monitor and terminal, the round, the HUD,
 * four player slots each with a gameplay camera, and whatever the world commands place (enemies,
 * items, doors, big doors, turrets, mines). Apply carries out one world command on this peer as
 * the game would; the session makes every peer apply the same commands in the same order, so all
 * of them see one world. The real game replaces it in the field.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using GameNetcodeStuff;
using TMPro;
using UnityEngine;
using Object = UnityEngine.Object;

namespace StandInGame;

/// <summary>
/// Builds a scene of components, each on its own new GameObject, and afterwards changes it only
/// through text commands. Apply splits a line on spaces, and Run picks a case by the first word,
/// case ignored; format, index, argument and missing-key exceptions come back as an error string
/// instead of escaping. Placed things sit in one case-insensitive table keyed by name, so repeating
/// a command reuses the same object and may move it, and Leave destroys them all and resets every
/// player. An enemy id is looked up before a player: with enemy 1 placed, "move 1 0 0 0" moves that
/// enemy, not the player in slot 1.
/// </summary>
public sealed class Level
{
    public static readonly string[] Names = ["Alice", "Bob", "Carol", "Dave"];

    public StartOfRound Round { get; private set; }
    public Terminal Terminal { get; private set; }
    public ManualCameraRenderer Monitor { get; private set; }
    public RoundManager Rounds { get; private set; }
    public GameNetworkManager Network { get; private set; }
    public PlayerControllerB[] Players { get; } = new PlayerControllerB[4];

    readonly Dictionary<string, Component> _placed = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The ship in orbit, with nobody in it yet.</summary>
    public static Level Build()
    {
        var level = new Level();
        level.Round = Make<StartOfRound>("StartOfRound");
        level.Network = Make<GameNetworkManager>("GameNetworkManager");
        level.Rounds = Make<RoundManager>("RoundManager");
        var hud = Make<HUDManager>("HUDManager");
        hud.chatText = Make<TextMeshProUGUI>("ChatText");
        hud.chatText.font = new TMP_FontAsset { name = "ChatFont" };
        level.Round.audioListener = Make<AudioListener>("AudioListener");
        level.Round.collidersAndRoomMask = 2305;

        for (int i = 0; i < level.Players.Length; i++)
        {
            var p = Make<PlayerControllerB>("Player" + i);
            p.playerUsername = Names[i];
            p.NetworkObjectId = (ulong)(100 + i);
            p.voicePlayerState = new Dissonance.VoicePlayerState();
            p.gameplayCamera = Make<Camera>("GameplayCamera" + i);
            p.gameplayCamera.transform.SetParent(p.transform, false);
            p.gameplayCamera.transform.localPosition = new Vector3(0, 1.6f, 0);
            level.Players[i] = p;
        }
        level.Round.allPlayerScripts = level.Players;

        // The map monitor: its camera looks straight down into a 1.6:1 texture, which the screen's
        // "on" material shows; the "off" material is plain black.
        var monitor = Make<ManualCameraRenderer>("MapScreen");
        monitor.mapCamera = Make<Camera>("MapCamera");
        monitor.mapCamera.orthographic = true;
        monitor.mapCamera.orthographicSize = 19.7f;
        monitor.mapCamera.transform.eulerAngles = new Vector3(90, 0, 0);
        monitor.mapCamera.targetTexture = new RenderTexture(656, 410, 24) { name = "MapRadarTexture" };
        monitor.onScreenMat = new Material(Shader.Find("HDRP/Unlit")) { name = "MapScreenOn" };
        monitor.onScreenMat.mainTexture = monitor.mapCamera.targetTexture;
        monitor.offScreenMat = new Material(Shader.Find("HDRP/Unlit")) { name = "MapScreenOff" };
        monitor.mesh = Make<MeshRenderer>("ShipMonitorScreen");
        monitor.mesh.sharedMaterials = [new Material(Shader.Find("HDRP/Lit")) { name = "MonitorFrame" }, monitor.onScreenMat];
        monitor.materialIndex = 1;
        monitor.lineFromRadarTargetToExit = Make<LineRenderer>("LineToExit");
        monitor.headMountedCamUI = Make<UnityEngine.UI.RawImage>("HeadMountedCamUI");
        monitor.headMountedCam = Make<Camera>("HeadMountedCam");
        monitor.localPlayerPlaceholder = Make<MeshRenderer>("LocalPlayerPlaceholder");
        level.Monitor = monitor;
        level.Round.mapScreen = monitor;
        level.Round.mapScreenPlayerName = Make<TextMeshProUGUI>("MapScreenPlayerName");
        level.Round.mapScreenPlayerNameBG = Make<UnityEngine.UI.Image>("MapScreenPlayerNameBG");

        level.Terminal = Make<Terminal>("Terminal");
        level.Terminal.screenText = Make<TMP_InputField>("TerminalScreen");
        return level;
    }

    static T Make<T>(string name) where T : Component
    {
        bool ui = typeof(UnityEngine.UI.Graphic).IsAssignableFrom(typeof(T));
        var go = ui ? new GameObject(name, typeof(RectTransform)) : new GameObject(name);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Carries out one world command, such as "kill 1 Mauling" or "move Bob 3 0 4 90"; returns
    /// null when done, else what was wrong with it. README.md lists the commands.
    /// </summary>
    public string Apply(string line)
    {
        var a = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (a.Length == 0) return null;
        try
        {
            return Run(a);
        }
        catch (Exception e) when (e is FormatException || e is IndexOutOfRangeException || e is ArgumentException || e is KeyNotFoundException)
        {
            return $"bad command '{line}': {e.Message}";
        }
    }

    string Run(string[] a)
    {
        switch (a[0].ToLowerInvariant())
        {
            case "land":
                Round.inShipPhase = false;
                Round.shipIsLeaving = false;
                return null;
            case "leaving":
                Round.shipIsLeaving = true;
                return null;
            case "leave":
                Leave();
                return null;
            case "spawn":
            {
                var p = Player(a[1]);
                p.isPlayerControlled = true;
                if (a.Length > 2) p.playerUsername = a[2];
                return null;
            }
            case "move":
            {
                var t = Thing(a[1]).transform;
                t.position = new Vector3(F(a[2]), F(a[3]), F(a[4]));
                if (a.Length > 5) t.eulerAngles = new Vector3(0, F(a[5]), 0);
                return null;
            }
            case "inside":
                if (Thing(a[1]) is EnemyAI enemy) enemy.isOutside = !On(a[2]);
                else Player(a[1]).isInsideFactory = On(a[2]);
                return null;
            case "crouch":
                Player(a[1]).isCrouching = On(a[2]);
                return null;
            case "hurt":
            {
                var p = Player(a[1]);
                p.health = Math.Max(0, p.health - int.Parse(a[2]));
                return null;
            }
            case "kill":
                Kill(Player(a[1]), Enum.Parse<CauseOfDeath>(a[2], true), a.Length > 3 ? string.Join(" ", a.Skip(3)) : null);
                return null;
            case "enemy":
            {
                var e = Place<EnemyAI>(a[1], a[3], a[4], a[5]);
                e.NetworkObjectId = ulong.Parse(a[1]);
                e.enemyType = ScriptableObject.CreateInstance<EnemyType>();
                e.enemyType.enemyName = a[2];
                e.isOutside = true;
                if (!Rounds.SpawnedEnemies.Contains(e)) Rounds.SpawnedEnemies.Add(e);
                return null;
            }
            case "target":
                Enemy(a[1]).targetPlayer = a[2] == "none" ? null : Player(a[2]);
                return null;
            case "grab":
            {
                var e = Enemy(a[1]);
                if (e.inSpecialAnimationWithPlayer != null) e.inSpecialAnimationWithPlayer.inAnimationWithEnemy = null;
                e.inSpecialAnimationWithPlayer = a[2] == "none" ? null : Player(a[2]);
                if (e.inSpecialAnimationWithPlayer != null) e.inSpecialAnimationWithPlayer.inAnimationWithEnemy = e;
                return null;
            }
            case "hold":
            {
                var p = Player(a[1]);
                var item = Place<GrabbableObject>("item " + a[2], null, null, null);
                item.transform.position = p.transform.position;
                item.isHeld = true;
                item.isPocketed = false;
                item.playerHeldBy = p;
                p.currentlyHeldObjectServer = item;
                return null;
            }
            case "drop":
            case "pocket":
            {
                var p = Player(a[1]);
                var item = p.currentlyHeldObjectServer;
                if (item == null) return "nothing held";
                p.currentlyHeldObjectServer = null;
                // A pocketed item stays with its player; a dropped one lies where they stand.
                item.isPocketed = a[0] == "pocket";
                item.isHeld = item.isPocketed;
                if (!item.isHeld) item.playerHeldBy = null;
                item.transform.position = p.transform.position;
                return null;
            }
            case "door":
            {
                var d = Place<DoorLock>("door " + a[1], a.ElementAtOrDefault(3), a.ElementAtOrDefault(4), a.ElementAtOrDefault(5));
                if (On(a[2]) != HarmonyLib.Traverse.Create(d).Field<bool>("isDoorOpened").Value) d.OpenOrCloseDoor(null);
                return null;
            }
            case "bigdoor":
            {
                var d = Place<TerminalAccessibleObject>("bigdoor " + a[1], a.ElementAtOrDefault(3), a.ElementAtOrDefault(4), a.ElementAtOrDefault(5));
                d.isBigDoor = true;
                d.SetDoorOpen(On(a[2]));
                return null;
            }
            case "turret":
            {
                var t = Place<Turret>("turret " + a[1], a.ElementAtOrDefault(3), a.ElementAtOrDefault(4), a.ElementAtOrDefault(5));
                t.mainAudio ??= Speaker(t, Sound("Gunshots", 0.5f, s => s % 0.125 < 0.03 ? Noise() : 0), loop: true);
                t.turretMode = On(a[2]) ? TurretMode.Firing : TurretMode.Detection;
                return null;
            }
            case "mine":
            {
                var m = Place<Landmine>("mine " + a[1], a[2], a[3], a[4]);
                m.mineAudio ??= Speaker(m, Sound("MineBlast", 1.5f, s => Noise() * Math.Exp(-3 * s)), loop: false);
                m.Detonate();
                return null;
            }
            case "flicker":
                Rounds.FlickerLights();
                return null;
            case "power":
                Rounds.SwitchPower(On(a[1]));
                return null;
            case "talk":
            {
                var p = Player(a[1]);
                p.voicePlayerState.IsSpeaking = On(a[2]);
                if (p == Network.localPlayerController) Microphone.Talking = On(a[2]);
                return null;
            }
            default:
                return $"unknown command '{a[0]}'";
        }
    }

    /// <summary>The player dies where they stand; the Coroner stand-in keeps the text, if one is given.</summary>
    void Kill(PlayerControllerB p, CauseOfDeath cause, string coronerText)
    {
        if (p.isPlayerDead) return;
        int slot = Array.IndexOf(Players, p);
        Coroner.API.SetCauseOfDeath(slot, coronerText == null ? null : new Coroner.AdvancedCauseOfDeath(coronerText));
        p.isPlayerDead = true;
        p.health = 0;
        p.causeOfDeath = cause;
        p.placeOfDeath = p.transform.position;
        p.isCrouching = false;
        if (cause != CauseOfDeath.Abandoned)
        {
            p.deadBody = new GameObject("Body" + slot).AddComponent<DeadBodyInfo>();
            p.deadBody.transform.position = p.transform.position;
        }
        if (p == Network.localPlayerController) Microphone.Talking = false;
    }

    /// <summary>The ship takes off: everyone is revived and the level's things are gone.</summary>
    void Leave()
    {
        Round.inShipPhase = true;
        Round.shipIsLeaving = false;
        foreach (var p in Players)
        {
            if (p.deadBody != null) Object.Destroy(p.deadBody.gameObject);
            p.deadBody = null;
            p.isPlayerDead = false;
            p.health = 100;
            p.inAnimationWithEnemy = null;
            p.currentlyHeldObjectServer = null;
            p.isInsideFactory = false;
        }
        foreach (var c in _placed.Values) Object.Destroy(c.gameObject);
        _placed.Clear();
        Rounds.SpawnedEnemies.Clear();
        Rounds.powerOn = true;
    }

    /// <summary>A slot number or a player's name, case ignored.</summary>
    public PlayerControllerB Player(string who)
    {
        if (int.TryParse(who, out int slot) && slot >= 0 && slot < Players.Length) return Players[slot];
        return Players.FirstOrDefault(p => string.Equals(p.playerUsername, who, StringComparison.OrdinalIgnoreCase))
               ?? throw new ArgumentException($"no player '{who}'");
    }

    EnemyAI Enemy(string id) => _placed.TryGetValue(id, out var c) && c is EnemyAI e ? e : throw new ArgumentException($"no enemy '{id}'");

    /// <summary>An enemy by its id, else a player.</summary>
    Component Thing(string who) => _placed.TryGetValue(who, out var c) && c is EnemyAI e ? e : Player(who);

    /// <summary>The thing under that name, made on first use; moved when a position is given.</summary>
    T Place<T>(string name, string x, string y, string z) where T : Component
    {
        if (!_placed.TryGetValue(name, out var c))
        {
            c = new GameObject(name).AddComponent<T>();
            _placed[name] = c;
        }
        if (x != null) c.transform.position = new Vector3(F(x), F(y), F(z));
        return (T)c;
    }

    static AudioSource Speaker(Component owner, AudioClip clip, bool loop)
    {
        var s = owner.gameObject.AddComponent<AudioSource>();
        s.clip = clip;
        s.loop = loop;
        return s;
    }

    static readonly System.Random Rng = new(7);

    static double Noise() => Rng.NextDouble() * 2 - 1;

    /// <summary>A mono clip at 16 kHz whose sample at s seconds is f(s).</summary>
    static AudioClip Sound(string name, float seconds, Func<double, double> f)
    {
        int n = (int)(seconds * 16000);
        var data = new float[n];
        for (int i = 0; i < n; i++) data[i] = (float)(0.8 * f(i / 16000.0));
        var clip = AudioClip.Create(name, n, 1, 16000, false);
        clip.SetData(data, 0);
        return clip;
    }

    static float F(string s) => float.Parse(s, CultureInfo.InvariantCulture);

    static bool On(string s) => s.ToLowerInvariant() switch
    {
        "on" or "open" or "fire" or "yes" or "true" => true,
        "off" or "close" or "closed" or "stop" or "no" or "false" => false,
        _ => throw new FormatException($"'{s}' is neither on nor off"),
    };
}
