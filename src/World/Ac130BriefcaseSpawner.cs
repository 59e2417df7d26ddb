/*
 * Runs the laptops on both host and clients: the host keeps the authoritative list of laptop
 * records, and every machine keeps matching in-world objects keyed by record id. On the host,
 * Update first seeds laptops into mine rooms once the level exists. It then watches wall health
 * for breaches that make the king hold out a laptop, returns laptops to the ground when their
 * carrier or the king is lost, and rebroadcasts the whole list whenever it changes and every four
 * seconds. Requests to pick up, drop or activate reach the Server methods, which check them
 * against the records, update the record and its local visual, then broadcast; clients apply
 * received lists through ClientSyncCases. On any machine whose player carries a laptop, a
 * camera-attached rig is built and swayed, and R/Release or LMB/F send drop or activate requests
 * to the host. A scene change wipes records, visuals, tracked walls and the id counter.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using Mirror;
using GaltaRia.Net;
using GaltaRia.Combat;
using GaltaRia.Audio;
using GaltaRia.UI;

namespace GaltaRia.World
{
    /// <summary>
    /// Server-authoritative spawner + lifecycle manager for Briefcase Laptops.
    /// </summary>
    public sealed class Ac130BriefcaseSpawner : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; OnDestroy clears it only while it still points at this component, so a
        /// newer spawner is not unset.
        /// </summary>
        public static Ac130BriefcaseSpawner Instance { get; private set; }

        /// <summary>
        /// Value type, so the loops copy a record out of the list, change it and write it back by
        /// index. CarrierSteamId is 0 whenever nobody carries the case.
        /// </summary>
        public struct CaseRecord
        {
            public int Id;
            public BriefcaseState State;
            public Vector3 Position;
            public float Yaw;
            public ulong CarrierSteamId;
        }

        /// <summary>
        /// Filled only by the host-side methods; clients never add to it and hold their state only
        /// in _spawnedObjects.
        /// </summary>
        private readonly List<CaseRecord> _serverCases = [];
        /// <summary>
        /// One visual per record id on every machine; values may point at destroyed objects, so
        /// each use checks for null.
        /// </summary>
        private readonly Dictionary<int, Ac130BriefcaseInteractable> _spawnedObjects = [];
        /// <summary>
        /// Last seen health per wall instance id, so a breach is seen as a drop to zero rather than
        /// as a wall that is simply at zero.
        /// </summary>
        private readonly Dictionary<int, float> _trackedWallHp = [];
        /// <summary>
        /// Ids start at 1; GetLocalCarriedCaseId uses -1 for none and callers test for ids above 0.
        /// </summary>
        private int _nextServerCaseId = 1;
        private bool _generatedForCurrentRun;
        /// <summary>
        /// Stops the king from handing out a second laptop in one wave; cleared on wave start, wave
        /// end and scene change.
        /// </summary>
        private bool _kingIssuedLaptopThisWave;
        /// <summary>
        /// Starts at 0, so the first heartbeat goes out on the first host frame that has any
        /// records.
        /// </summary>
        private float _nextHeartbeatBroadcast;
        /// <summary>
        /// Unscaled time before which carry input is ignored after the rig is (re)built.
        /// </summary>
        private float _pickupActionGraceUntil = 0f;
        private GameObject _localCarriedRig;
        /// <summary>
        /// Player position from the previous frame, used to work out horizontal speed for the sway.
        /// </summary>
        private Vector3 _lastPlayerPos;

        private void Awake()
        {
            Instance = this;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void OnDestroy()
        {
            SceneManager.activeSceneChanged -= OnSceneChanged;
            ClearAllSpawned();
            if (Instance == this) Instance = null;
        }

        /// <summary>
        /// Resets everything so the next level is populated again from id 1 and walls from the old
        /// scene cannot trigger a breach.
        /// </summary>
        private void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            ClearAllSpawned();
            _serverCases.Clear();
            _trackedWallHp.Clear();
            _generatedForCurrentRun = false;
            _kingIssuedLaptopThisWave = false;
            _nextServerCaseId = 1;
            Ac130Models.ResetCaches();
        }

        /// <summary>
        /// Removes only the in-world objects and the carried rig; records are left for the caller
        /// to clear.
        /// </summary>
        private void ClearAllSpawned()
        {
            foreach (var kvp in _spawnedObjects)
            {
                if (kvp.Value != null) Destroy(kvp.Value.gameObject);
            }
            _spawnedObjects.Clear();

            if (_localCarriedRig != null)
            {
                Destroy(_localCarriedRig);
                _localCarriedRig = null;
            }
        }

        /// <summary>
        /// Reads the visuals rather than _serverCases, so it works on clients from synced state;
        /// the first carried case whose carrier matches the local Steam id wins.
        /// </summary>
        public int GetLocalCarriedCaseId()
        {
            ulong mySteamId = Ac130NetSync.GetOwnSteamId();
            foreach (var kvp in _spawnedObjects)
            {
                if (kvp.Value != null && kvp.Value.State == BriefcaseState.Carried && kvp.Value.CarrierSteamId == mySteamId)
                    return kvp.Key;
            }
            return -1;
        }

        public bool IsLocalPlayerCarryingCase() => GetLocalCarriedCaseId() > 0;

        private void Update()
        {
            // Called every frame before any request can be sent through Ac130NetSync.
            Ac130NetSync.EnsureInitialized();

            // Outside the game scene only the carried rig is removed; records and visuals stay
            // until the scene change clears them.
            if (GameManager.Instance == null || GameManager.Instance.SceneType != GameSceneType.Game)
            {
                if (_localCarriedRig != null) { Destroy(_localCarriedRig); _localCarriedRig = null; }
                return;
            }

            // The host runs both its server logic and its own local carry controls; clients run
            // only the latter.
            if (NetworkServer.active) ServerUpdate();
            UpdateLocalCarriedControlsAndRig();
        }

        private void ServerUpdate()
        {
            // Runs once per run, and only after the level reports its rooms are generated; the
            // flag is cleared by OnSceneChanged.
            if (!_generatedForCurrentRun && DiggingManager.Instance != null && DiggingManager.Instance.isLevelGenerated && 
                DiggingManager.Instance.Rooms != null && DiggingManager.Instance.Rooms.Count > 0)
            {
                _generatedForCurrentRun = true;
                ServerPopulateRoomBriefcases();
            }

            // Scan walls for breaches
            var allWalls = UnityEngine.Object.FindObjectsByType<WallStats>(FindObjectsSortMode.None);
            // A wall seen for the first time is only recorded. A breach needs a previous value
            // above 0.01 and a current one at or below 0.001; e.g. 40 then 0 fires once, and the
            // next frame's 0 then 0 does not fire again.
            foreach (var wall in allWalls)
            {
                if (wall == null) continue;
                int instId = wall.GetInstanceID();
                float hp = wall.currentHealth;
                
                if (_trackedWallHp.TryGetValue(instId, out float prev))
                {
                    if (prev > 0.01f && hp <= 0.001f)
                    {
                        // Wall just breached!
                        ServerOnWallBreached(wall);
                    }
                }
                _trackedWallHp[instId] = hp;
            }

            bool dirty = false;
            // Returns laptops to the ground when their holder is gone; all changes in this frame
            // share one broadcast below.
            for (int i = 0; i < _serverCases.Count; i++)
            {
                var rec = _serverCases[i];
                if (rec.State == BriefcaseState.Carried)
                {
                    var carrier = Ac130DamageResolver.FindPlayerBySteamId(rec.CarrierSteamId);
                    // A carrier who is not found, is dead, or now holds another carriable all
                    // count as losing the laptop.
                    bool carrierLost = carrier == null || (carrier.PlayerStats != null && carrier.PlayerStats.isDead) || 
                                      (carrier.PlayerEquipment != null && carrier.PlayerEquipment.HasCarriable());
                    if (carrierLost)
                    {
                        // The laptop lands 0.7 m in front and 0.5 m up from the carrier before
                        // snapping. Pickup leaves Position unchanged, so with no carrier found the
                        // laptop goes back to where it was picked up.
                        Vector3 dropPos = carrier != null ? carrier.transform.position + carrier.transform.forward * 0.7f + Vector3.up * 0.5f : rec.Position;
                        rec.State = BriefcaseState.WorldGround;
                        rec.CarrierSteamId = 0;
                        rec.Position = SnapToGround(dropPos);
                        rec.Yaw = carrier != null ? carrier.transform.eulerAngles.y : rec.Yaw;
                        _serverCases[i] = rec;
                        SpawnOrUpdateVisual(rec);
                        dirty = true;
                    }
                }
                else if (rec.State == BriefcaseState.KingHeld)
                {
                    // Check if King died or despawned
                    if (LevelManager.Instance?.King == null || LevelManager.Instance.King.IsDestroyed)
                    {
                        // A king-held laptop falls straight down from its handing position when
                        // the king is missing or destroyed.
                        rec.State = BriefcaseState.WorldGround;
                        rec.Position = SnapToGround(rec.Position);
                        _serverCases[i] = rec;
                        SpawnOrUpdateVisual(rec);
                        dirty = true;
                    }
                }
            }

            if (dirty) Ac130NetSync.BroadcastBriefcases(_serverCases);

            // anti-vanish heartbeat
            if (_serverCases.Count > 0 && Time.unscaledTime >= _nextHeartbeatBroadcast)
            {
                // Uses unscaled time, so a changed time scale does not stop the periodic resend
                // that keeps late or lossy clients in step.
                _nextHeartbeatBroadcast = Time.unscaledTime + 4.0f;
                Ac130NetSync.BroadcastBriefcases(_serverCases);
            }
        }

        private void UpdateLocalCarriedControlsAndRig()
        {
            // Works from synced visuals, so the same code runs on host and clients.
            int heldId = GetLocalCarriedCaseId();
            // The rig is shown only while carrying, while the sortie controller exists and is not
            // hiding the player body, and while a main camera exists; otherwise any rig is
            // destroyed.
            bool canShowPlayerRig = heldId > 0 &&
                                     Ac130SortieController.Instance != null &&
                                     !Ac130SortieController.Instance.IsBlockingLocalPlayerBody &&
                                     CameraManager.Instance?.MainCamera != null;

            if (!canShowPlayerRig)
            {
                if (_localCarriedRig != null) 
                {
                    Destroy(_localCarriedRig);
                    _localCarriedRig = null;
                }
                return;
            }

            var cam = CameraManager.Instance.MainCamera;
            // Rebuilt when the camera changes. Resetting _lastPlayerPos avoids a huge speed on the
            // first frame, and the 0.18 s grace blocks input from the pickup click.
            if (_localCarriedRig == null || _localCarriedRig.transform.parent != cam.transform)
            {
                if (_localCarriedRig != null) Destroy(_localCarriedRig);
                _localCarriedRig = Ac130Models.BuildFpsCarriedBriefcaseRig(cam.transform);
                _pickupActionGraceUntil = Time.unscaledTime + 0.18f;
                if (GameManager.Instance?.LocalPlayer != null)
                    _lastPlayerPos = GameManager.Instance.LocalPlayer.transform.position;
            }

            // Sideways sway based on player horizontal movement speed
            if (GameManager.Instance?.LocalPlayer != null && Time.deltaTime > 0.0001f)
            {
                Vector3 currentPos = GameManager.Instance.LocalPlayer.transform.position;
                Vector3 vel = (currentPos - _lastPlayerPos);
                vel.y = 0;
                // Horizontal speed in m/s, capped at 10; e.g. 0.1 m moved in 0.02 s gives 5.
                float speed = Mathf.Clamp(vel.magnitude / Time.deltaTime, 0f, 10f);
                _lastPlayerPos = currentPos;

                // Map speed to sway intensity
                float intensity = Mathf.Lerp(0.004f, 0.022f, speed / 7.0f);
                
                // Intensity runs from 0.004 to 0.022 as speed goes 0 to 7, and Lerp clamps above
                // 7; at 3.5 m/s it is 0.013. X swings both ways, while the absolute sine makes Y
                // bob only upward, both at 8.5 rad/s.
                float swayX = Mathf.Cos(Time.time * 8.5f) * intensity;
                float swayY = Mathf.Abs(Mathf.Sin(Time.time * 8.5f)) * intensity;
                
                if (_localCarriedRig != null)
                {
                    // Base offset is right, down and forward of the camera; only X and Y take the
                    // sway.
                    _localCarriedRig.transform.localPosition = new Vector3(0.30f + swayX, -0.27f + swayY, 0.54f);
                }
            }

            // With the pause menu open the sway still runs, but no drop or activate input is read.
            if (UIPauseMenu.Instance != null && UIPauseMenu.Instance.IsPauseMenuOpen)
                return;

            // Prevent the mouse click that activates the laptop from also throwing it away
            // on the exact same frame (two parallel Input System reads race on the same click).
            if (Time.unscaledTime < _pickupActionGraceUntil)
                return;

            // Either device may be absent, so each key check guards for null.
            var kb = Keyboard.current;
            var mouse = Mouse.current;

            // DROP KEY [R]: throw laptop down onto ground in front of feet
            // (Also accepts the game's Release action)
            if ((kb != null && kb.rKey.wasPressedThisFrame) ||
                (InputManager.PlayerInputActions != null && InputManager.PlayerInputActions.Player.Release.WasPressedThisFrame()))
            {
                var player = GameManager.Instance?.LocalPlayer;
                if (player != null)
                {
                    Vector3 dropPos;
                    // Aims up to 2.2 m from the camera against any non-trigger collider and backs
                    // 0.35 m off the surface; with no hit it uses 1.25 m ahead and 0.5 m up. The
                    // host later replaces any point more than 8 m away.
                    if (Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, 2.2f, ~0, QueryTriggerInteraction.Ignore))
                        dropPos = hit.point + hit.normal * 0.35f;
                    else
                        dropPos = player.transform.position + player.transform.forward * 1.25f + Vector3.up * 0.5f;

                    Vector3 snapped = SnapToGround(dropPos);
                    // Only a request; the laptop stays carried locally until the host broadcasts.
                    // Returning here keeps the same frame from also activating.
                    Ac130NetSync.RequestDropBriefcase(heldId, snapped, player.transform.eulerAngles.y);
                    return;
                }
            }

            // ACTIVATE KEYS [LMB or F]: Activate hands-free AC-130 sortie!
            if ((mouse != null && mouse.leftButton.wasPressedThisFrame) ||
                (kb != null && kb.fKey.wasPressedThisFrame))
            {
                // Prevent multiple concurrent AC-130s
                if (Ac130SortieController.Instance != null && Ac130SortieController.Instance.ActiveSortie)
                {
                    // A local check that gives feedback; ServerTryActivateCase refuses on the host
                    // in the same case.
                    Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.75f, 0.72f);
                    ShowNotification("AIRSPACE BUSY", "Another Ironspectre AC-130 is currently orbiting — press [R] to stash laptop for later!");
                    return;
                }

                // Sends the held id; the host decides whether a sortie starts.
                Ac130NetSync.RequestActivateBriefcase(heldId);
            }
        }

        /// <summary>
        /// Draws the carry HUD only when neither the pause menu nor a sortie hides the player view.
        /// </summary>
        private void OnGUI()
        {
            if (UIPauseMenu.Instance != null && UIPauseMenu.Instance.IsPauseMenuOpen)
                return;

            if (Ac130SortieController.Instance != null && Ac130SortieController.Instance.IsBlockingLocalPlayerBody)
                return;

            // Thermal HUD carrying laptop
            if (IsLocalPlayerCarryingCase())
            {
                Ac130ThermalHud.DrawCarryingLaptopHud();
            }
        }

        /// <summary>
        /// Host-only; needs the config switch on, no laptop handed out yet this wave, a live king,
        /// and no record already king-held.
        /// </summary>
        public void ServerOnWallBreached(WallStats breachedWall = null)
        {
            if (!NetworkServer.active) return;
            if (!Plugin.Instance.ConfigKingWallBreachLaptop.Value) return;
            if (_kingIssuedLaptopThisWave) return;
            if (LevelManager.Instance?.King == null || LevelManager.Instance.King.IsDestroyed) return;

            // Ensure no King-held case currently exists
            for (int i = 0; i < _serverCases.Count; i++)
                if (_serverCases[i].State == BriefcaseState.KingHeld) return;

            // Set before spawning, so further breaches in the same wave are ignored even after the
            // laptop is taken.
            _kingIssuedLaptopThisWave = true;
            var king = LevelManager.Instance.King;
            
            // Spawn a royal case near the King
            Vector3 handing = king.transform.position + king.transform.forward * 0.9f + Vector3.up * 1.15f;
            // The handing point is 0.9 m ahead and 1.15 m up from the king and is not snapped, so
            // the case floats at hand height until taken or dropped.
            var rec = new CaseRecord
            {
                Id = _nextServerCaseId++,
                State = BriefcaseState.KingHeld,
                Position = handing,
                Yaw = king.transform.eulerAngles.y,
                CarrierSteamId = 0
            };
            _serverCases.Add(rec);
            SpawnOrUpdateVisual(rec);
            // Clients get the new record before the speech, so the bubble matches a visible
            // laptop.
            Ac130NetSync.BroadcastBriefcases(_serverCases);

            // Audio & Speech
            Ac130Audio.Play3D(Ac130Audio.RadioBeep, king.transform.position + Vector3.up * 1.5f, 0.95f, 18f, 160f, 0.95f);
            string speech = "WALLS BREACHED! Take the Royal AC-130 Laptop—light 'em up!";
            
            // The host shows the bubble itself; the broadcast shows it on other machines.
            ShowLocalKingSpeech(speech);
            Ac130NetSync.BroadcastKingSpeech(speech); // Shows speech bubble for all players!

            ShowNotification("WALLS BREACHED — ROYAL LAPTOP!", "The King is holding out the Ironspectre AC-130 Laptop!");
            Plugin.Log.LogInfo($"AC-130 Ironspectre: Wall breached! King is now holding Royal Tactical Laptop #{rec.Id}.");
        }

        /// <summary>
        /// Every king-held record goes to a spot beside the king with a random yaw; speech and
        /// broadcast happen only if something changed.
        /// </summary>
        public void ServerOnKingAttacked()
        {
            if (!NetworkServer.active) return;
            if (LevelManager.Instance?.King == null) return;
            var king = LevelManager.Instance.King;

            bool dirty = false;
            for (int i = 0; i < _serverCases.Count; i++)
            {
                if (_serverCases[i].State == BriefcaseState.KingHeld)
                {
                    var rec = _serverCases[i];
                    rec.State = BriefcaseState.WorldGround;
                    rec.CarrierSteamId = 0;
                    rec.Position = FindClearDropSpotNearKing(king);
                    rec.Yaw = UnityEngine.Random.Range(0f, 360f);
                    _serverCases[i] = rec;
                    SpawnOrUpdateVisual(rec);
                    dirty = true;
                    Plugin.Log.LogInfo($"AC-130 Ironspectre: King attacked! Dropped Royal Tactical Laptop #{rec.Id} onto ground at {rec.Position}.");
                }
            }
            if (dirty)
            {
                Ac130NetSync.BroadcastBriefcases(_serverCases);
                string speech = "UNDER ATTACK! I dropped the laptop—grab it off the ground!";
                ShowLocalKingSpeech(speech);
                Ac130NetSync.BroadcastKingSpeech(speech);
            }
        }

        /// <summary>
        /// Lets the king hand out a laptop again in the new wave.
        /// </summary>
        public void ServerOnWaveStarted()
        {
            if (!NetworkServer.active) return;
            _kingIssuedLaptopThisWave = false;
        }

        /// <summary>
        /// An untaken king-held laptop becomes Consumed; laptops on the ground or carried are left
        /// alone.
        /// </summary>
        public void ServerOnWaveEnded()
        {
            if (!NetworkServer.active) return;
            _kingIssuedLaptopThisWave = false;

            bool dirty = false;
            for (int i = 0; i < _serverCases.Count; i++)
            {
                if (_serverCases[i].State == BriefcaseState.KingHeld)
                {
                    var rec = _serverCases[i];
                    rec.State = BriefcaseState.Consumed;
                    _serverCases[i] = rec;
                    SpawnOrUpdateVisual(rec);
                    dirty = true;
                    Plugin.Log.LogInfo($"AC-130 Ironspectre: Wave ended with Royal Laptop #{rec.Id} untaken — King put it away.");
                }
            }
            if (dirty)
            {
                Ac130NetSync.BroadcastBriefcases(_serverCases);
                string speech = "Storm's over... stowing the Royal ThinkPad back under the throne.";
                ShowLocalKingSpeech(speech);
                Ac130NetSync.BroadcastKingSpeech(speech);
            }
        }

        /// <summary>
        /// Faces the nearest living local player, flat on the ground, ignoring anyone within about
        /// 0.45 m (squared distance 0.2); with nobody found it uses the king's facing. The spot is
        /// snapped to the ground.
        /// </summary>
        private static Vector3 FindClearDropSpotNearKing(King king)
        {
            Vector3 kPos = king.transform.position;
            Vector3 away = king.transform.forward;
            float nearest = float.MaxValue;
            foreach (var p in FirstPersonController.LocalPlayers)
            {
                if (p == null || p.PlayerStats == null || p.PlayerStats.isDead) continue;
                Vector3 off = p.transform.position - kPos;
                off.y = 0f;
                float d = off.sqrMagnitude;
                if (d > 0.2f && d < nearest)
                {
                    nearest = d;
                    away = off.normalized;
                }
            }
            // Flattens the king's forward if it is tilted, and falls back to world forward if
            // nothing usable remains.
            if (away.y != 0f)
            {
                away.y = 0f;
            }
            if (away.sqrMagnitude < 0.01f)
            {
                away = Vector3.forward;
            }
            else
            {
                away.Normalize();
            }

            // Radius is the larger of 1.55 and the king's widest horizontal extent plus 0.85, or
            // 1.65 with no collider; e.g. extents 0.6 and 0.9 give 1.75.
            float ringRadius = 1.65f;
            var kingCollider = king.GetComponent<Collider>();
            if (kingCollider != null)
            {
                ringRadius = Mathf.Max(1.55f, Mathf.Max(kingCollider.bounds.extents.x, kingCollider.bounds.extents.z) + 0.85f);
            }

            // Cross(up, away) points to the right of the chosen direction, moving the spot 0.55 m
            // sideways and 0.8 m up before it is snapped.
            Vector3 lateral = Vector3.Cross(Vector3.up, away) * 0.55f;
            Vector3 spawnPos = kPos + away * ringRadius + lateral + Vector3.up * 0.8f;
            return SnapToGround(spawnPos);
        }

        /// <summary>
        /// Spawns laptops in a shuffled subset of rooms, then an optional courtyard case, and sends
        /// all of them in one broadcast at the end.
        /// </summary>
        private void ServerPopulateRoomBriefcases()
        {
            var digging = DiggingManager.Instance;
            var rooms = digging.Rooms;
            int count = rooms.Count;
            if (count == 0) return;

            // The ratio is clamped to 0..1; any ratio above 0.001 yields at least one room, e.g.
            // 12 rooms at 0.3 gives round(3.6) = 4.
            float targetRatio = Mathf.Clamp01(Plugin.Instance.ConfigRoomSpawnChance.Value);
            if (targetRatio > 0.001f)
            {
                // RNG seeded from the world seed
                var rng = new System.Random((digging.worldSeed != 0 ? (int)digging.worldSeed : Environment.TickCount) ^ 0xAC130);
                
                int targetCount = Mathf.Max(1, Mathf.RoundToInt(count * targetRatio));
                
                var indices = new List<int>(count);
                for (int i = 0; i < count; i++) indices.Add(i);
                
                // Fisher-Yates shuffle
                for (int i = indices.Count - 1; i > 0; i--)
                {
                    // j is drawn from 0..i inclusive, as a Fisher-Yates shuffle needs.
                    int j = rng.Next(i + 1);
                    (indices[i], indices[j]) = (indices[j], indices[i]);
                }

                int spawned = 0;
                for (int i = 0; i < indices.Count && spawned < targetCount; i++)
                {
                    int idx = indices[i];
                    // When there are more rooms than needed, room 0 is skipped 65% of the time and
                    // the next shuffled room is tried instead; null rooms can still leave the
                    // count below target.
                    if (idx == 0 && indices.Count > targetCount && rng.NextDouble() < 0.65) continue;

                    var room = rooms[idx];
                    if (room == null) continue;

                    Vector3 pos = FindRoomFloorPosition(room, rng);
                    // Drawn from the same generator after the position, so the order of draws
                    // fixes each seed's layout.
                    float yaw = (float)(rng.NextDouble() * 360.0);

                    var rec = new CaseRecord
                    {
                        Id = _nextServerCaseId++,
                        State = BriefcaseState.WorldGround,
                        Position = pos,
                        Yaw = yaw,
                        CarrierSteamId = 0
                    };
                    _serverCases.Add(rec);
                    SpawnOrUpdateVisual(rec);
                    spawned++;
                }
            }

            // Bonus: Courtyard guaranteed entrance briefcase
            if (Plugin.Instance.ConfigSpawnBonusCourtyardCase.Value && LevelManager.Instance != null)
            {
                // The courtyard case goes at a fixed offset from the cave entrance and is added
                // even when the room ratio is 0; the log count below includes it.
                Vector3 center = SnapToGround(
                    LevelManager.Instance.CaveEntranceWorldPosition + new Vector3(5.5f, 2.5f, 3.5f));
                
                var rec = new CaseRecord
                {
                    Id = _nextServerCaseId++,
                    State = BriefcaseState.WorldGround,
                    Position = center,
                    Yaw = 135f,
                    CarrierSteamId = 0
                };
                _serverCases.Add(rec);
                SpawnOrUpdateVisual(rec);
            }

            Plugin.Log.LogInfo($"AC-130 Ironspectre: Spawned {_serverCases.Count} Mine Room Tactical Laptops across {count} rooms (~{targetRatio*100f:0}% room rate).");
            Ac130NetSync.BroadcastBriefcases(_serverCases);
        }

        /// <summary>
        /// Rejects a zero id, a requester already carrying any case, a missing or dead player, and
        /// a player holding another carriable. Only cases on the ground or held by the king can be
        /// taken.
        /// </summary>
        public void ServerTryPickupCase(int caseId, ulong requesterSteamId)
        {
            if (!NetworkServer.active || requesterSteamId == 0) return;

            for (int i = 0; i < _serverCases.Count; i++)
            {
                if (_serverCases[i].State == BriefcaseState.Carried && _serverCases[i].CarrierSteamId == requesterSteamId)
                    return;
            }

            var player = Ac130DamageResolver.FindPlayerBySteamId(requesterSteamId);
            if (player == null || (player.PlayerStats != null && player.PlayerStats.isDead)) return;
            if (player.PlayerEquipment != null && player.PlayerEquipment.HasCarriable()) return;

            for (int i = 0; i < _serverCases.Count; i++)
            {
                var rec = _serverCases[i];
                if (rec.Id == caseId && (rec.State == BriefcaseState.WorldGround || rec.State == BriefcaseState.KingHeld))
                {
                    // Only a handoff from the king triggers the farewell speech.
                    bool wasKingHeld = rec.State == BriefcaseState.KingHeld;
                    rec.State = BriefcaseState.Carried;
                    rec.CarrierSteamId = requesterSteamId;
                    _serverCases[i] = rec;
                    SpawnOrUpdateVisual(rec);
                    Ac130NetSync.BroadcastBriefcases(_serverCases);

                    if (wasKingHeld)
                    {
                        string name = Ac130NetSync.GetPlayerName(requesterSteamId);
                        string speech = $"Godspeed, {name}! Rain fire on those beasts!";
                        ShowLocalKingSpeech(speech);
                        Ac130NetSync.BroadcastKingSpeech(speech);
                    }
                    return;
                }
            }
        }

        /// <summary>
        /// Only the current carrier can drop. A point more than 8 m away (squared distance 64) is
        /// replaced with 1.1 m in front of the player, and the yaw is taken as sent.
        /// </summary>
        public void ServerTryDropCarriedCase(int caseId, ulong requesterSteamId, Vector3 requestedPos, float yaw)
        {
            if (!NetworkServer.active) return;

            for (int i = 0; i < _serverCases.Count; i++)
            {
                var rec = _serverCases[i];
                if (rec.Id == caseId && rec.State == BriefcaseState.Carried && rec.CarrierSteamId == requesterSteamId)
                {
                    var player = Ac130DamageResolver.FindPlayerBySteamId(requesterSteamId);
                    if (player != null)
                    {
                        float dist = (requestedPos - player.transform.position).sqrMagnitude;
                        if (dist > 8f * 8f)
                            requestedPos = player.transform.position + player.transform.forward * 1.1f;
                    }

                    rec.State = BriefcaseState.WorldGround;
                    rec.CarrierSteamId = 0;
                    rec.Position = SnapToGround(requestedPos);
                    rec.Yaw = yaw;
                    _serverCases[i] = rec;
                    SpawnOrUpdateVisual(rec);
                    Ac130NetSync.BroadcastBriefcases(_serverCases);
                    return;
                }
            }
        }

        /// <summary>
        /// Refused while a sortie is active. A carried case can be activated only by its carrier,
        /// while cases on the ground or king-held accept any requester.
        /// </summary>
        public void ServerTryActivateCase(int caseId, ulong requesterSteamId)
        {
            if (!NetworkServer.active) return;

            if (Ac130SortieController.Instance != null && Ac130SortieController.Instance.ActiveSortie) return;

            for (int i = 0; i < _serverCases.Count; i++)
            {
                var rec = _serverCases[i];
                if (rec.Id == caseId && (
                    (rec.State == BriefcaseState.Carried && rec.CarrierSteamId == requesterSteamId) ||
                    rec.State == BriefcaseState.WorldGround ||
                    rec.State == BriefcaseState.KingHeld))
                {
                    // The record is consumed and broadcast before the sortie starts, so the same
                    // id cannot start a second one.
                    rec.State = BriefcaseState.Consumed;
                    rec.CarrierSteamId = 0;
                    _serverCases[i] = rec;
                    SpawnOrUpdateVisual(rec);
                    Ac130NetSync.BroadcastBriefcases(_serverCases);

                    // Trigger Server Sortie Controller
                    Ac130SortieController.Instance?.ServerBeginSortie(caseId, requesterSteamId);
                    return;
                }
            }
        }

        /// <summary>
        /// Prefers a random waypoint with a point 1.35 m from it at a random angle, then a random
        /// digging point with up to ±1.1 m scatter, then CompassPosition. Every result is lifted
        /// 0.8 m and snapped.
        /// </summary>
        private static Vector3 FindRoomFloorPosition(DiggingPattern room, System.Random rng)
        {
            Vector3 origin = room.CompassPosition;
            
            if (room.DiggingWaypoint != null && room.DiggingWaypoint.Length > 0)
            {
                var wp = room.DiggingWaypoint[rng.Next(room.DiggingWaypoint.Length)];
                // If the chosen waypoint is null, CompassPosition is used; digging points are not
                // tried then.
                if (wp != null)
                {
                    // Scatter tightly around the waypoint so randomized edges inside
                    // irregular rooms do not become shelves, corners, or over-hangs.
                    float angle = (float)(rng.NextDouble() * Math.PI * 2.0);
                    float dist = 1.35f;
                    origin = wp.transform.position + new Vector3(Mathf.Cos(angle) * dist, 0.8f, Mathf.Sin(angle) * dist);
                }
            }
            else if (room.DiggingPoints != null && room.DiggingPoints.Count > 0)
            {
                var dp = room.DiggingPoints[rng.Next(room.DiggingPoints.Count)];
                if (dp != null)
                {
                    origin = dp.GetDiggerCenter() + new Vector3((float)(rng.NextDouble() - 0.5) * 2.2f, 0.8f, (float)(rng.NextDouble() - 0.5) * 2.2f);
                }
            }

            return SnapToGround(origin);
        }

        /// <summary>
        /// Casts 16 m down from 2.4 m above the origin, so surfaces from 2.4 m above to 13.6 m
        /// below are found. RaycastAll order is not relied on; the nearest kept hit is chosen, e.g.
        /// origin y 10 over a floor at y 9 gives distance 3.4 and y 9.02.
        /// </summary>
        public static Vector3 SnapToGround(Vector3 origin)
        {
            var hits = Physics.RaycastAll(origin + Vector3.up * 2.4f, Vector3.down, 16f, ~0, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                float minDistance = float.MaxValue;
                Vector3 bestPoint = origin;
                bool foundFloor = false;

                for (int i = 0; i < hits.Length; i++)
                {
                    var col = hits[i].collider;
                    if (col == null) continue;
                    // Laptop visuals are named AC130_Briefcase_{id}, so laptops, players, the king
                    // and enemies are never treated as floor.
                    if (col.name.StartsWith("AC130_", StringComparison.Ordinal) ||
                        col.GetComponentInParent<FirstPersonController>() != null ||
                        col.GetComponentInParent<King>() != null ||
                        col.GetComponentInParent<EnemyController>() != null)
                    {
                        continue;
                    }

                    if (hits[i].distance < minDistance)
                    {
                        minDistance = hits[i].distance;
                        bestPoint = hits[i].point;
                        foundFloor = true;
                    }
                }

                if (foundFloor)
                {
                    return bestPoint + Vector3.up * 0.02f;
                }
            }

            // With no usable hit the point is returned unchanged, which can leave it in the air.
            return origin;
        }

        /// <summary>
        /// An existing visual takes every state change, Consumed included, through ApplyRecord; a
        /// new visual is made only for a record that is not Consumed.
        /// </summary>
        private void SpawnOrUpdateVisual(CaseRecord rec)
        {
            if (_spawnedObjects.TryGetValue(rec.Id, out var bc) && bc != null)
            {
                bc.ApplyRecord(rec, false);
                return;
            }

            if (rec.State == BriefcaseState.Consumed) return;

            // The AC130_ prefix is what SnapToGround uses to skip these objects.
            var go = new GameObject($"AC130_Briefcase_{rec.Id}")
            {
                transform = { position = rec.Position, rotation = Quaternion.Euler(0f, rec.Yaw, 0f) }
            };
            var interactable = go.AddComponent<Ac130BriefcaseInteractable>();
            interactable.Init(rec);
            _spawnedObjects[rec.Id] = interactable;
        }

        /// <summary>
        /// Only creates or updates; a visual whose id is missing from the list is left as it is.
        /// </summary>
        public void ClientSyncCases(List<CaseRecord> cases)
        {
            for (int i = 0; i < cases.Count; i++)
            {
                SpawnOrUpdateVisual(cases[i]);
            }
        }

        public void MarkCaseConsumedVisual(int caseId)
        {
            if (_spawnedObjects.TryGetValue(caseId, out var bc) && bc != null)
            {
                // Only Id and State are set; every other field is left at its default.
                var rec = new CaseRecord { Id = caseId, State = BriefcaseState.Consumed };
                bc.ApplyRecord(rec, false); // hide
            }
        }

        /// <summary>
        /// Any exception from the bubble event is swallowed, so a missing listener never breaks the
        /// host's state changes.
        /// </summary>
        public static void ShowLocalKingSpeech(string text)
        {
            try
            {
                if (LevelManager.Instance?.King != null)
                {
                    SpeechEvents.OnShowSpeechBubble?.Invoke(LevelManager.Instance.King.transform, text, 0.022f, 340);
                }
            }
            catch { }
        }

        /// <summary>
        /// Shows a 4.5 s local notification, and does nothing when no notification holder exists.
        /// </summary>
        private static void ShowNotification(string title, string desc)
        {
            if (NotificationHolder.Instance == null) return;
            NotificationHolder.Instance.CreateNotification(new BasicNotification
            {
                Icon = null,
                Title = title,
                Description = desc,
                DisplayTime = 4.5f
            }, true);
        }
    }
}
