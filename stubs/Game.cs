/*
 * Stand-in for the game's own classes, which no registry serves: the round, the players, enemies,
 * items, doors, turrets, mines, the terminal, the ship's map monitor and the HUD, with the fields
 * the plug-in reads and plain versions of the methods it patches. Those methods are marked
 * NoInlining so that Harmony's patches hold. What the game does in them is kept plain: the map
 * monitor's camera follows its radar target and its switch button moves to the next player, its
 * power button swaps the screen's on and off materials, a mine plays its blast, a firing turret
 * plays its shots, and the terminal answers every word with its own "unknown" node. The real game
 * replaces this file in the field.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using GameNetcodeStuff;
using TMPro;
using Unity.Netcode;
using UnityEngine;

public enum CauseOfDeath
{
    Unknown, Bludgeoning, Gravity, Blast, Strangulation, Suffocation, Mauling, Gunshots, Crushing, Drowning,
    Abandoned, Electrocution,
}

public enum TurretMode { Detection, Charging, Firing, Berserk }

public sealed class StartOfRound : NetworkBehaviour
{
    public static StartOfRound Instance { get; private set; }

    public bool inShipPhase = true;
    public bool shipIsLeaving;
    public PlayerControllerB[] allPlayerScripts;
    public ManualCameraRenderer mapScreen;
    public TextMeshProUGUI mapScreenPlayerName;
    public UnityEngine.UI.Image mapScreenPlayerNameBG;
    public Dictionary<ulong, int> ClientPlayerList = new Dictionary<ulong, int>();
    public int collidersAndRoomMask;
    public AudioListener audioListener;

    void Awake() => Instance = this;
}

public sealed class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance { get; private set; }

    public PlayerControllerB localPlayerController;

    void Awake() => Instance = this;
}

public sealed class HUDManager : NetworkBehaviour
{
    public static HUDManager Instance { get; private set; }

    public TextMeshProUGUI chatText;

    void Awake() => Instance = this;
}

public sealed class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance { get; private set; }

    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();
    public bool powerOn = true;
    public int lightFlickers;

    void Awake() => Instance = this;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FlickerLights()
    {
        if (powerOn) lightFlickers++;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchPower(bool on)
    {
        powerOn = on;
    }
}

public sealed class EnemyType : ScriptableObject
{
    public string enemyName;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public bool isEnemyDead;
    public bool isOutside;
    public PlayerControllerB targetPlayer;
    public PlayerControllerB inSpecialAnimationWithPlayer;
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isHeld;
    public bool isPocketed;
    public PlayerControllerB playerHeldBy;
}

public sealed class DeadBodyInfo : MonoBehaviour
{
}

public sealed class DoorLock : NetworkBehaviour
{
    private bool isDoorOpened;

    /// <summary>A player uses the door: it opens if shut and shuts if open.</summary>
    public void OpenOrCloseDoor(PlayerControllerB playerWhoTriggered) => isDoorOpened = !isDoorOpened;
}

public sealed class TerminalAccessibleObject : NetworkBehaviour
{
    public bool isBigDoor;
    private bool isDoorOpen;

    public void SetDoorOpen(bool open) => isDoorOpen = open;
}

public sealed class Turret : NetworkBehaviour
{
    public TurretMode turretMode;
    public AudioSource mainAudio;

    /// <summary>While firing or berserk the guns keep sounding.</summary>
    void Update()
    {
        bool firing = turretMode == TurretMode.Firing || turretMode == TurretMode.Berserk;
        if (mainAudio == null) return;
        if (firing && !mainAudio.isPlaying) mainAudio.Play();
        if (!firing && mainAudio.isPlaying) mainAudio.Stop();
    }
}

public sealed class Landmine : NetworkBehaviour
{
    public bool hasExploded;
    public AudioSource mineAudio;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Detonate()
    {
        hasExploded = true;
        if (mineAudio != null) mineAudio.Play();
    }
}

public sealed class TerminalNode : ScriptableObject
{
    public string displayText;
    public bool clearPreviousText;
    public int maxCharactersToType;
}

public sealed class Terminal : NetworkBehaviour
{
    public TMP_InputField screenText;
    /// <summary>How many characters the player typed since the prompt.</summary>
    public int textAdded;

    /// <summary>The game's own answer to a line; the stand-in knows no words, so every line gets this.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public TerminalNode ParsePlayerSentence()
    {
        var node = ScriptableObject.CreateInstance<TerminalNode>();
        node.name = "UnknownWord";
        node.clearPreviousText = true;
        node.displayText = "[There was no action supplied with the word.]\n\n";
        return node;
    }
}

/// <summary>The ship's map monitor: a camera above the radar target, drawn onto the screen mesh.</summary>
public sealed class ManualCameraRenderer : NetworkBehaviour
{
    public Camera mapCamera;
    public float cameraNearPlane = -2.47f;
    public float cameraFarPlane = 7.52f;
    public LineRenderer lineFromRadarTargetToExit;
    public bool enableHeadMountedCam;
    public UnityEngine.UI.RawImage headMountedCamUI;
    public Camera headMountedCam;
    public MeshRenderer localPlayerPlaceholder;
    public MeshRenderer mesh;
    public int materialIndex;
    public Material onScreenMat;
    public Material offScreenMat;
    public int targetTransformIndex;
    private bool isScreenOn = true;

    PlayerControllerB Target
    {
        get
        {
            var ps = StartOfRound.Instance?.allPlayerScripts;
            return ps != null && targetTransformIndex < ps.Length ? ps[targetTransformIndex] : null;
        }
    }

    /// <summary>The map camera hangs above the radar target.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (mapCamera == null || Target == null) return;
        var p = Target.transform.position;
        mapCamera.transform.position = new Vector3(p.x, p.y + 3.636f, p.z);
        mapCamera.enabled = isScreenOn;
    }

    /// <summary>The radar target's name and the helmet cam come back on every frame the screen is on.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void LateUpdate()
    {
        var round = StartOfRound.Instance;
        if (round == null || Target == null) return;
        if (round.mapScreenPlayerName != null)
        {
            round.mapScreenPlayerName.enabled = isScreenOn;
            round.mapScreenPlayerName.text = "MONITORING: " + Target.playerUsername;
        }
        if (round.mapScreenPlayerNameBG != null) round.mapScreenPlayerNameBG.enabled = isScreenOn;
        if (headMountedCamUI != null) headMountedCamUI.enabled = isScreenOn && enableHeadMountedCam;
    }

    /// <summary>The switch button: the next player in the ship's list who is in the game.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchRadarTargetForward(bool callRPC)
    {
        var ps = StartOfRound.Instance.allPlayerScripts;
        for (int i = 1; i <= ps.Length; i++)
        {
            int next = (targetTransformIndex + i) % ps.Length;
            if (ps[next].isPlayerControlled || ps[next].isPlayerDead)
            {
                targetTransformIndex = next;
                return;
            }
        }
    }

    /// <summary>The power button: the screen goes off or on, and its material with it.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SwitchScreenButton()
    {
        isScreenOn = !isScreenOn;
        var mats = mesh.sharedMaterials;
        mats[materialIndex] = isScreenOn ? onScreenMat : offScreenMat;
        mesh.sharedMaterials = mats;
        if (mapCamera != null) mapCamera.enabled = isScreenOn;
    }
}

namespace GameNetcodeStuff
{
    public sealed class PlayerControllerB : NetworkBehaviour
    {
        public string playerUsername = "Player";
        public bool isPlayerControlled;
        public bool isPlayerDead;
        public int health = 100;
        public CauseOfDeath causeOfDeath;
        public Vector3 placeOfDeath;
        public DeadBodyInfo deadBody;
        public bool isInsideFactory;
        public bool isCrouching;
        public bool isInHangarShipRoom;
        public GrabbableObject currentlyHeldObjectServer;
        public EnemyAI inAnimationWithEnemy;
        public Camera gameplayCamera;
        public Dissonance.VoicePlayerState voicePlayerState;
    }
}

namespace Dissonance
{
    /// <summary>The voice chat's view of one player.</summary>
    public sealed class VoicePlayerState
    {
        /// <summary>True while the player transmits voice.</summary>
        public bool IsSpeaking { get; set; }
    }
}
