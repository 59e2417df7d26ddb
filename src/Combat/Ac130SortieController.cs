/*
 * Runs one gunship sortie at a time on each peer. The server solves an orbit around the level and
 * broadcasts it; StartSortieVisualAndSeat then builds the aircraft from those values, and Update
 * moves it through Inbound, Orbiting and Outbound before cleanup. The calling player's peer plays
 * a laptop animation, then swaps in a Cinemachine seat camera and a thermal post-process volume,
 * saving fog, LOD bias and the equipment-camera mask to restore on exit. Gunner input becomes
 * raycast target points sent as shot requests, which the server checks and rebroadcasts for peers
 * to replay. OnGUI draws the matching overlay.
 */
using Unity.Cinemachine;
using Mirror;
using PSX;
using GaltaRia.Audio;
using GaltaRia.Net;
using GaltaRia.UI;
using GaltaRia.World;
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace GaltaRia.Combat
{
    /// <summary>
    /// Runs a gunship sortie: the orbiting aircraft is shown to everyone, the local gunner gets a
    /// Cinemachine camera and thermal seat view, and the server validates every shot.
    /// </summary>
    public sealed class Ac130SortieController : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake and cleared in OnDestroy only while it still points at this component, so a
        /// later instance's Awake replaces it and an older instance's teardown cannot wipe the
        /// newer one.
        /// </summary>
        public static Ac130SortieController Instance { get; private set; }

        /// <summary>
        /// Outbound counts as inactive here, so the bystander banner in OnGUI disappears once the
        /// aircraft starts flying away.
        /// </summary>
        public bool ActiveSortie => _phase == SortiePhase.Inbound || _phase == SortiePhase.Orbiting;
        public bool IsLocalPlayerInGunnerSeat { get; private set; }
        public bool IsOpeningLaptop { get; private set; }
        /// <summary>
        /// True from the moment the laptop starts opening until the seat is left, covering both
        /// local stages of the sortie.
        /// </summary>
        public bool IsBlockingLocalPlayerBody => IsOpeningLaptop || IsLocalPlayerInGunnerSeat;

        /// <summary>
        /// Normal order is Inactive, then Inbound from StartSortieVisualAndSeat, Orbiting after the
        /// inbound blend, Outbound from EndSortieAll, and back to Inactive when the fly-away ends;
        /// the cleanup and abort methods jump straight to Inactive from any phase.
        /// </summary>
        private enum SortiePhase { Inactive, Inbound, Orbiting, Outbound }

        private SortiePhase _phase = SortiePhase.Inactive;
        /// <summary>
        /// Compared on the server against shot senders and end requests; set from the broadcast
        /// start values on every peer.
        /// </summary>
        private ulong _gunnerSteamId;
        /// <summary>
        /// Placeholder until StartSortieVisualAndSeat looks up the real name; it is shown in
        /// notifications and the bystander banner.
        /// </summary>
        private string _gunnerName = "A Dwarf";

        // Orbit parameters derived from the map layout
        private Vector3 _orbitCenter;
        /// <summary>
        /// Radius and altitude defaults are overwritten at sortie start with the solved orbit.
        /// </summary>
        private float _orbitRadius = 92f;
        private float _orbitAltitude = 68f;
        /// <summary>
        /// Not overwritten at start, so every sortie uses this rate: one lap takes about 2π / 0.145
        /// ≈ 43 seconds.
        /// </summary>
        private float _angularSpeed = 0.145f; // rad/s
        private float _orbitAngle;

        /// <summary>
        /// Seconds for the approach blend and the fly-away fade respectively.
        /// </summary>
        private float _inboundDuration = 2.8f;
        private float _outboundDuration = 4.5f;
        /// <summary>
        /// Reset to zero at each phase change and read only by the Inbound and Outbound branches.
        /// </summary>
        private float _phaseTimer;
        private float _sortieDuration = 90f;
        /// <summary>
        /// Decremented only while Orbiting, so the inbound approach does not eat into gun time; the
        /// exit-key guards compare it with _sortieDuration to measure elapsed orbit time.
        /// </summary>
        private float _sortieRemaining;

        // Gunship visuals
        private GameObject _planeRoot;
        /// <summary>
        /// May be null between sorties; every visual use checks it first.
        /// </summary>
        private Ac130Models.GunshipVisualRefs _planeVis;
        private AudioSource _engineAudio;

        /// <summary>
        /// Set to 1.15 by a howitzer shot and eased back toward zero to slide the visible barrel.
        /// </summary>
        private float _recoil105Offset;
        /// <summary>
        /// Counts down after a shot; the muzzle light is switched off when it crosses zero.
        /// </summary>
        private float _flashTimer;

        // Laptop Initialization items
        private Ac130Models.FpsLaptopRefs _laptopRig;
        /// <summary>
        /// Raw fraction of the laptop animation; it can pass 1 on the last frame, which triggers
        /// the seat entry.
        /// </summary>
        private float _laptopOpenProgress;
        private const float LaptopOpenTotalTime = 1.32f;



        // Gunner Seat items
        private bool _thermalWhot = true;
        /// <summary>
        /// Initial value is replaced from the plugin config each time the seat is entered; toggled
        /// with T and passed to the HUD.
        /// </summary>
        private bool _trackBoxesEnabled = true;
        private bool _zoomedIn;

        /// <summary>
        /// Aim offsets in degrees relative to a camera that looks at the orbit center; yaw is
        /// clamped to ±62 and pitch to −40..36.
        /// </summary>
        private float _aimYawOffset;
        private float _aimPitchOffset;
        /// <summary>
        /// Per-shot recoil adds to these and they decay back to zero each frame in
        /// UpdateLocalGunnerControls.
        /// </summary>
        private float _recoilPitchKick;
        private float _recoilRollKick;
        /// <summary>
        /// Smoothed field of view actually applied to the lens; it chases the weapon and zoom
        /// target.
        /// </summary>
        private float _currentFov = 50f;

        // Cinemachine camera and post-process overrides
        private GameObject _gunnerVCamGo;
        /// <summary>
        /// The seat camera lives on _gunnerVCamGo together with the FLIR light and the gatling
        /// loop, so destroying that object removes all three.
        /// </summary>
        private CinemachineCamera _gunnerVCam;
        private GameObject _thermalVolumeGo;
        /// <summary>
        /// The profile, its three overrides and this volume are created on seat entry and destroyed
        /// on exit.
        /// </summary>
        private Volume _thermalVolume;
        private ColorAdjustments _colorAdj;
        private FilmGrain _filmGrain;
        private Fog _psxFogOverride;
        private Light _flirSensorLight;

        // Weapons states
        private Ac130Weapon _selectedWeapon = Ac130Weapon.Howitzer105mm;
        /// <summary>
        /// Starting at −99 makes the first shot available at once and makes the HUD reload
        /// fractions read full.
        /// </summary>
        private float _lastFire105 = -99f;
        private float _lastFire40 = -99f;
        private float _lastFire25 = -99f;
        /// <summary>
        /// Cooldowns in seconds. Shots are only checked once per frame, so at 60 fps the 0.068 s
        /// gatling cooldown is met every fifth frame (0.083 s), about 12 rounds per second.
        /// </summary>
        private const float Cooldown105 = 3.2f;
        private const float Cooldown40 = 0.34f;
        private const float Cooldown25 = 0.068f;
        /// <summary>
        /// True means no reload sound is pending; a howitzer shot clears it and the seat update
        /// sets it again once the cooldown has passed.
        /// </summary>
        private bool _played105ReloadClunk = true;

        /// <summary>
        /// Gatling heat from 0 to 1. Each round adds 0.022, so about 46 rounds in a row reach 1 and
        /// set the overheat flag.
        /// </summary>
        private float _heat25mm;
        /// <summary>
        /// While set, the gatling cannot fire until heat has fallen to 0.25.
        /// </summary>
        private bool _overheated25mm;
        private AudioSource _gatlingAudioLoop;
        /// <summary>
        /// Previous frame's gatling state, used to detect the start and stop edges that control the
        /// loop sound.
        /// </summary>
        private bool _wasGatlingFiring;

        /// <summary>
        /// Flares are limited to one launch per 5 seconds.
        /// </summary>
        private float _lastFlareTime = -99f;

        // Post process backup states
        private bool _savedRenderFog;
        /// <summary>
        /// Captured on seat entry and written back on exit; the valid flags make the restore happen
        /// once and only after a capture.
        /// </summary>
        private float _savedRenderFogDensity;
        private float _savedRenderFogStart;
        private float _savedRenderFogEnd;
        private float _savedLodBias;
        private bool _savedFogStateValid;
        /// <summary>
        /// The mask can be captured either when the laptop opens or on seat entry;
        /// _savedEquipMaskValid stops the second capture from saving the zero mask set by the
        /// first.
        /// </summary>
        private int _savedEquipMask;
        private bool _savedEquipMaskValid;

        // Hit Confirm Overlays
        private float _hitMarkerAlpha;
        /// <summary>
        /// Kill flag of the latest confirm only; sortie kills accumulate for the HUD counter.
        /// </summary>
        private bool _hitWasKill;
        private int _sortieKills;

        // Server-side fire rate limit
        private float _srvNextAllowedShot;

        private void Awake()
        {
            // The scene-change subscription makes any active scene switch abort the sortie and
            // restore local render state.
            Instance = this;
            SceneManager.activeSceneChanged += OnSceneChanged;
        }

        private void OnDestroy()
        {
            // Unsubscribe first so a scene change during teardown cannot call back into a
            // destroyed component.
            SceneManager.activeSceneChanged -= OnSceneChanged;
            ForceAbortAndSilenceAll();
            if (Instance == this) Instance = null;
        }

        private void OnSceneChanged(Scene oldScene, Scene newScene)
        {
            // Both scene arguments are ignored; any change aborts.
            ForceAbortAndSilenceAll();
        }

        // ==============================================================================
        // Overlay Lock Checks
        // ==============================================================================
        public static bool IsNonGameplayOverlayOpen()
        {
            // Pause menu counts as an overlay; otherwise any input state besides DefaultGameplay
            // and Death does. Without an InputManager only the pause menu is checked. Update and
            // OnGUI both use this to freeze the sortie and hide overlays.
            if (UIPauseMenu.Instance != null && UIPauseMenu.Instance.IsPauseMenuOpen) return true;
            if (InputManager.Instance != null)
            {
                var inputState = InputManager.Instance.CurrentInputState;
                if (inputState != InputManager.InputState.DefaultGameplay && inputState != InputManager.InputState.Death) return true;
            }
            return false;
        }

        // ==============================================================================
        // Dynamic map orbit parameters geometry solving
        // ==============================================================================
        public static void ComputeMapOrbitParameters(out Vector3 center, out float radius, out float altitude)
        {
            // Defaults used when no level is loaded: orbit over the world origin, radius 78,
            // altitude from the config. The altitude is not changed by any branch below.
            center = Vector3.zero;
            radius = 78f;
            altitude = Plugin.Instance.ConfigOrbitAltitude.Value;

            if (LevelManager.Instance == null) return;

            var level = LevelManager.Instance;
            // The mound falls back to the cave entrance when there is no King, and the fortress
            // falls back to the mound, so each position is defined even on sparse levels.
            var moundPos = level.King != null ? level.King.transform.position : level.CaveEntranceWorldPosition;
            var fortressPos = level.Wall != null ? level.Wall.transform.position : moundPos;
            var caveEntrance = level.CaveEntranceWorldPosition;

            if (level.MineType == MineType.BossGoldMine)
            {
                // Boss mines orbit the midpoint between mound and fortress on a tighter circle.
                center = Vector3.Lerp(moundPos, fortressPos, 0.5f);
                radius = 74f;
            }
            else
            {
                // Standard mines: shift the center behind the fortress, away from the cave entrance
                Vector3 backward = fortressPos - caveEntrance;
                // Flatten so the center stays level. Example: fortress at (10,0,0) and cave at
                // (0,0,0) give backward (1,0,0) and a center at (32,·,0).
                backward.y = 0f;
                // Positions within one unit horizontally would give a near-zero vector that cannot
                // be normalized usefully, so +X is used instead.
                if (backward.sqrMagnitude < 1f) backward = Vector3.right;
                else backward.Normalize();

                center = fortressPos + backward * 22f;
                // The center sits at the higher of the two landmarks so the orbit altitude is
                // measured from the higher ground.
                center.y = Mathf.Max(moundPos.y, fortressPos.y);
                radius = 80f;
            }

            // Pull the center toward the centroid of the enemy spawn zones
            var zones = UnityEngine.Object.FindObjectsByType<EnemySpawnZone>(FindObjectsSortMode.None);
            // The running center is counted as one sample, so null zones cannot cause a division
            // by zero. Example: center (0,5,0) and one zone at (10,0,0) give centroid (5,2.5,0);
            // the horizontal 28% lerp moves the center to (1.4,5,0).
            if (zones.Length > 0)
            {
                var centroid = center;
                int cnt = 1;
                foreach (var z in zones)
                {
                    if (z != null)
                    {
                        centroid += z.transform.position;
                        cnt++;
                    }
                }
                centroid /= cnt;
                center = Vector3.Lerp(center, new Vector3(centroid.x, center.y, centroid.z), 0.28f);
            }

            if (level.Terrain != null)
            {
                // Terrain height is local, so the terrain's world Y is added. The center is only
                // raised, never lowered, so the orbit never starts below the ground under it.
                float terrainElevation = level.Terrain.SampleHeight(center) + level.Terrain.transform.position.y;
                if (terrainElevation > center.y)
                {
                    center.y = terrainElevation;
                }
            }
        }

        // ==============================================================================
        // Server-driven Sortie Initializers
        // ==============================================================================
        public void ServerBeginSortie(int caseId, ulong gunnerSteamId)
        {
            // Only a server starts sorties. The duration is clamped to 15–300 seconds and a random
            // start angle is drawn once so every peer places the aircraft identically. caseId is
            // only passed on in the broadcast.
            if (!NetworkServer.active) return;

            ComputeMapOrbitParameters(out var center, out var radius, out var altitude);

            var durationConfig = Mathf.Clamp(Plugin.Instance.ConfigSortieDuration.Value, 15f, 300f);
            var randomStart = UnityEngine.Random.Range(0f, Mathf.PI * 2f);

            Ac130NetSync.BroadcastSortieStart(caseId, gunnerSteamId, center, radius, altitude, durationConfig, randomStart);
            // The server runs the same setup itself with the same values it broadcast.
            StartSortieVisualAndSeat(gunnerSteamId, center, radius, altitude, durationConfig, randomStart);
        }

        /// <summary>
        /// Builds the sortie on one peer from broadcast values. It tears down any previous sortie
        /// first, so a repeated start replaces rather than stacks aircraft and seat objects.
        /// </summary>
        public void StartSortieVisualAndSeat(ulong gunnerSteamId, Vector3 center, float radius, float altitude, float duration, float startAngle)
        {
            CleanupEverything();

            Ac130Audio.EnsureBuilt();

            _gunnerSteamId = gunnerSteamId;
            _gunnerName = Ac130NetSync.GetPlayerName(gunnerSteamId);

            _orbitCenter = center;
            _orbitRadius = radius;
            _orbitAltitude = altitude;
            _sortieDuration = duration;
            _sortieRemaining = duration;
            _orbitAngle = startAngle;

            _phase = SortiePhase.Inbound;
            _phaseTimer = 0f;

            _selectedWeapon = Ac130Weapon.Howitzer105mm;
            _aimYawOffset = 0f;
            _aimPitchOffset = 0f;
            _heat25mm = 0f;
            _overheated25mm = false;
            _sortieKills = 0;
            _lastFire105 = -99f;
            _lastFire40 = -99f;
            _lastFire25 = -99f;
            _played105ReloadClunk = true;

            // Only the server writes invulnerability. The window is duration plus 8 seconds, e.g.
            // 98 s for a 90 s sortie, which outlasts the 2.8 s inbound and 4.5 s outbound phases
            // added to the orbit time.
            if (NetworkServer.active)
            {
                var gunnerPlayer = Ac130DamageResolver.FindPlayerBySteamId(gunnerSteamId);
                if (gunnerPlayer != null && gunnerPlayer.PlayerStats != null)
                {
                    gunnerPlayer.PlayerStats.NetworksyncInvulnerabilityEndTime = Time.time + duration + 8.0f;
                }
            }

            SpawnSkyGunship();

            ShowSortieNotification(_gunnerName + " called in IRONSPECTRE AC-130!", $"Enemy AC-130 above?! Friendly gunship on station for {Mathf.RoundToInt(duration)}s!");
            Ac130Audio.Play2D(Ac130Audio.RadioBeep, 0.75f, 1f);

            // Only the caller's peer opens the laptop; others just see the aircraft and banner.
            if (gunnerSteamId == Ac130NetSync.GetOwnSteamId())
            {
                BeginLocalLaptopSequence();
            }
        }

        /// <summary>
        /// The engine source is mostly 3D with linear falloff between 45 and 360 units, so players
        /// far from the orbit hear it fade rather than cut. The final call uses the default blend
        /// of 1, so the aircraft appears on the orbit until the first Inbound tick moves it back
        /// onto the approach path.
        /// </summary>
        private void SpawnSkyGunship()
        {
            _planeRoot = new GameObject("AC130_Ironspectre_Gunship");
            _planeVis = Ac130Models.BuildGunshipAirframe(_planeRoot.transform);

            _engineAudio = _planeRoot.AddComponent<AudioSource>();
            _engineAudio.clip = Ac130Audio.TurbopropLoop;
            _engineAudio.loop = true;
            _engineAudio.spatialBlend = 0.78f;
            _engineAudio.rolloffMode = AudioRolloffMode.Linear;
            _engineAudio.minDistance = 45f;
            _engineAudio.maxDistance = 360f;
            _engineAudio.volume = 0.58f;
            _engineAudio.Play();

            UpdateGunshipTransform(0f);
        }

        // ==============================================================================
        // LAPTOP INITIALIZATION (LOCAL ONLY) - show the laptop before entering the seat
        // ==============================================================================
        private void BeginLocalLaptopSequence()
        {
            // Without a main camera there is nothing to attach the laptop to, so the seat is
            // entered immediately.
            if (CameraManager.Instance == null || CameraManager.Instance.MainCamera == null)
            {
                EnterGunnerSeat();
                return;
            }

            IsOpeningLaptop = true;
            _laptopOpenProgress = 0f;

            // Mute the equipment camera to hide the normal gun mesh
            if (CameraManager.Instance.EquipmentCamera != null)
            {
                // The mask is saved here so EnterGunnerSeat can see it is already valid and does
                // not save the zero mask set on the next line.
                _savedEquipMask = CameraManager.Instance.EquipmentCamera.cullingMask;
                _savedEquipMaskValid = true;
                CameraManager.Instance.EquipmentCamera.cullingMask = 0;
            }

            // Build the FPS viewmodel rig attached directly to the main camera
            _laptopRig = Ac130Models.BuildFpsLaptopRig(CameraManager.Instance.MainCamera.transform);

            // Initial state: closed
            _laptopRig.LidPivot.localEulerAngles = Vector3.zero;
            // The lid starts closed and UpdateLaptopOpening animates it from Update until progress
            // reaches 1.
            Ac130Audio.Play2D(Ac130Audio.CaseLatchOpen, 0.9f, 1f);
            Ac130Audio.Play2D(Ac130Audio.ModemHandshake, 0.65f, 1f);
        }

        /// <summary>
        /// Reached either from the finished laptop animation or directly when no main camera
        /// exists. It destroys the laptop rig, saves render settings, then builds the seat camera,
        /// light, gatling loop and thermal volume.
        /// </summary>
        private void EnterGunnerSeat()
        {
            IsOpeningLaptop = false;

            // Clean up laptop view assets
            if (_laptopRig?.Root != null)
            {
                Destroy(_laptopRig.Root);
                _laptopRig = null;
            }

            IsLocalPlayerInGunnerSeat = true;
            _thermalWhot = true;
            _zoomedIn = false;
            _trackBoxesEnabled = Plugin.Instance.ConfigDefaultTrackBoxes.Value;
            _currentFov = 52f;
            _aimYawOffset = 0f;
            _aimPitchOffset = 0f;

            _wasGatlingFiring = false;

            // Cache states
            _savedRenderFog = RenderSettings.fog;
            // ExitLocalGunnerSeat writes these back; while seated, Update turns fog off every
            // frame.
            _savedRenderFogDensity = RenderSettings.fogDensity;
            _savedRenderFogStart = RenderSettings.fogStartDistance;
            _savedRenderFogEnd = RenderSettings.fogEndDistance;
            _savedLodBias = QualitySettings.lodBias;
            _savedFogStateValid = true;

            // LOD bias is raised to at least 4 for the long view from altitude: a saved 1 becomes
            // 4, a saved 5 stays 5.
            QualitySettings.lodBias = Mathf.Max(_savedLodBias, 4f);

            if (CameraManager.Instance != null)
            {
                // Only captured here when the laptop step did not run or found no equipment
                // camera.
                if (!_savedEquipMaskValid && CameraManager.Instance.EquipmentCamera != null)
                {
                    _savedEquipMask = CameraManager.Instance.EquipmentCamera.cullingMask;
                    _savedEquipMaskValid = true;
                }

                if (CameraManager.Instance.EquipmentCamera != null)
                {
                    CameraManager.Instance.EquipmentCamera.cullingMask = 0;
                }

                if (GameManager.Instance?.LocalPlayer?.PlayerAnimator != null)
                {
                    // The mesh toggle is reversed on exit, but only for a local player who is
                    // still alive.
                    GameManager.Instance.LocalPlayer.PlayerAnimator.ShowPlayerMesh(true);
                }
            }

            // Build a Cinemachine camera overriding the main gameplay camera view
            _gunnerVCamGo = new GameObject("AC130_GunnerCinemachineCam");
            // Priority 500 makes Cinemachine choose this camera over lower-priority ones for as
            // long as it exists.
            _gunnerVCam = _gunnerVCamGo.AddComponent<CinemachineCamera>();
            _gunnerVCam.Priority = 500;
            // Lens is a struct, so it is copied, edited and assigned back; the same pattern is
            // used each frame when the FOV changes.
            var lens = _gunnerVCam.Lens;
            lens.FieldOfView = _currentFov;
            lens.NearClipPlane = 0.5f;
            lens.FarClipPlane = 2200f;
            _gunnerVCam.Lens = lens;

            // Directional illuminator attached to the gunner camera
            var flirGo = new GameObject("AC130_FLIRIlluminator");
            // Parented to the camera so the directional light turns with the aim.
            flirGo.transform.SetParent(_gunnerVCamGo.transform, false);
            _flirSensorLight = flirGo.AddComponent<Light>();
            _flirSensorLight.type = LightType.Directional;
            _flirSensorLight.color = Color.white;
            _flirSensorLight.intensity = 0.85f;
            _flirSensorLight.shadows = LightShadows.None;

            // 2D gatling loop on the gunner camera
            _gatlingAudioLoop = _gunnerVCamGo.AddComponent<AudioSource>();
            // A non-spatial loop on the camera object; it is started and stopped on firing edges
            // in UpdateLocalGunnerControls.
            _gatlingAudioLoop.clip = Ac130Audio.GatlingLoop;
            _gatlingAudioLoop.loop = true;
            _gatlingAudioLoop.spatialBlend = 0f;
            _gatlingAudioLoop.volume = 0.72f;
            _gatlingAudioLoop.playOnAwake = false;

            // Global post-process volume with PSX fog, color adjustments and film grain
            _thermalVolumeGo = new GameObject("AC130_ThermalPostVolume");
            // A global volume with priority 9999 and full weight so its overrides win over the
            // level's own volumes.
            _thermalVolume = _thermalVolumeGo.AddComponent<Volume>();
            _thermalVolume.isGlobal = true;
            _thermalVolume.priority = 9999f;
            _thermalVolume.weight = 1f;

            // The profile is created at runtime with HideAndDontSave, so it survives scene unloads
            // and is destroyed explicitly in ExitLocalGunnerSeat.
            var profile = ScriptableObject.CreateInstance<VolumeProfile>();
            profile.hideFlags = HideFlags.HideAndDontSave;

            _colorAdj = profile.Add<ColorAdjustments>(overrides: true);
            _filmGrain = profile.Add<FilmGrain>(overrides: true);
            // These three override references are kept so ApplyThermalPostSettings can rewrite
            // them when the palette is toggled.
            _psxFogOverride = profile.Add<Fog>(overrides: true);

            _thermalVolume.sharedProfile = profile;

            ApplyThermalPostSettings();

            Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.8f, 1f);
        }

        /// <summary>
        /// Called on seat entry and on each F press. It pushes the fog out toward the 2200 far clip
        /// and switches between two color palettes according to _thermalWhot.
        /// </summary>
        private void ApplyThermalPostSettings()
        {
            if (_psxFogOverride != null)
            {
                _psxFogOverride.active = true;
                _psxFogOverride.fogDensity.overrideState = true;
                // Density 0, a near distance of 900 and no noise leave the fog effectively off
                // within normal firing range.
                _psxFogOverride.fogDensity.value = 0f;
                _psxFogOverride.fogDistance.overrideState = true;
                _psxFogOverride.fogDistance.value = 2000f;
                _psxFogOverride.fogNear.overrideState = true;
                _psxFogOverride.fogNear.value = 900f;
                _psxFogOverride.fogFar.overrideState = true;
                _psxFogOverride.fogFar.value = 2200f;
                _psxFogOverride.fogThinning.overrideState = true;
                _psxFogOverride.fogThinning.value = 1000f;
                _psxFogOverride.noiseStrength.overrideState = true;
                _psxFogOverride.noiseStrength.value = 0f;
            }

            if (_colorAdj != null)
            {
                _colorAdj.active = true;
                _colorAdj.saturation.overrideState = true;
                _colorAdj.contrast.overrideState = true;
                _colorAdj.postExposure.overrideState = true;
                _colorAdj.colorFilter.overrideState = true;

                // Both palettes desaturate heavily; they differ mainly in the color filter,
                // near-neutral for white-hot and green-tinted otherwise.
                if (_thermalWhot)
                {
                    // White-hot grayscale palette
                    _colorAdj.saturation.value = -96f;
                    _colorAdj.contrast.value = 42f;
                    _colorAdj.postExposure.value = 0.45f;
                    _colorAdj.colorFilter.value = new Color(0.92f, 0.98f, 0.96f, 1f);
                }
                else
                {
                    // Green thermal palette
                    _colorAdj.saturation.value = -85f;
                    _colorAdj.contrast.value = 52f;
                    _colorAdj.postExposure.value = 0.30f;
                    _colorAdj.colorFilter.value = new Color(0.52f, 1f, 0.66f, 1f);
                }
            }

            if (_filmGrain != null)
            {
                _filmGrain.active = true;
                _filmGrain.type.overrideState = true;
                // A fixed fine grain, the same for both palettes.
                _filmGrain.type.value = FilmGrainLookup.Thin1;
                _filmGrain.intensity.overrideState = true;
                _filmGrain.intensity.value = 0.24f;
            }
        }

        /// <summary>
        /// Safe to call repeatedly: it returns at once unless the laptop or seat is active. Audio
        /// is stopped before the camera object that owns it is destroyed, and the profile is
        /// destroyed before its volume object.
        /// </summary>
        private void ExitLocalGunnerSeat()
        {
            if (!IsLocalPlayerInGunnerSeat && !IsOpeningLaptop) return;

            IsOpeningLaptop = false;
            IsLocalPlayerInGunnerSeat = false;

            if (_gatlingAudioLoop != null && _gatlingAudioLoop.isPlaying)
            {
                _gatlingAudioLoop.Stop();
            }
            _wasGatlingFiring = false;

            if (_laptopRig?.Root != null)
            {
                Destroy(_laptopRig.Root);
                _laptopRig = null;
            }

            if (_gunnerVCamGo != null)
            {
                Destroy(_gunnerVCamGo);
                _gunnerVCamGo = null;
                _gunnerVCam = null;
                _flirSensorLight = null;
                _gatlingAudioLoop = null;
            }

            if (_thermalVolumeGo != null)
            {
                if (_thermalVolume != null && _thermalVolume.sharedProfile != null)
                {
                    Destroy(_thermalVolume.sharedProfile);
                }
                Destroy(_thermalVolumeGo);
                _thermalVolumeGo = null;
                _thermalVolume = null;
                _colorAdj = null;
                _filmGrain = null;
                _psxFogOverride = null;
            }

            // Render settings are restored only if EnterGunnerSeat captured them; an exit during
            // the laptop stage skips this.
            if (_savedFogStateValid)
            {
                RenderSettings.fog = _savedRenderFog;
                RenderSettings.fogDensity = _savedRenderFogDensity;
                RenderSettings.fogStartDistance = _savedRenderFogStart;
                RenderSettings.fogEndDistance = _savedRenderFogEnd;
                QualitySettings.lodBias = _savedLodBias;
                _savedFogStateValid = false;
            }

            if (CameraManager.Instance != null)
            {
                // The valid flag is cleared even without an equipment camera, so a stale mask is
                // not reused by the next sortie.
                if (_savedEquipMaskValid && CameraManager.Instance.EquipmentCamera != null)
                {
                    CameraManager.Instance.EquipmentCamera.cullingMask = _savedEquipMask;
                }
                _savedEquipMaskValid = false;

                // The player mesh is hidden again only for a living local player.
                if (GameManager.Instance?.LocalPlayer != null && !GameManager.Instance.LocalPlayer.PlayerStats.isDead)
                {
                    GameManager.Instance.LocalPlayer.PlayerAnimator?.ShowPlayerMesh(false);
                }
            }
        }

        // ==============================================================================
        // Termination Flows
        // ==============================================================================
        public void ServerEndSortie(ulong requesterSteamId, bool forced)
        {
            // Ignored on clients and between sorties. An unforced end is accepted only from the
            // gunner, while a forced end, used by the server timer, skips the check.
            if (!NetworkServer.active || _phase == SortiePhase.Inactive) return;
            if (!forced && requesterSteamId != _gunnerSteamId) return;

            var gunnerPlayer = Ac130DamageResolver.FindPlayerBySteamId(_gunnerSteamId);
            if (gunnerPlayer != null && gunnerPlayer.PlayerStats != null)
            {
                // Shortens the start-time invulnerability to 3 seconds from now.
                gunnerPlayer.PlayerStats.NetworksyncInvulnerabilityEndTime = Time.time + 3.0f;
            }

            // An unforced end removes the aircraft at once on every peer, while a forced end runs
            // EndSortieAll so the aircraft flies away.
            bool silentRTB = !forced;
            Ac130NetSync.BroadcastSortieEnd(silentRTB);

            if (silentRTB) CleanupImmediateAndStopPlaneSounds();
            else EndSortieAll();
        }

        public void CleanupImmediateAndStopPlaneSounds()
        {
            // Captured before ExitLocalGunnerSeat clears the flags, so the closing beep plays only
            // on the gunner's peer.
            bool wasGunner = IsLocalPlayerInGunnerSeat || IsOpeningLaptop;
            ExitLocalGunnerSeat();

            if (_engineAudio != null)
            {
                _engineAudio.Stop();
                _engineAudio = null;
            }

            if (_planeRoot != null)
            {
                Destroy(_planeRoot);
                _planeRoot = null;
                _planeVis = null;
            }

            // Skips Outbound entirely; in-flight shells and non-cabin sounds are left running,
            // unlike ForceAbortAndSilenceAll.
            _phase = SortiePhase.Inactive;
            Ac130Audio.StopCabin2DSounds();

            if (wasGunner)
            {
                Ac130Audio.Play2D(Ac130Audio.RadioBeep, 0.55f, 1f);
            }
        }

        /// <summary>
        /// The harshest teardown, used on scene changes, destruction and lost game state: it also
        /// clears all shells and stops all active sounds, and plays no closing beep.
        /// </summary>
        public void ForceAbortAndSilenceAll()
        {
            ExitLocalGunnerSeat();

            if (_engineAudio != null)
            {
                _engineAudio.Stop();
                _engineAudio = null;
            }

            if (_planeRoot != null)
            {
                Destroy(_planeRoot);
                _planeRoot = null;
                _planeVis = null;
            }

            _phase = SortiePhase.Inactive;
            Ac130ShellSystem.Instance?.ClearAllImmediate();
            Ac130Audio.StopAllActiveSounds();
        }

        /// <summary>
        /// Used for the timed end. The seat is left at once, but the aircraft keeps flying: only
        /// from Inbound or Orbiting does it fire flares, switch to Outbound and notify; in other
        /// phases only the seat and cabin sounds are cleared.
        /// </summary>
        public void EndSortieAll()
        {
            bool wasGunner = IsLocalPlayerInGunnerSeat || IsOpeningLaptop;
            ExitLocalGunnerSeat();

            Ac130Audio.StopCabin2DSounds();

            if (wasGunner)
            {
                Ac130Audio.Play2D(Ac130Audio.RadioBeep, 0.55f, 1f);
            }

            if (_phase == SortiePhase.Inbound || _phase == SortiePhase.Orbiting)
            {
                if (_planeRoot != null && Ac130ShellSystem.Instance != null)
                {
                    Ac130ShellSystem.Instance.SpawnAngelFlares(_planeRoot.transform.position, _planeRoot.transform.right, _planeRoot.transform.forward);
                }

                _phase = SortiePhase.Outbound;
                _phaseTimer = 0f;
                ShowSortieNotification("IRONSPECTRE AC-130 RTB", "Bingo fuel — gunship returning to base.");
            }
        }

        /// <summary>
        /// Same teardown as CleanupImmediateAndStopPlaneSounds; used at sortie start and at the end
        /// of the fly-away.
        /// </summary>
        private void CleanupEverything()
        {
            CleanupImmediateAndStopPlaneSounds();
        }

        // ==============================================================================
        // Tick Cycle Pipeline
        // ==============================================================================
        private void Update()
        {
            // Checks run in order: leaving the game scene or networking, building or scene-load
            // states, a vanished gunner on the server, then pause. Only after these does the
            // sortie advance.
            if (_phase == SortiePhase.Inactive) return;

            if (GameManager.Instance == null || GameManager.Instance.SceneType != GameSceneType.Game || (!NetworkClient.active && !NetworkServer.active))
            {
                ForceAbortAndSilenceAll();
                return;
            }

            if (InputManager.Instance != null)
            {
                var inputState = InputManager.Instance.CurrentInputState;
                if (inputState == InputManager.InputState.Building || inputState == InputManager.InputState.SceneLoad)
                {
                    ForceAbortAndSilenceAll();
                    return;
                }
            }

            if (NetworkServer.active)
            {
                // If the gunner is no longer found during Inbound or Orbiting, the server ends the
                // sortie silently, passing the gunner's own id so the unforced check accepts it.
                if ((_phase == SortiePhase.Inbound || _phase == SortiePhase.Orbiting) &&
                    Ac130DamageResolver.FindPlayerBySteamId(_gunnerSteamId) == null)
                {
                    ServerEndSortie(_gunnerSteamId, false);
                    return;
                }
            }

            // A zero delta time also counts as paused. While paused nothing advances, including
            // the sortie timer, and the engine is muted, but the E key can still leave the seat
            // once more than 0.5 s of orbit time has passed.
            bool isPaused = IsNonGameplayOverlayOpen() || Time.deltaTime <= 0f;
            if (isPaused)
            {
                if (_gatlingAudioLoop != null && _gatlingAudioLoop.isPlaying) _gatlingAudioLoop.Stop();
                _wasGatlingFiring = false;
                if (_engineAudio != null) _engineAudio.volume = 0f;

                if (IsLocalPlayerInGunnerSeat && Keyboard.current != null && Keyboard.current.eKey.wasPressedThisFrame && (_sortieDuration - _sortieRemaining) > 0.5f)
                {
                    Ac130NetSync.RequestEarlyExit();
                }
                return;
            }

            // Restores engine volume after a pause. The 0.58 set at spawn is below 0.80, so the
            // first unpaused frame also raises it to 0.85; Outbound is excluded because its fade
            // controls the volume.
            if (_engineAudio != null && _phase != SortiePhase.Outbound && _engineAudio.volume < 0.80f)
            {
                _engineAudio.volume = 0.85f;
            }

            float dt = Time.deltaTime;

            if (IsOpeningLaptop)
            {
                UpdateLaptopOpening(dt);
            }

            UpdateGunshipFlight(dt);

            if (IsLocalPlayerInGunnerSeat)
            {
                // Fog is forced off every frame, so nothing else can turn it back on while seated.
                RenderSettings.fog = false;
                RenderSettings.fogDensity = 0f;

                // A missing or dead local player requests an exit instead of running the controls.
                if (GameManager.Instance?.LocalPlayer == null || GameManager.Instance.LocalPlayer.PlayerStats.isDead)
                {
                    Ac130NetSync.RequestEarlyExit();
                    return;
                }

                UpdateLocalGunnerControls(dt);
            }

            if (_hitMarkerAlpha > 0f)
            {
                // The hit marker fades at 3.4 per second, about 0.29 s from full to clear.
                _hitMarkerAlpha = Mathf.Max(0f, _hitMarkerAlpha - dt * 3.4f);
            }
        }

        /// <summary>
        /// Advances the laptop animation by real frame time over 1.32 s and enters the seat on the
        /// frame raw progress reaches 1. The lid, hand and scan bar are all driven by the clamped
        /// progress.
        /// </summary>
        private void UpdateLaptopOpening(float dt)
        {
            _laptopOpenProgress += dt / LaptopOpenTotalTime;
            float progress = Mathf.Clamp01(_laptopOpenProgress);

            if (_laptopRig != null)
            {
                // Flip the lid up with an eased SmoothStep
                float liftT = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(progress / 0.62f));
                // The lid finishes its 102° swing at 62% progress, about 0.82 s in, with eased
                // start and finish.
                _laptopRig.LidPivot.localEulerAngles = new Vector3(liftT * 102f, 0f, 0f);

                // Keyboard tap animation (right hand) during boot-up
                if (progress < 0.55f)
                {
                    // Over the first 55% the hand rises on a quarter sine; after that it bobs once
                    // over the remaining 45%.
                    float tapT = progress / 0.55f;
                    _laptopRig.RightHand.localPosition = Vector3.Lerp(
                        new Vector3(0.14f, 0.05f, 0.08f),
                        new Vector3(0.16f, 0.16f, 0.05f),
                        Mathf.Sin(tapT * Mathf.PI * 0.5f)
                    );
                }
                else
                {
                    // Idle rest
                    float restT = (progress - 0.55f) / 0.45f;
                    // Example: a quarter of the rest stage gives 0.032 − 0.012 = 0.020.
                    float idleBob = 0.032f - Mathf.Sin(restT * Mathf.PI * 2f) * 0.012f;
                    _laptopRig.RightHand.localPosition = new Vector3(0.11f, idleBob, 0.04f);
                }

                // Sweep the scan bar across the screen
                if (_laptopRig.ScreenScanBar != null)
                {
                    // Sawtooth that sweeps the bar three times over the animation; progress 0.5
                    // gives 1.5 mod 1 = 0.5 and a position of −0.14.
                    float scanPos = Mathf.Lerp(-0.22f, -0.06f, (progress * 3f) % 1f);
                    _laptopRig.ScreenScanBar.transform.localPosition = new Vector3(0f, -0.005f, scanPos);
                }
            }

            // Laptop open, enter the gunner seat
            if (_laptopOpenProgress >= 1.0f)
            {
                // EnterGunnerSeat clears IsOpeningLaptop, so this runs once.
                EnterGunnerSeat();
            }
        }

        private void UpdateGunshipFlight(float dt)
        {
            if (_planeRoot == null || _planeVis == null) return;

            // Spin visual propellers
            for (int i = 0; i < _planeVis.Propellers.Length; i++)
            {
                if (_planeVis.Propellers[i] != null)
                {
                    // Propellers spin at 1650° per second around their local Z.
                    _planeVis.Propellers[i].Rotate(0f, 0f, 1650f * dt, Space.Self);
                }
            }

            // Recoil animation for the howitzer barrel
            if (_recoil105Offset > 0.001f)
            {
                // Exponential ease toward the barrel's rest position (−1.95, −0.6, −4.4); below
                // 0.001 updates stop and the barrel stays within a hair of rest.
                _recoil105Offset = Mathf.Lerp(_recoil105Offset, 0f, dt * 6.5f);
                _planeVis.Barrel105mm.localPosition = new Vector3(-1.95f + _recoil105Offset * 0.65f, -0.6f + _recoil105Offset * 0.2f, -4.4f);
            }

            if (_flashTimer > 0f)
            {
                _flashTimer -= dt;
                if (_flashTimer <= 0f)
                {
                    _planeVis.MuzzleFlashLight.intensity = 0f;
                }
            }

            if (_phase == SortiePhase.Inbound)
            {
                _phaseTimer += dt;
                // Inbound reaches the orbit after 2.8 s, then switches to Orbiting and releases
                // flares.
                float t = Mathf.Clamp01(_phaseTimer / _inboundDuration);
                UpdateGunshipTransform(dt, t);

                if (t >= 1f)
                {
                    _phase = SortiePhase.Orbiting;
                    _phaseTimer = 0f;
                    if (Ac130ShellSystem.Instance != null)
                    {
                        Ac130ShellSystem.Instance.SpawnAngelFlares(_planeRoot.transform.position, _planeRoot.transform.right, _planeRoot.transform.forward);
                    }
                }
            }
            else if (_phase == SortiePhase.Orbiting)
            {
                // Every peer counts down, but only the server ends the sortie; clients keep
                // orbiting until the end broadcast arrives.
                _sortieRemaining -= dt;
                UpdateGunshipTransform(dt, 1f);

                if (NetworkServer.active && _sortieRemaining <= 0f)
                {
                    ServerEndSortie(_gunnerSteamId, true);
                }
            }
            else if (_phase == SortiePhase.Outbound)
            {
                _phaseTimer += dt;
                float t = Mathf.Clamp01(_phaseTimer / _outboundDuration);

                // The fly-away climbs along the current heading at 62 units/s forward and 16 up,
                // easing the nose upward; the orbit angle no longer advances.
                _planeRoot.transform.position += (_planeRoot.transform.forward * 62f + Vector3.up * 16f) * dt;
                var targetRot = Quaternion.LookRotation((_planeRoot.transform.forward + Vector3.up * 0.22f).normalized, Vector3.up);
                _planeRoot.transform.rotation = Quaternion.Slerp(_planeRoot.transform.rotation, targetRot, dt * 2.2f);

                if (_engineAudio != null)
                {
                    // The engine fades from 0.58 to silence over 4.5 s, whatever volume it had
                    // before; at the end everything is cleaned up.
                    _engineAudio.volume = Mathf.Lerp(0.58f, 0f, t);
                }

                if (t >= 1f)
                {
                    CleanupEverything();
                }
            }
        }

        /// <summary>
        /// Places the aircraft on the orbit circle at the advanced angle, facing along the
        /// direction of increasing angle. inboundBlend below 1 slides it in from an approach point
        /// that moves with the orbit point.
        /// </summary>
        private void UpdateGunshipTransform(float dt, float inboundBlend = 1f)
        {
            if (_planeRoot == null) return;

            _orbitAngle += _angularSpeed * dt;

            var orbitPoint = _orbitCenter + new Vector3(
                Mathf.Cos(_orbitAngle) * _orbitRadius,
                _orbitAltitude,
                Mathf.Sin(_orbitAngle) * _orbitRadius);

            // The derivative of (cos, sin), already unit length, so the aircraft flies along its
            // direction of travel.
            var orbitTangent = new Vector3(-Mathf.Sin(_orbitAngle), 0f, Mathf.Cos(_orbitAngle)).normalized;

            if (inboundBlend < 0.999f)
            {
                // Ease-out curve: blend 0.5 gives 1 − 0.5^2.4 ≈ 0.81, so most of the 135-unit
                // approach is covered early. Bank grows from 6° to the orbit's 28°.
                float eased = 1f - Mathf.Pow(1f - inboundBlend, 2.4f);
                var inboundStart = orbitPoint - orbitTangent * 135f + Vector3.up * 26f;
                _planeRoot.transform.position = Vector3.Lerp(inboundStart, orbitPoint, eased);

                float bankInbound = Mathf.Lerp(6f, 28f, eased);
                _planeRoot.transform.rotation = Quaternion.LookRotation(orbitTangent, Vector3.up) * Quaternion.Euler(0f, 0f, bankInbound);
            }
            else
            {
                _planeRoot.transform.position = orbitPoint;
                // In orbit the aircraft banks 28° into the turn with a slight ±1.4° wobble.
                float idleBank = Mathf.Sin(Time.time * 1.3f) * 1.4f;
                _planeRoot.transform.rotation = Quaternion.LookRotation(orbitTangent, Vector3.up) * Quaternion.Euler(0f, 0f, 28f + idleBank);
            }
        }

        /// <summary>
        /// Local gunner input and camera pose for one frame. Fire requests go through
        /// FireFromGunnerTurret; heat, recoil, FOV and the gatling loop are updated even while the
        /// pause menu blocks input.
        /// </summary>
        private void UpdateLocalGunnerControls(float dt)
        {
            if (_planeRoot == null || _gunnerVCam == null) return;

            bool isMenuOpen = UIPauseMenu.Instance != null && UIPauseMenu.Instance.IsPauseMenuOpen;

            var kb = Keyboard.current;
            var mouse = Mouse.current;

            // Plays the reload sound once per howitzer shot, on the first frame its cooldown has
            // elapsed.
            if (!_played105ReloadClunk && Time.time - _lastFire105 >= Cooldown105)
            {
                _played105ReloadClunk = true;
                Ac130Audio.Play2D(Ac130Audio.HowitzerReloadClunk, 0.85f, 1f);
            }

            bool firedGatlingThisFrame = false;

            if (!isMenuOpen)
            {
                // Exit keyboard seat shortcut
                if (kb != null && kb.eKey.wasPressedThisFrame)
                {
                    // Exit needs more than 0.6 s of orbit time, which keeps an early key press
                    // from ending the sortie; the rest of the frame is skipped once the request is
                    // sent.
                    if ((_sortieDuration - _sortieRemaining) > 0.6f)
                    {
                        Ac130NetSync.RequestEarlyExit();
                        return;
                    }
                }

                // Keyboard bindings for weapons, thermal mode, track boxes and flares
                if (kb != null)
                {
                    // Q and scroll cast the selected weapon to a byte and wrap modulo 3, so the
                    // cycle covers values 0 to 2; adding 2 steps back one place.
                    if (kb.digit1Key.wasPressedThisFrame) SelectWeapon(Ac130Weapon.Howitzer105mm);
                    else if (kb.digit2Key.wasPressedThisFrame) SelectWeapon(Ac130Weapon.Bofors40mm);
                    else if (kb.digit3Key.wasPressedThisFrame) SelectWeapon(Ac130Weapon.Gatling25mm);
                    else if (kb.qKey.wasPressedThisFrame)
                    {
                        // cycle to the next weapon
                        SelectWeapon((Ac130Weapon)(((byte)_selectedWeapon + 1) % 3));
                    }

                    if (kb.fKey.wasPressedThisFrame)
                    {
                        _thermalWhot = !_thermalWhot;
                        ApplyThermalPostSettings();
                        Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.72f, 1.15f);
                    }

                    if (kb.tKey.wasPressedThisFrame)
                    {
                        _trackBoxesEnabled = !_trackBoxesEnabled;
                        Ac130Audio.Play2D(Ac130Audio.LockBeep, 0.75f, _trackBoxesEnabled ? 1.12f : 0.85f);
                    }

                    if (kb.gKey.wasPressedThisFrame)
                    {
                        // Flares are limited by the 5-second gate.
                        if (Time.time - _lastFlareTime >= 5f)
                        {
                            _lastFlareTime = Time.time;
                            Ac130ShellSystem.Instance?.SpawnAngelFlares(_planeRoot.transform.position, _planeRoot.transform.right, _planeRoot.transform.forward);
                        }
                    }
                }

                // Mouse scrolling & ads trigger handling
                if (mouse != null)
                {
                    var scroll = mouse.scroll.ReadValue().y;
                    if (scroll > 0.1f) SelectWeapon((Ac130Weapon)(((byte)_selectedWeapon + 2) % 3));
                    else if (scroll < -0.1f) SelectWeapon((Ac130Weapon)(((byte)_selectedWeapon + 1) % 3));

                    if (mouse.rightButton.wasPressedThisFrame)
                    {
                        _zoomedIn = !_zoomedIn;
                        Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.65f, _zoomedIn ? 1.25f : 0.9f);
                    }

                    // Screen panning mapping
                    var delta = mouse.delta.ReadValue();
                    // Zoom lowers sensitivity: a 10-pixel move at config 1 turns 1.05° unzoomed
                    // and 0.48° zoomed.
                    float sensBase = _zoomedIn ? 0.048f : 0.105f;
                    float sens = sensBase * Plugin.Instance.ConfigMouseSensitivity.Value;
                    _aimYawOffset = Mathf.Clamp(_aimYawOffset + delta.x * sens, -62f, 62f);
                    // Y is subtracted so moving the mouse up gives a negative pitch, which tilts
                    // the view up.
                    _aimPitchOffset = Mathf.Clamp(_aimPitchOffset - delta.y * sens, -40f, 36f);

                    bool firing = mouse.leftButton.isPressed;
                    bool firedThisFrame = mouse.leftButton.wasPressedThisFrame;

                    // Howitzer fire request
                    if (_selectedWeapon == Ac130Weapon.Howitzer105mm && (firedThisFrame || firing))
                    {
                        if (Time.time - _lastFire105 >= Cooldown105)
                        {
                            _lastFire105 = Time.time;
                            _played105ReloadClunk = false;
                            FireFromGunnerTurret(Ac130Weapon.Howitzer105mm, 0.12f, -3.2f, 2.1f);
                        }
                    }
                    else if (_selectedWeapon == Ac130Weapon.Bofors40mm && firing)
                    {
                        if (Time.time - _lastFire40 >= Cooldown40)
                        {
                            _lastFire40 = Time.time;
                            FireFromGunnerTurret(Ac130Weapon.Bofors40mm, 0.42f, -0.75f, 0.45f);
                        }
                    }
                    else if (_selectedWeapon == Ac130Weapon.Gatling25mm && firing && !_overheated25mm)
                    {
                        // Set whenever the trigger is held and the gun is not overheated, even
                        // between rounds, so the loop sound keeps running through the cooldown
                        // gaps.
                        firedGatlingThisFrame = true;
                        if (Time.time - _lastFire25 >= Cooldown25)
                        {
                            _lastFire25 = Time.time;
                            _heat25mm = Mathf.Clamp01(_heat25mm + 0.022f);
                            if (_heat25mm >= 1f)
                            {
                                _overheated25mm = true;
                                Ac130Audio.Play2D(Ac130Audio.HowitzerReloadClunk, 0.8f, 1.4f);
                            }
                            // Spread widens with heat, from 0.78° cold to 1.43° at full heat.
                            FireFromGunnerTurret(Ac130Weapon.Gatling25mm, 0.78f + _heat25mm * 0.65f, -0.16f, UnityEngine.Random.Range(-0.18f, 0.18f));
                        }
                    }
                }
            }

            if (_gatlingAudioLoop != null)
            {
                // Edge detection: the loop starts when firing begins and stops with a spool-down
                // sound when firing ends.
                if (firedGatlingThisFrame && !_wasGatlingFiring)
                {
                    _gatlingAudioLoop.pitch = 1f;
                    _gatlingAudioLoop.Play();
                }
                else if (!firedGatlingThisFrame && _wasGatlingFiring)
                {
                    _gatlingAudioLoop.Stop();
                    Ac130Audio.Play2D(Ac130Audio.GatlingSpoolDown, 0.68f, 1f);
                }
            }
            _wasGatlingFiring = firedGatlingThisFrame;

            if (!firedGatlingThisFrame)
            {
                // Heat drains only when the gatling is not firing: 0.46 per second normally, or
                // 0.34 per second (Cooldown40 reused as a rate) while overheated, so recovering
                // from 1 to 0.25 takes about 2.2 s.
                _heat25mm = Mathf.Max(0f, _heat25mm - dt * (_overheated25mm ? Cooldown40 : 0.46f));
                if (_overheated25mm && _heat25mm <= 0.25f) _overheated25mm = false;
            }

            // --- Update Cinemachine camera pose matching the gunner window seat view ---
            var gunnerSeatPos = _planeRoot.transform.TransformPoint(new Vector3(-2.4f, -1.55f, 2.2f));

            // The seat sits at a fixed offset in the aircraft's local space and moves with the
            // orbit.
            _gunnerVCam.transform.position = gunnerSeatPos;

            // The base view always looks at the orbit center, and the aim offsets and recoil are
            // applied on top in that view's frame.
            var lookTarget = _orbitCenter;
            var trackDir = (lookTarget - gunnerSeatPos).normalized;
            var baseLookRot = Quaternion.LookRotation(trackDir, Vector3.up);

            _recoilPitchKick = Mathf.Lerp(_recoilPitchKick, 0f, dt * 8.5f);
            _recoilRollKick = Mathf.Lerp(_recoilRollKick, 0f, dt * 9.5f);

            var finalLocalRot = baseLookRot * Quaternion.Euler(_aimPitchOffset + _recoilPitchKick, _aimYawOffset, _recoilRollKick);
            _gunnerVCam.transform.rotation = finalLocalRot;

            // Each weapon has its own field of view, and zoom multiplies it by 0.48 (54° becomes
            // about 25.9°). The lens eases toward the target at a rate of 11 per second.
            float baseFov = _selectedWeapon switch
            {
                Ac130Weapon.Howitzer105mm => 54f,
                Ac130Weapon.Bofors40mm => 42f,
                _ => 32f
            };

            float targetFov = _zoomedIn ? baseFov * 0.48f : baseFov;
            _currentFov = Mathf.Lerp(_currentFov, targetFov, dt * 11f);

            var cinemachineLens = _gunnerVCam.Lens;
            cinemachineLens.FieldOfView = _currentFov;
            _gunnerVCam.Lens = cinemachineLens;
        }

        private void SelectWeapon(Ac130Weapon weapon)
        {
            // Reselecting the current weapon does nothing and plays no click.
            if (_selectedWeapon == weapon) return;
            _selectedWeapon = weapon;
            Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.8f, 1f);
        }

        /// <summary>
        /// Local side of a shot: it adds recoil, plays the cabin sound (the gatling relies on its
        /// loop instead), scatters the aim within spreadDeg degrees, resolves a world point and
        /// sends it. The server's shell starts at the aircraft's muzzle, not at this camera.
        /// </summary>
        private void FireFromGunnerTurret(Ac130Weapon weapon, float spreadDeg, float pitchKick, float rollKick)
        {
            if (_gunnerVCam == null) return;

            _recoilPitchKick += pitchKick;
            _recoilRollKick += rollKick;

            switch (weapon)
            {
                case Ac130Weapon.Howitzer105mm:
                    Ac130Audio.Play2D(Ac130Audio.HowitzerFire, 0.92f, 1f);
                    break;
                case Ac130Weapon.Bofors40mm:
                    Ac130Audio.Play2D(Ac130Audio.BoforsThump, 0.85f, UnityEngine.Random.Range(0.97f, 1.03f));
                    break;
                case Ac130Weapon.Gatling25mm:
                    break;
            }

            // The random offset is applied as pitch and yaw in the camera's own frame.
            Vector2 spread = UnityEngine.Random.insideUnitCircle * spreadDeg;
            var direction = _gunnerVCam.transform.rotation * Quaternion.Euler(spread.y, spread.x, 0f);

            var scanRay = new Ray(_gunnerVCam.transform.position, direction * Vector3.forward);
            var targetWorldPoint = ResolveBattlefieldTargetPoint(scanRay);

            Ac130NetSync.RequestOrFireShot(weapon, targetWorldPoint);
        }

        private Vector3 ResolveBattlefieldTargetPoint(Ray ray)
        {
            // Focus height is the King's, else the Wall's, else the orbit center's; targets well
            // above it are skipped and the fallback projects onto it.
            float worldFocusY = _orbitCenter.y;
            if (LevelManager.Instance != null)
            {
                if (LevelManager.Instance.King != null) worldFocusY = LevelManager.Instance.King.transform.position.y;
                else if (LevelManager.Instance.Wall != null) worldFocusY = LevelManager.Instance.Wall.transform.position.y;
            }

            // RaycastAll returns hits in no set order, so they are sorted by distance before the
            // nearest valid one is chosen.
            var hits = Physics.RaycastAll(ray, 2200f, ~0, QueryTriggerInteraction.Ignore);
            if (hits != null && hits.Length > 0)
            {
                Array.Sort(hits, (a, b) => a.distance.CompareTo(b.distance));

                foreach (var hit in hits)
                {
                    var collider = hit.collider;
                    // Hits closer than 4 units, objects named with the AC130_ prefix and anything
                    // under the aircraft are skipped.
                    if (collider == null || hit.distance < 4f) continue;
                    if (collider.name.StartsWith("AC130_", StringComparison.Ordinal)) continue;
                    if (_planeRoot != null && collider.transform.IsChildOf(_planeRoot.transform)) continue;
                    // Enemies are accepted at any distance or height so units can be hit directly.
                    if (collider.GetComponentInParent<EnemyController>() != null) return hit.point;
                    if (collider is TerrainCollider ||
                        collider.GetComponent<Renderer>() != null ||
                        collider.GetComponentInParent<Renderer>() != null ||
                        collider.GetComponentInChildren<Renderer>() != null)
                    {
                        // Visible geometry closer than 34 units or more than 8.5 above the focus
                        // height is skipped, along with steep faces: normal.y ≥ 0.38 accepts
                        // slopes up to about 68°, while walls are accepted at any angle.
                        if (hit.distance < 34f || hit.point.y > worldFocusY + 8.5f)
                            continue;

                        if (hit.normal.y >= 0.38f || collider.GetComponentInParent<WallStats>() != null)
                            return hit.point;
                    }
                }
            }

            // Fallback: intersect the ray with the focus plane when it points down; otherwise use
            // 220 units. Example: origin Y 80, focus 10, direction Y −0.5 gives (10 − 80) / −0.5 =
            // 140, and the result is clamped to 25–1200.
            float verticalComponent = Vector3.Dot(ray.direction, Vector3.up);
            float projDist = verticalComponent < -0.02f
                ? (worldFocusY - ray.origin.y) / verticalComponent
                : 220f;

            var fallbackPoint = ray.origin + ray.direction * Mathf.Clamp(projDist, 25f, 1200f);
            fallbackPoint.y = worldFocusY;

            // A downward probe from 7.5 above the focus plane, 22 units long, snaps the point to
            // the nearest upward-facing surface (normal.y ≥ 0.35).
            var downHits = Physics.RaycastAll(new Vector3(fallbackPoint.x, worldFocusY + 7.5f, fallbackPoint.z), Vector3.down, 22f, ~0, QueryTriggerInteraction.Ignore);
            if (downHits != null && downHits.Length > 0)
            {
                float nearestDistance = float.MaxValue;
                for (int i = 0; i < downHits.Length; i++)
                {
                    var collider = downHits[i].collider;
                    if (collider == null || collider.name.StartsWith("AC130_", StringComparison.Ordinal)) continue;
                    if (collider is TerrainCollider ||
                        collider.GetComponent<Renderer>() != null ||
                        collider.GetComponentInParent<Renderer>() != null)
                    {
                        if (downHits[i].normal.y < 0.35f) continue;
                        if (downHits[i].distance < nearestDistance)
                        {
                            nearestDistance = downHits[i].distance;
                            fallbackPoint = downHits[i].point;
                        }
                    }
                }
            }
            else if (LevelManager.Instance != null && LevelManager.Instance.Terrain != null)
            {
                var t = LevelManager.Instance.Terrain;
                // If the probe finds nothing, terrain height is used when it is no more than 8.5
                // above the focus plane; otherwise the point stays on the plane.
                float surfaceHeight = t.SampleHeight(fallbackPoint) + t.transform.position.y;
                if (surfaceHeight <= worldFocusY + 8.5f)
                    fallbackPoint.y = surfaceHeight;
            }

            return fallbackPoint;
        }

        // ==============================================================================
        // Server-authoritative shot handling
        // ==============================================================================
        public void ServerFireWeapon(ulong senderSteamId, Ac130Weapon weapon, Vector3 targetPos)
        {
            // Only the server accepts shots, and only from the current gunner during a sortie.
            if (!NetworkServer.active || _phase == SortiePhase.Inactive) return;
            if (senderSteamId != _gunnerSteamId) return;

            // One accepted shot per 0.032 s across all weapons, about 31 per second; requests
            // inside that gap are dropped without a reply.
            if (Time.time < _srvNextAllowedShot) return;
            _srvNextAllowedShot = Time.time + 0.032f;

            // The muzzle comes from the server's own aircraft, so every peer gets the same origin
            // in the broadcast.
            var muzzlePos = GetMuzzleWorldPosition(weapon);

            // 3D audio plays unless the shooter is this peer's own player, who has already heard
            // the 2D cabin sound.
            TriggerPlaneMuzzleVisuals(weapon, muzzlePos, senderSteamId != Ac130NetSync.GetOwnSteamId());
            Ac130ShellSystem.Instance?.SpawnShell(muzzlePos, targetPos, weapon, senderSteamId, true);
            Ac130NetSync.BroadcastShotConfirmed(senderSteamId, weapon, muzzlePos, targetPos);
        }

        public void ClientReceiveShot(ulong gunnerSteamId, Ac130Weapon weapon, Vector3 muzzlePos, Vector3 targetPos)
        {
            // Replays a confirmed shot; the last SpawnShell argument is false here and true on the
            // server.
            bool isOwn = gunnerSteamId == Ac130NetSync.GetOwnSteamId();
            TriggerPlaneMuzzleVisuals(weapon, muzzlePos, !isOwn);
            Ac130ShellSystem.Instance?.SpawnShell(muzzlePos, targetPos, weapon, gunnerSteamId, false);
        }

        private Vector3 GetMuzzleWorldPosition(Ac130Weapon weapon)
        {
            if (_planeVis != null)
            {
                // Falls back to a point 2 units under the aircraft, then to the orbit point, when
                // the visuals or the aircraft are gone.
                return weapon switch
                {
                    Ac130Weapon.Bofors40mm => _planeVis.Muzzle40mm.position,
                    Ac130Weapon.Gatling25mm => _planeVis.Muzzle25mm.position,
                    _ => _planeVis.Muzzle105mm.position
                };
            }
            if (_planeRoot != null)
            {
                return _planeRoot.transform.position + Vector3.down * 2.0f;
            }
            return _orbitCenter + Vector3.up * _orbitAltitude;
        }

        private void TriggerPlaneMuzzleVisuals(Ac130Weapon weapon, Vector3 muzzlePos, bool play3DAudio)
        {
            if (_planeVis != null)
            {
                // One shared flash light is moved to the muzzle; heavier guns flash brighter, and
                // the howitzer flashes longer and also kicks the barrel.
                _planeVis.MuzzleFlashLight.transform.position = muzzlePos;
                _planeVis.MuzzleFlashLight.intensity = weapon switch
                {
                    Ac130Weapon.Howitzer105mm => 22f,
                    Ac130Weapon.Bofors40mm => 11f,
                    _ => 5.5f
                };
                _flashTimer = weapon == Ac130Weapon.Howitzer105mm ? 0.14f : 0.055f;

                if (weapon == Ac130Weapon.Howitzer105mm)
                {
                    _recoil105Offset = 1.15f;
                }
            }

            if (play3DAudio)
            {
                // Remote listeners hear the gatling as its spool-down clip played in 3D, between
                // 40 and 340 units.
                Ac130Audio.Play3D(
                    weapon == Ac130Weapon.Howitzer105mm ? Ac130Audio.HowitzerFire :
                    weapon == Ac130Weapon.Bofors40mm ? Ac130Audio.BoforsThump : Ac130Audio.GatlingSpoolDown,
                    muzzlePos, 0.9f, 40f, 340f, 1f);
            }
        }

        public void OnLocalGunnerHitConfirm(int hits, int kills, Ac130Weapon weapon)
        {
            // Each confirm restarts the marker fade, and the kill flag reflects the latest confirm
            // only.
            _hitMarkerAlpha = 1.0f;
            _hitWasKill = kills > 0;
            _sortieKills += kills;

            if (kills > 0)
            {
                Ac130Audio.Play2D(Ac130Audio.WeaponClick, 0.55f, 1.65f);
            }
        }

        private static void ShowSortieNotification(string title, string description)
        {
            if (NotificationHolder.Instance == null) return;
            // Notifications show for 4.5 s with no icon; nothing is shown without a
            // NotificationHolder.
            var note = new BasicNotification
            {
                Icon = null,
                Title = title,
                Description = description,
                DisplayTime = 4.5f,
            };
            NotificationHolder.Instance.CreateNotification(note, true);
        }

        // ==============================================================================
        // LOCAL HUD OVERLAY (IMGUI ONLY)
        // ==============================================================================
        private void OnGUI()
        {
            // Overlays are drawn in priority order: the laptop screen, the gunner HUD, then the
            // bystander banner.
            if (_phase == SortiePhase.Inactive) return;
            if (IsNonGameplayOverlayOpen()) return;

            // 1. Laptop Handshake Screen Overlay Render
            if (IsOpeningLaptop)
            {
                Ac130ThermalHud.DrawLaptopHandshakeOverlay(_laptopOpenProgress);
                return;
            }

            // 2. In-Seat Gunner HUD Overlay Render
            if (IsLocalPlayerInGunnerSeat)
            {
                // Without a main camera the gunner HUD is skipped and the banner is drawn instead.
                if (CameraManager.Instance?.MainCamera != null)
                {
                    // Reload fractions rise from 0 to 1 over each cooldown; 1.6 s after a howitzer
                    // shot gives 0.5.
                    float t105 = Mathf.Clamp01((Time.time - _lastFire105) / Cooldown105);
                    float t40 = Mathf.Clamp01((Time.time - _lastFire40) / Cooldown40);
                    // The compass uses the aircraft's heading, not the camera's.
                    float compassYaw = _planeRoot != null ? _planeRoot.transform.eulerAngles.y : 0f;

                    Ac130ThermalHud.DrawGunnerHud(
                        CameraManager.Instance.MainCamera,
                        _selectedWeapon,
                        _thermalWhot,
                        _zoomedIn,
                        _trackBoxesEnabled,
                        Mathf.Max(0f, _sortieRemaining),
                        _sortieDuration,
                        t105,
                        t40,
                        _heat25mm,
                        _hitMarkerAlpha,
                        _hitWasKill,
                        _sortieKills,
                        compassYaw,
                        _orbitAltitude);
                    return;
                }
            }

            if (ActiveSortie)
            {
                // Shown to everyone not in the seat or laptop stage, during Inbound and Orbiting,
                // with the remaining time floored at zero.
                Ac130ThermalHud.DrawGroundSupportBanner(_gunnerName, Mathf.Max(0f, _sortieRemaining));
            }
        }
    }
}
