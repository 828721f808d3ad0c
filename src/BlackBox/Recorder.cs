/*
 * Samples the landed world into a fixed ring of snapshots and keeps a rolling list of timed
 * events, taken from value changes between samples and from patched game calls. Each new player
 * death becomes a tape once its after-window has passed. Tick drives everything: it starts
 * recording on landing, rescans doors and turrets every five seconds, samples at the configured
 * rate, then seals pending deaths. Arrays indexed by player slot hold the previous health, held
 * item, grab and death state, so changes show up between samples. Leaving the level stops
 * recording and wipes every stored tape.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using HarmonyLib;
using UnityEngine;

namespace BlackBox
{
    /// Always on once you have landed; wiped again in the ship phase.
    internal static class Recorder
    {
        /// <summary>
        /// True between Begin and Stop. Push drops events while it is false.
        /// </summary>
        public static bool Active
        {
            get; private set;
        }

        /// How much history the ring keeps: the tape window, the after window, and slack for
        /// building the ending when a death interrupts recording.
        private static float Window
        {
            // Example: 15 s before plus 3 s after plus 1 s of slack gives 19 s.
            get { return Plugin.TapeSeconds.Value + Plugin.AfterSeconds.Value + 1f; }
        }

        /// <summary>
        /// The snapshots are preallocated and reused. _head is the slot the next sample overwrites,
        /// and _filled counts the valid slots, up to the ring length.
        /// </summary>
        private static Snapshot[] _ring;
        private static int _head;
        private static int _filled;
        /// <summary>
        /// Both are zeroed by Begin, so the first Tick after landing scans and samples at once.
        /// </summary>
        private static float _nextSample;
        private static float _nextScan;

        private static readonly List<TapeEvent> _events = new List<TapeEvent>();
        /// <summary>
        /// Keyed by entity id: the player slot index for players and EnemyId for enemies. Names are
        /// kept for the whole landing, so a tape can name anyone who appears in its snapshots.
        /// </summary>
        private static readonly Dictionary<int, EntityInfo> _names = new Dictionary<int, EntityInfo>();

        /// <summary>
        /// These hold each slot's state from the previous sample and are used to detect edges: a
        /// new death, a health drop, a dropped item, a new grab. _deaths counts the tapes sealed
        /// per slot and feeds the tape key.
        /// </summary>
        private static readonly bool[] _wasDead = new bool[Snapshot.MaxEntities];
        private static readonly int[] _lastHealth = new int[Snapshot.MaxEntities];
        private static readonly GrabbableObject[] _lastHeld = new GrabbableObject[Snapshot.MaxEntities];
        private static readonly int[] _deaths = new int[Snapshot.MaxEntities];
        private static readonly bool[] _wasGrabbed = new bool[Snapshot.MaxEntities];

        private static DoorLock[] _doors = new DoorLock[0];
        private static bool[] _doorOpen = new bool[0];
        /// <summary>
        /// A Harmony field reference reads the door's isDoorOpened field by name, whatever its
        /// access level.
        /// </summary>
        private static readonly AccessTools.FieldRef<DoorLock, bool> DoorOpened =
            AccessTools.FieldRefAccess<DoorLock, bool>("isDoorOpened");

        private static TerminalAccessibleObject[] _bigDoors = new TerminalAccessibleObject[0];
        private static bool[] _bigDoorOpen = new bool[0];
        private static readonly AccessTools.FieldRef<TerminalAccessibleObject, bool> BigDoorOpen =
            AccessTools.FieldRefAccess<TerminalAccessibleObject, bool>("isDoorOpen");

        private static Turret[] _turrets = new Turret[0];
        /// <summary>
        /// Previous firing state per turret, so only the start of a firing run becomes an event.
        /// </summary>
        private static bool[] _turretFiring = new bool[0];

        // Deaths waiting out their after-window before they become a tape.
        private struct Pending
        {
            public int Victim;
            public float DeathTime;
            /// <summary>
            /// The killer and guess flag are decided at the moment of death. The tape itself is
            /// built later, at SealAt.
            /// </summary>
            public float SealAt;
            public string Killer;
            public bool Guess;
        }
        private static readonly List<Pending> _pending = new List<Pending>();

        /// <summary>
        /// Called repeatedly by the runner. Landed means the round exists, is out of the ship phase
        /// and has a local player. Anything else stops recording, so the wipe happens on the first
        /// tick after takeoff.
        /// </summary>
        public static void Tick()
        {
            StartOfRound som = StartOfRound.Instance;
            bool landed = som != null && !som.inShipPhase && som.allPlayerScripts != null
                          && GameNetworkManager.Instance?.localPlayerController != null;

            if (!landed)
            {
                if (Active) Stop();
                return;
            }
            if (!Active) Begin();

            float now = Time.time;
            if (now >= _nextScan) ScanLevelObjects();

            if (now >= _nextSample)
            {
                // The next sample is scheduled from now, so a slow frame delays later samples
                // instead of bunching them. Example: a rate of 10 gives one sample every 0.1 s.
                _nextSample = now + 1f / Mathf.Max(1, Plugin.SampleRate.Value);
                Sample(now);
            }

            // Seal pending deaths once their after-window has been recorded.
            for (int i = _pending.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards so RemoveAt can run inside it without skipping entries.
                if (now >= _pending[i].SealAt)
                {
                    Seal(_pending[i]);
                    _pending.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Resets all state for a new landing. The ring holds 20 samples a second plus four spare
        /// slots: 19 s × 20 = 380, plus 4 gives 384. It is reallocated only when that size changes.
        /// </summary>
        private static void Begin()
        {
            Active = true;
            int slots = Mathf.CeilToInt(Window * 20f) + 4;
            if (_ring == null || _ring.Length != slots)
            {
                _ring = new Snapshot[slots];
                for (int i = 0; i < slots; i++) _ring[i] = new Snapshot(Snapshot.MaxEntities);
            }
            _head = 0;
            _filled = 0;
            _nextSample = 0f;
            _nextScan = 0f;
            _events.Clear();
            _pending.Clear();
            _names.Clear();
            for (int i = 0; i < _wasDead.Length; i++)
            {
                _wasDead[i] = false;
                _lastHealth[i] = -1;
                _lastHeld[i] = null;
                _deaths[i] = 0;
                _wasGrabbed[i] = false;
            }
            PlayerControllerB[] ps = StartOfRound.Instance.allPlayerScripts;
            // Players already dead on landing are marked as dead, so no death event or tape is
            // made for them.
            for (int i = 0; i < ps.Length && i < _wasDead.Length; i++) _wasDead[i] = ps[i].isPlayerDead;
            Plugin.Debug("Recorder: landed, recording.");
        }

        /// Ship phase: wipe the recording, abandoning a death still inside its after-window.
        private static void Stop()
        {
            // The level object arrays are emptied so objects from the old level are no longer
            // sampled. The ring is left as is; Begin resets its counters.
            Active = false;
            _doors = new DoorLock[0];
            _bigDoors = new TerminalAccessibleObject[0];
            _turrets = new Turret[0];
            _events.Clear();
            _pending.Clear();
            TapeStore.WipeAll();
            Plugin.Debug("Recorder: ship phase, tapes wiped.");
        }

        private static void ScanLevelObjects()
        {
            // Arrays are replaced only when an object count changes. The remembered states are
            // then read fresh, so the rescan itself fires no open or close events.
            _nextScan = Time.time + 5f;
            DoorLock[] doors = Object.FindObjectsOfType<DoorLock>();
            if (doors.Length != _doors.Length)
            {
                _doors = doors;
                _doorOpen = new bool[doors.Length];
                for (int i = 0; i < doors.Length; i++) _doorOpen[i] = DoorOpened(doors[i]);
            }
            TerminalAccessibleObject[] taos = Object.FindObjectsOfType<TerminalAccessibleObject>();
            if (taos.Length != _bigDoors.Length)
            {
                _bigDoors = taos;
                _bigDoorOpen = new bool[taos.Length];
                // Only big doors get a real state. Other terminal objects stay false and are
                // skipped in sampling.
                for (int i = 0; i < taos.Length; i++) _bigDoorOpen[i] = taos[i].isBigDoor && BigDoorOpen(taos[i]);
            }
            Turret[] turrets = Object.FindObjectsOfType<Turret>();
            if (turrets.Length != _turrets.Length)
            {
                _turrets = turrets;
                // Firing states start false, so a turret that is already firing when found yields
                // a TurretFiring event on the next sample.
                _turretFiring = new bool[turrets.Length];
            }
        }

        /// Entity id for an enemy: offset past the player range so ids never collide,
        /// taken from the network object id.
        public static int EnemyId(EnemyAI e)
        {
            // Only the low 24 bits of the network id are used, so the result lies between 1000 and
            // about 16.8 million and fits an int. Player ids are slot indices below MaxEntities.
            // Example: network id 5 gives 1005.
            return 1000 + (int)(e.NetworkObjectId & 0xFFFFFF);
        }

        /// <summary>
        /// Takes the slot at _head, advances _head with wraparound and counts _filled up until the
        /// ring is full, so each sample overwrites the oldest one. Players are added first, then
        /// enemies, until the snapshot's 128 entries are used.
        /// </summary>
        private static void Sample(float now)
        {
            Snapshot snap = _ring[_head];
            _head = (_head + 1) % _ring.Length;
            if (_filled < _ring.Length) _filled++;
            snap.Time = now;
            snap.Count = 0;

            PlayerControllerB[] ps = StartOfRound.Instance.allPlayerScripts;
            for (int i = 0; i < ps.Length && i < Snapshot.MaxEntities; i++)
            {
                PlayerControllerB p = ps[i];
                if (p == null) continue;
                // A slot that is neither controlled nor dead is empty. Its death flag is cleared
                // so a later player in that slot starts fresh.
                if (!p.isPlayerControlled && !p.isPlayerDead) { _wasDead[i] = false; continue; }

                EntityInfo info;
                if (!_names.TryGetValue(i, out info)) _names[i] = info = new EntityInfo { Id = i, Kind = EntityKind.Player };
                // The name is refreshed every sample, so a slot taken over by someone else shows
                // the current username.
                info.Name = p.playerUsername;

                // A dead player's position is the body while it exists and is active, otherwise
                // the recorded place of death.
                Vector3 pos = p.isPlayerDead
                    ? (p.deadBody != null && p.deadBody.gameObject.activeSelf ? p.deadBody.transform.position : p.placeOfDeath)
                    : p.transform.position;

                // Bit flags: 1 inside the building, 2 dead, 4 crouching, 8 in the ship room.
                byte flags = 0;
                if (p.isInsideFactory) flags |= StateFlags.Inside;
                if (p.isPlayerDead) flags |= StateFlags.Dead;
                if (p.isCrouching) flags |= StateFlags.Crouching;
                if (p.isInHangarShipRoom) flags |= StateFlags.InShip;

                // Health is clamped to 0 to 255 to fit a byte.
                Add(snap, i, pos, p.transform.eulerAngles.y, flags, (byte)Mathf.Clamp(p.health, 0, 255));

                // Events from player state.
                if (!p.isPlayerDead && _lastHealth[i] >= 0 && p.health < _lastHealth[i])
                    Push(EventType.Damage, pos, i, _lastHealth[i] - p.health);
                _lastHealth[i] = p.isPlayerDead ? -1 : p.health;

                GrabbableObject held = p.currentlyHeldObjectServer;
                // An item counts as dropped only when the held object changed and the previous one
                // is neither pocketed nor held by anyone, so switching slots does not log a drop.
                if (!p.isPlayerDead && _lastHeld[i] != null && held != _lastHeld[i]
                    && !_lastHeld[i].isPocketed && !_lastHeld[i].isHeld)
                    Push(EventType.ItemDropped, _lastHeld[i].transform.position, i, 0);
                _lastHeld[i] = held;

                // A grab event fires only on the first sample in which an enemy animation holds
                // the player.
                bool grabbed = p.inAnimationWithEnemy != null;
                if (grabbed && !_wasGrabbed[i]) Push(EventType.Grabbed, pos, i, 0);
                _wasGrabbed[i] = grabbed;

                // Death. dead=true with a valid cause, once.
                if (p.isPlayerDead && !_wasDead[i] && p.causeOfDeath != CauseOfDeath.Abandoned
                    && !StartOfRound.Instance.shipIsLeaving)
                {
                    Push(EventType.Death, pos, i, (int)p.causeOfDeath);
                    bool guess;
                    string killer = GuessKiller(p, pos, now, out guess);
                    _pending.Add(new Pending
                    {
                        Victim = i, DeathTime = now,
                        SealAt = now + Plugin.AfterSeconds.Value, Killer = killer, Guess = guess
                    });
                    Plugin.Debug("Recorder: " + p.playerUsername + " died (" + p.causeOfDeath
                                 + "), killer " + (killer ?? "?") + (guess ? " (guess)" : "") + ".");
                    // Only the local player's death starts local media capture. It is passed the
                    // slot and that slot's count of tapes sealed so far.
                    if (p == GameNetworkManager.Instance.localPlayerController)
                        MediaRecorder.OnLocalDeath(i, _deaths[i]);
                }
                // Updated after the death check so each death is reported once.
                _wasDead[i] = p.isPlayerDead;
            }

            // Enemies.
            RoundManager rm = RoundManager.Instance;
            if (rm != null)
            {
                foreach (EnemyAI e in rm.SpawnedEnemies)
                {
                    // Dead enemies, and enemies that no longer fit in a full snapshot, are
                    // skipped. A name is stored once per id.
                    if (e == null || e.isEnemyDead || snap.Count >= snap.States.Length) continue;
                    int id = EnemyId(e);
                    if (!_names.ContainsKey(id))
                        _names[id] = new EntityInfo
                        {
                            Id = id, Kind = EntityKind.Enemy,
                            Name = e.enemyType != null ? e.enemyType.enemyName : e.name
                        };
                    // Flag bit 1 means inside, matching the player inside bit.
                    byte flags = e.isOutside ? (byte)0 : StateFlags.Inside;
                    Add(snap, id, e.transform.position, e.transform.eulerAngles.y, flags, 0);
                }
            }

            // Doors and turrets.
            for (int i = 0; i < _doors.Length; i++)
            {
                // Doors push an event only on a change since the last sample, with no entity
                // attached.
                if (_doors[i] == null) continue;
                bool open = DoorOpened(_doors[i]);
                if (open != _doorOpen[i]) Push(open ? EventType.DoorOpened : EventType.DoorClosed,
                                               _doors[i].transform.position, -1, 0);
                _doorOpen[i] = open;
            }
            for (int i = 0; i < _bigDoors.Length; i++)
            {
                if (_bigDoors[i] == null || !_bigDoors[i].isBigDoor) continue;
                bool open = BigDoorOpen(_bigDoors[i]);
                if (open != _bigDoorOpen[i]) Push(open ? EventType.BigDoorOpened : EventType.BigDoorClosed,
                                                  _bigDoors[i].transform.position, -1, 0);
                _bigDoorOpen[i] = open;
            }
            // The server enums are 0 Detection / 1 Charging / 2 Firing / 3 Berserk.
            for (int i = 0; i < _turrets.Length; i++)
            {
                if (_turrets[i] == null) continue;
                // Both Firing and Berserk count as firing, and only the start of a run is pushed.
                bool firing = _turrets[i].turretMode == TurretMode.Firing || _turrets[i].turretMode == TurretMode.Berserk;
                if (firing && !_turretFiring[i]) Push(EventType.TurretFiring, _turrets[i].transform.position, -1, 0);
                _turretFiring[i] = firing;
            }

            // Keep only what the tape window could still want.
            float cutoff = now - Window - 2f;
            // Events are appended in time order, so trimming from the front stops at the first
            // event still inside the window plus two seconds.
            int drop = 0;
            while (drop < _events.Count && _events[drop].Time < cutoff) drop++;
            if (drop > 0) _events.RemoveRange(0, drop);
        }

        private static void Add(Snapshot s, int id, Vector3 pos, float yaw, byte flags, byte health)
        {
            // Entries beyond the snapshot's capacity are dropped without notice.
            if (s.Count >= s.States.Length) return;
            s.States[s.Count++] = new EntityState { Id = id, Pos = pos, Yaw = yaw, Flags = flags, Health = health };
        }

        public static void Push(EventType type, Vector3 pos, int entity, int value, bool hasPos = true)
        {
            // Also called by the Harmony patches. It stamps the current game time. hasPos false
            // marks level-wide events, such as power changes, whose position means nothing.
            if (!Active) return;
            _events.Add(new TapeEvent { Time = Time.time, Type = type, Pos = pos, HasPos = hasPos, Entity = entity, Value = value });
            Plugin.Debug("Event " + type + " at " + pos + " entity " + entity + " value " + value);
        }

        /// Server truth first: a monster holding the victim. Then a landmine or a turret in the
        /// last two seconds, then the nearest living enemy within six metres (one targeting the
        /// victim counts as closer), and last the cause of death itself.
        private static string GuessKiller(PlayerControllerB victim, Vector3 pos, float now, out bool guess)
        {
            // guess stays false for every answer except the nearest-enemy one.
            guess = false;
            if (victim.inAnimationWithEnemy != null) return Name(victim.inAnimationWithEnemy);

            RoundManager rm = RoundManager.Instance;
            EnemyAI best = null;
            float bestScore = float.MaxValue;
            if (rm != null)
            {
                foreach (EnemyAI e in rm.SpawnedEnemies)
                {
                    if (e == null) continue;
                    // An enemy in an animation with the victim is returned at once. This check
                    // comes before the dead skip, so it applies even to an enemy flagged dead.
                    if (e.inSpecialAnimationWithPlayer == victim) return Name(e);
                    float d = Vector3.Distance(e.transform.position, pos);
                    if (e.isEnemyDead) continue;
                    // Example: a targeting enemy at 4 m scores 4 and beats a bystander at 2 m,
                    // which scores 5. Both must be less than 6 m away by real distance.
                    float score = e.targetPlayer == victim ? d : d + 3f;
                    if (score < bestScore && d < 6f) { bestScore = score; best = e; }
                }
            }

            // A landmine or a turret goes in before a monster standing over the body.
            for (int i = _events.Count - 1; i >= 0; i--)
            {
                TapeEvent ev = _events[i];
                // Walks the events newest first and stops at the first one older than two seconds.
                // A mine must be within eight metres, but a turret counts for any gunshot death
                // wherever it stands.
                if (now - ev.Time > 2f) break;
                if (ev.Type == EventType.MineExploded && Vector3.Distance(ev.Pos, pos) < 8f) return "LANDMINE";
                if (ev.Type == EventType.TurretFiring && victim.causeOfDeath == CauseOfDeath.Gunshots) return "TURRET";
            }
            if (best != null)
            {
                guess = true;
                return Name(best);
            }
            // Causes not listed leave the killer null, and the tape then shows no killer.
            switch (victim.causeOfDeath)
            {
                case CauseOfDeath.Gravity: return "FALL";
                case CauseOfDeath.Blast: return "EXPLOSION";
                case CauseOfDeath.Drowning: return "WATER";
                case CauseOfDeath.Electrocution: return "LIGHTNING";
                case CauseOfDeath.Crushing: return "CRUSHED";
                default: return null;
            }
        }

        private static string Name(EnemyAI e)
        {
            string n = e.enemyType != null ? e.enemyType.enemyName : e.name;
            // Upper case for the replay header.
            return n.ToUpperInvariant();
        }

        /// <summary>
        /// Builds the tape once the after-window has been recorded. It copies the ring's snapshots
        /// that fall in the window, rebased so the death is time zero, collects the names they
        /// mention, and adds the events inside the window. The cause of death is read now, not at
        /// the moment of death.
        /// </summary>
        private static void Seal(Pending p)
        {
            PlayerControllerB[] ps = StartOfRound.Instance.allPlayerScripts;
            if (p.Victim >= ps.Length) return;
            PlayerControllerB vic = ps[p.Victim];

            float before = Plugin.TapeSeconds.Value;
            float after = Plugin.AfterSeconds.Value;
            // The key packs the slot with the low four bits of the slot's tape count: slot 2 on
            // its third death gives 2 × 16 + 2 = 34. _deaths is incremented only after this.
            Tape t = new Tape
            {
                Key = p.Victim * 16 + (_deaths[p.Victim] & 15),
                VictimIndex = p.Victim,
                VictimId = p.Victim,
                VictimName = vic.playerUsername,
                Cause = vic.causeOfDeath,
                Killer = p.Killer,
                KillerIsGuess = p.Guess,
                Before = before,
                After = after,
                RealDeathTime = p.DeathTime
            };
            _deaths[p.Victim]++;
            // An empty string rather than null marks the coroner text as already looked up, so
            // CauseText does not look again.
            t.CoronerText = Coroner.TryGetCause(p.Victim) ?? "";

            // Snapshots in the window, oldest first, plus everyone they name.
            int oldest = (_head - _filled + _ring.Length) % _ring.Length;
            // The oldest valid slot lies _filled slots back from _head, wrapped. Example: ring
            // 384, head 10, filled 384 gives slot 10.
            for (int i = 0; i < _filled; i++)
            {
                Snapshot s = _ring[(oldest + i) % _ring.Length];
                float rel = s.Time - p.DeathTime;
                // Snapshots get 0.2 s of slack on each side, so a sample just past an edge still
                // frames the tape. Events use the exact window.
                if (rel < -before - 0.2f || rel > after + 0.2f) continue;
                t.Snaps.Add(s.CopyRelative(p.DeathTime));
                for (int j = 0; j < s.Count; j++)
                {
                    EntityInfo info;
                    if (_names.TryGetValue(s.States[j].Id, out info)) t.Entities[info.Id] = info;
                }
            }
            foreach (TapeEvent e in _events)
            {
                float rel = e.Time - p.DeathTime;
                if (rel < -before || rel > after) continue;
                TapeEvent ev = e;
                ev.Time = rel;
                t.Events.Add(ev);
            }
            // The victim's own row is on the monitor from the first frame.
            if (!_names.ContainsKey(p.Victim)) t.Entities[p.Victim] = new EntityInfo { Id = p.Victim, Kind = EntityKind.Player, Name = vic.playerUsername };

            TapeStore.Add(t);
            Plugin.Debug("Recorder: sealed tape " + t.Key + " for " + t.VictimName + ": "
                         + t.Snaps.Count + " samples, " + t.Events.Count + " events, " + t.Entities.Count + " entities.");
        }
    }
}
