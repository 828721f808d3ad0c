/*
 * Shared value types for recording and replay: entity and event kinds, the three replay layouts, a
 * per-entity snapshot, and a timed event whose position counts only when HasPos is set.
 */
using UnityEngine;

namespace BlackBox;

internal enum EntityKind : byte { Player = 0, Enemy = 1 }

internal enum EventType : byte
{
    Damage,
    Death,
    DoorOpened,
    DoorClosed,
    BigDoorOpened,
    BigDoorClosed,
    LightsFlicker,
    PowerOff,
    PowerOn,
    ItemDropped,
    MineExploded,
    TurretFiring,
    Grabbed,
}

public enum Layout
{
    Split,
    Map,
    Video,
}

internal struct EntityState
{
    public int Id;
    public Vector3 Pos;
    public float Yaw;
    public byte Flags;
    public byte Health;
}

internal struct TapeEvent
{
    public float Time;
    public EventType Type;
    public Vector3 Pos;
    public bool HasPos;
    public int Entity;
    public int Value;
}

internal static class StateFlags
{
    /// <summary>
    /// Bit values OR-ed together into EntityState.Flags.
    /// </summary>
    public const byte Inside = 1;
    public const byte Dead = 2;
    public const byte Crouching = 4;
    public const byte InShip = 8;
    public const byte TargetingVictim = 16;
}
