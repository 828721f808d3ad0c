/*
 * Holds the data a tape is made of: snapshots of entity states, a name per entity, and the tape
 * that bundles them with cause, killer and media counters. Snapshots in the recorder's ring are
 * reused, so a tape keeps trimmed copies made by CopyRelative rather than the ring's own objects.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BlackBox
{
    /// One moment of the world: a best-effort record of where everyone was and what happened.
    internal sealed class Snapshot
    {
        /// <summary>
        /// Caps the entries per snapshot and sizes the recorder's per-player arrays.
        /// </summary>
        public const int MaxEntities = 128;

        public float Time;
        public int Count;
        public EntityState[] States;

        public Snapshot(int capacity) { States = new EntityState[capacity]; }

        /// A copy with every time made relative to the death (negative before it).
        public Snapshot CopyRelative(float zero)
        {
            // The copy's array is trimmed to Count, so a tape snapshot has no spare capacity.
            // Example: a sample at 102.5 with the death at 110 gets time -7.5.
            Snapshot s = new Snapshot(Count) { Time = Time - zero, Count = Count };
            System.Array.Copy(States, s.States, Count);
            return s;
        }

        public bool TryGet(int id, out EntityState st)
        {
            // A linear search by id that returns the first match.
            for (int i = 0; i < Count; i++)
            {
                if (States[i].Id == id) { st = States[i]; return true; }
            }
            st = default(EntityState);
            return false;
        }
    }

    /// Id, kind and name of one person or monster on a tape.
    internal sealed class EntityInfo
    {
        public int Id;
        public EntityKind Kind;
        public string Name;
    }

    /// The finished product for one death: what the terminal and the monitor work from.
    internal sealed class Tape
    {
        public int Key;
        public int VictimIndex;
        public int VictimId;
        public string VictimName;
        public CauseOfDeath Cause;
        public string Killer;
        public bool KillerIsGuess;
        public string CoronerText;
        public float Before;
        public float After;
        public float RealDeathTime;

        public string Label
        {
            get { return VictimName.ToUpperInvariant(); }
        }

        /// Looks the coroner text up once if it was never set, then adds the killer when shown.
        public string CauseText
        {
            get
            {
                if (CoronerText == null) CoronerText = Coroner.TryGetCause(VictimIndex) ?? "";
                // With no coroner text, the cause's enum name is used in lower case. A guessed
                // killer is shown as "likely", the name, then the reason in brackets.
                string reason = CoronerText.Length > 0 ? CoronerText : Cause.ToString().ToLowerInvariant();
                if (Plugin.ShowKiller.Value && !string.IsNullOrEmpty(Killer))
                    return (KillerIsGuess ? "likely " : "") + Killer + " (" + reason + ")";
                return reason;
            }
        }

        /// Sorted oldest first, relative to the death.
        public List<Snapshot> Snaps = new List<Snapshot>();
        public List<TapeEvent> Events = new List<TapeEvent>();
        public Dictionary<int, EntityInfo> Entities = new Dictionary<int, EntityInfo>();

        public MediaTrack Media;
        public int MediaExpectedBytes;
        public int MediaReceivedBytes;
        public bool MediaUnavailable;
    }
}
