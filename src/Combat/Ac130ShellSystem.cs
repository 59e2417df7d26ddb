/*
 * Spawns, moves and cleans up gunship shells, decoy flares and explosion effects, advancing all of
 * them once per frame from Update. SpawnShell and SpawnAngelFlares create GameObjects and record
 * them as structs in three lists. Update advances shells, then blasts, then flares, writing each
 * changed struct back or removing it when its time is up. A shell that reaches its target calls
 * DetonateImpact, which adds a blast record, emits bursts from two shared particle systems, shakes
 * the local camera and, when flagged authoritative, asks the damage resolver for splash damage.
 * Materials and particle systems are built once and shared by every effect.
 */
using System.Collections.Generic;
using UnityEngine;
using GaltaRia.Audio;
using GaltaRia.World;

namespace GaltaRia.Combat;

/// <summary>Runtime factory for 25/40/105 mm visual shells, flares, and impact FX.</summary>
public sealed class Ac130ShellSystem : MonoBehaviour
{
    /// <summary>
    /// Set in Awake, so it points at whichever instance awoke last.
    /// </summary>
    public static Ac130ShellSystem Instance { get; private set; }

    /// <summary>
    /// The lists hold structs, so the update loops copy an entry out, change it and must store it
    /// back with an index assignment, or the change is lost. The numbers are starting capacities,
    /// not limits.
    /// </summary>
    private readonly List<ActiveShell> _shells = new List<ActiveShell>(64);
    private readonly List<ActiveBlast> _blasts = new List<ActiveBlast>(48);
    private readonly List<ActiveFlare> _flares = new List<ActiveFlare>(32);

    /// <summary>
    /// Built once by EnsureMaterialsAndParticles and shared by every shell, blast and flare.
    /// </summary>
    private Material _tracer25Mat;
    private Material _tracer40Mat;
    private Material _tracer105Mat;
    private Material _fireCoreMat;
    private Material _shockRingMat;
    private Material _scorchMat;
    private Material _flareMat;

    /// <summary>
    /// Both systems have emission turned off, so they only produce particles through the explicit
    /// Emit calls in DetonateImpact and UpdateFlares.
    /// </summary>
    private ParticleSystem _smokeBurstSystem;
    private ParticleSystem _sparkBurstSystem;

    private void Awake()
    {
        Instance = this;
        EnsureMaterialsAndParticles();
    }

    private void EnsureMaterialsAndParticles()
    {
        // Only the first material is checked as the "already built" flag, so later calls from
        // SpawnShell and SpawnAngelFlares return here without building anything again.
        if (_tracer25Mat != null) return;

        _tracer25Mat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.92f, 0.45f), 4.0f);
        _tracer40Mat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.58f, 0.18f), 4.5f);
        _tracer105Mat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.85f, 0.6f), 5.5f);
        _fireCoreMat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.48f, 0.12f), 4.2f);
        _shockRingMat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.82f, 0.45f, 0.85f), 2.8f);
        _scorchMat = Ac130Models.GetLitMaterial(new Color32(16, 15, 14, 255), 0f, 0.02f, 0f);
        _flareMat = Ac130Models.GetUnlitTracerMaterial(new Color(1.0f, 0.9f, 0.55f), 6.0f);

        var smokeGo = new GameObject("AC130_SharedSmokeSystem");
        smokeGo.transform.SetParent(transform, false);
        _smokeBurstSystem = smokeGo.AddComponent<ParticleSystem>();
        var smokeMain = _smokeBurstSystem.main;
        smokeMain.playOnAwake = false;
        smokeMain.loop = false;
        // World simulation space keeps emitted puffs where they were spawned, even though the
        // system is parented under this object.
        smokeMain.simulationSpace = ParticleSystemSimulationSpace.World;
        smokeMain.maxParticles = 600;
        smokeMain.startLifetime = new ParticleSystem.MinMaxCurve(1.4f, 3.2f);
        smokeMain.startSpeed = new ParticleSystem.MinMaxCurve(2f, 11f);
        smokeMain.startSize = new ParticleSystem.MinMaxCurve(1.5f, 4.8f);
        smokeMain.startColor = new ParticleSystem.MinMaxGradient(new Color(0.22f, 0.21f, 0.20f, 0.85f), new Color(0.09f, 0.09f, 0.10f, 0.92f));
        // A negative gravity modifier makes the smoke drift slowly upward.
        smokeMain.gravityModifier = -0.18f;
        var smokeEmission = _smokeBurstSystem.emission;
        // With emission off, the system emits nothing by itself.
        smokeEmission.enabled = false;
        var smokeSize = _smokeBurstSystem.sizeOverLifetime;
        smokeSize.enabled = true;
        // The size multiplier grows linearly from 0.6 to 2.1 over a particle's life, so a puff
        // that starts at 3 units ends near 6.3.
        smokeSize.size = new ParticleSystem.MinMaxCurve(1f, AnimationCurve.Linear(0f, 0.6f, 1f, 2.1f));
        var smokeRenderer = smokeGo.GetComponent<ParticleSystemRenderer>();
        smokeRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        smokeRenderer.mesh = Ac130Models.GetCubeMesh();
        smokeRenderer.sharedMaterial = Ac130Models.GetLitMaterial(new Color32(48, 46, 44, 255), 0f, 0.02f, 0f);
        smokeRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var sparkGo = new GameObject("AC130_SharedSparkSystem");
        sparkGo.transform.SetParent(transform, false);
        _sparkBurstSystem = sparkGo.AddComponent<ParticleSystem>();
        var sparkMain = _sparkBurstSystem.main;
        sparkMain.playOnAwake = false;
        sparkMain.loop = false;
        sparkMain.simulationSpace = ParticleSystemSimulationSpace.World;
        sparkMain.maxParticles = 700;
        sparkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 1.35f);
        sparkMain.startSpeed = new ParticleSystem.MinMaxCurve(10f, 34f);
        sparkMain.startSize = new ParticleSystem.MinMaxCurve(0.14f, 0.38f);
        // Sparks fall at 1.65 times normal gravity, so they arc down quickly.
        sparkMain.gravityModifier = 1.65f;
        var sparkEmission = _sparkBurstSystem.emission;
        sparkEmission.enabled = false;
        var sparkRenderer = sparkGo.GetComponent<ParticleSystemRenderer>();
        sparkRenderer.renderMode = ParticleSystemRenderMode.Mesh;
        sparkRenderer.mesh = Ac130Models.GetCubeMesh();
        // Sparks reuse the orange 40 mm tracer material.
        sparkRenderer.sharedMaterial = _tracer40Mat;
        sparkRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
    }

    /// <summary>
    /// Creates a glowing shell at the muzzle and queues it for UpdateShells. The gunner id and the
    /// authoritativeDamage flag are stored untouched and later passed to DetonateImpact, where the
    /// flag decides whether server splash damage is applied.
    /// </summary>
    public void SpawnShell(Vector3 muzzlePos, Vector3 targetPos, Ac130Weapon weapon, ulong gunnerSteamId, bool authoritativeDamage)
    {
        EnsureMaterialsAndParticles();

        float distance = Vector3.Distance(muzzlePos, targetPos);
        // Any weapon other than the two named ones uses the slowest speed.
        float speed = weapon switch
        {
            Ac130Weapon.Gatling25mm => 310f,
            Ac130Weapon.Bofors40mm => 195f,
            _ => 145f
        };
        // Flight time is distance over speed, clamped. For example, a 400 m Bofors shot gives 2.05
        // s, clamped to 1.45. A 20 m Gatling shot gives 0.065 s, raised to 0.12.
        float duration = Mathf.Clamp(distance / speed, 0.12f, 1.45f);

        var go = new GameObject($"AC130_Shell_{weapon}");
        go.transform.position = muzzlePos;
        go.transform.rotation = Quaternion.LookRotation((targetPos - muzzlePos).normalized);

        var mf = go.AddComponent<MeshFilter>();
        mf.sharedMesh = Ac130Models.GetSphereMesh();

        var mr = go.AddComponent<MeshRenderer>();
        float scale;
        float trailWidth;
        Material mat;
        // The default branch covers every weapon that is not named. Those get the largest shell,
        // the widest trail and a whistle sound.
        switch (weapon)
        {
            case Ac130Weapon.Bofors40mm:
                scale = 0.45f; trailWidth = 0.30f; mat = _tracer40Mat;
                break;
            default:
                scale = 0.82f; trailWidth = 0.62f; mat = _tracer105Mat;
                // The whistle plays at a fixed point 65% of the way to the target, not on the
                // moving shell.
                Ac130Audio.Play3D(Ac130Audio.ShellWhistle, Vector3.Lerp(muzzlePos, targetPos, 0.65f), 0.9f, 25f, 240f);
                break;
            case Ac130Weapon.Gatling25mm:
                scale = 0.24f; trailWidth = 0.14f; mat = _tracer25Mat;
                break;
        }

        go.transform.localScale = Vector3.one * scale;
        mr.sharedMaterial = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var lr = go.AddComponent<LineRenderer>();
        lr.positionCount = 2;
        lr.startWidth = trailWidth;
        // The trail tapers to 12% of its width at the tail end.
        lr.endWidth = trailWidth * 0.12f;
        lr.sharedMaterial = mat;
        lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        lr.receiveShadows = false;
        lr.SetPosition(0, muzzlePos);
        // Both trail points start at the muzzle, so the trail has zero length until the first
        // UpdateShells call.
        lr.SetPosition(1, muzzlePos);

        _shells.Add(new ActiveShell
        {
            Go = go,
            Tr = go.transform,
            Trail = lr,
            Start = muzzlePos,
            Target = targetPos,
            PrevPos = muzzlePos,
            Elapsed = 0f,
            Duration = duration,
            Weapon = weapon,
            GunnerSteamId = gunnerSteamId,
            AuthoritativeDamage = authoritativeDamage
        });
    }

    /// <summary>
    /// Ejects six decoy flares, three on each side of the plane, and queues them for UpdateFlares.
    /// </summary>
    public void SpawnAngelFlares(Vector3 planePos, Vector3 planeRight, Vector3 planeForward)
    {
        EnsureMaterialsAndParticles();
        Ac130Audio.Play3D(Ac130Audio.FlarePop, planePos, 0.95f, 35f, 280f);

        // side takes only the values -1 and +1, which mirrors the sideways velocity.
        for (int side = -1; side <= 1; side += 2)
        {
            for (int i = 0; i < 3; i++)
            {
                var go = new GameObject("AC130_AngelFlare");
                // Each flare in a row starts further behind the plane. For example, i = 2 starts
                // 8.8 units behind and 1.2 below it.
                var start = planePos - planeForward * (6f + i * 1.4f) + Vector3.down * 1.2f;
                go.transform.position = start;
                go.transform.localScale = Vector3.one * 0.65f;

                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = Ac130Models.GetSphereMesh();
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _flareMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

                // Later flares fly wider and drop faster. i = 0 gets 12 sideways and 3.5 down,
                // while i = 2 gets 21 sideways and 6.5 down, and every flare also gets 8 backward.
                var vel = planeRight * (side * (12f + i * 4.5f)) + Vector3.down * (3.5f + i * 1.5f) - planeForward * 8f;
                _flares.Add(new ActiveFlare { Go = go, Pos = start, Vel = vel, Elapsed = 0f, Duration = 2.6f });
            }
        }
    }

    /// <summary>
    /// Shells update before blasts, so a blast created by a detonation this frame is also advanced
    /// by the same dt in the same frame.
    /// </summary>
    private void Update()
    {
        float dt = Time.deltaTime;
        // A zero delta, such as when time scale is 0, freezes all effects.
        if (dt <= 0f) return;

        UpdateShells(dt);
        UpdateBlasts(dt);
        UpdateFlares(dt);
    }

    private void UpdateShells(float dt)
    {
        // The loop runs backward so that RemoveAt does not skip the next entry.
        for (int i = _shells.Count - 1; i >= 0; i--)
        {
            var s = _shells[i];
            // A shell whose object was destroyed elsewhere tests equal to null in Unity. It is
            // dropped without detonating, so no blast and no damage follow.
            if (s.Go == null)
            {
                _shells.RemoveAt(i);
                continue;
            }

            s.Elapsed += dt;
            float t = Mathf.Clamp01(s.Elapsed / s.Duration);
            Vector3 pos = Vector3.Lerp(s.Start, s.Target, t);

            if (s.Weapon != Ac130Weapon.Gatling25mm)
            {
                // The sine bump is zero at both ends and peaks mid-flight. For example, a Bofors
                // shell at t = 0.5 flies 4.5 units above the straight line but still lands exactly
                // on the target.
                float arc = s.Weapon == Ac130Weapon.Bofors40mm ? 4.5f : 1.5f;
                pos.y += Mathf.Sin(t * Mathf.PI) * arc;
            }

            // The trail tail trails 22% of the path behind for Gatling and 14% for the others,
            // clamped at the muzzle early in flight. The tail point follows the straight line
            // without the arc.
            var trailStart = Vector3.Lerp(s.Start, s.Target, Mathf.Max(0f, t - (s.Weapon == Ac130Weapon.Gatling25mm ? 0.22f : 0.14f)));
            s.Tr.position = pos;
            s.Trail.SetPosition(0, pos);
            s.Trail.SetPosition(1, trailStart);
            s.PrevPos = pos;

            if (t >= 1f)
            {
                // Detonation uses the stored target, which equals pos at t = 1 because the arc
                // term is zero there.
                DetonateImpact(s.Target, s.Weapon, s.GunnerSteamId, s.AuthoritativeDamage);
                Destroy(s.Go);
                _shells.RemoveAt(i);
            }
            else
            {
                // Stores the changed struct copy back into the list.
                _shells[i] = s;
            }
        }
    }

    /// <summary>
    /// Picks per-weapon effect sizes, then builds a fireball, a shock ring and a point light under
    /// one root that UpdateBlasts animates and destroys. It then emits smoke and sparks, shakes the
    /// camera and optionally applies splash damage.
    /// </summary>
    private void DetonateImpact(Vector3 hitPos, Ac130Weapon weapon, ulong gunnerSteamId, bool authoritativeDamage)
    {
        float maxScale;
        float lifeSeconds;
        float maxIntensity;
        float splashRadius;
        int sparkCount;
        int smokeCount;
        float shakeRadius;
        float shakeStrength;

        // As in SpawnShell, any weapon that is not named falls into the largest effect set.
        switch (weapon)
        {
            case Ac130Weapon.Bofors40mm:
                maxScale = 7.2f;
                lifeSeconds = 0.48f;
                maxIntensity = 6.5f;
                splashRadius = 22f;
                smokeCount = 14;
                sparkCount = 26;
                shakeRadius = 32f;
                shakeStrength = 9.5f;
                Ac130Audio.Play3D(Ac130Audio.Impact40mm, hitPos, 0.9f, 18f, 220f, pitch: Random.Range(0.94f, 1.06f));
                // Only Bofors and default impacts leave a scorch mark, while Gatling hits leave
                // none.
                SpawnScorchCrater(hitPos, diameter: 2.8f, lifetime: 9f);
                break;
            default:
                maxScale = 18.5f;
                lifeSeconds = 0.95f;
                maxIntensity = 16f;
                splashRadius = 52f;
                smokeCount = 46;
                sparkCount = 75;
                shakeRadius = 75f;
                shakeStrength = 22f;
                Ac130Audio.Play3D(Ac130Audio.Impact105mm, hitPos, 1.0f, 28f, 320f, pitch: Random.Range(0.95f, 1.04f));
                SpawnScorchCrater(hitPos, diameter: 6.8f, lifetime: 16f);
                break;
            case Ac130Weapon.Gatling25mm:
                maxScale = 2.4f;
                lifeSeconds = 0.22f;
                maxIntensity = 2.8f;
                splashRadius = 9f;
                smokeCount = 3;
                sparkCount = 8;
                shakeRadius = 14f;
                shakeStrength = 3.5f;
                Ac130Audio.Play3D(Ac130Audio.Impact25mm, hitPos, 0.62f, 12f, 160f, pitch: Random.Range(0.92f, 1.1f));
                break;
        }

        var root = new GameObject($"AC130_Blast_{weapon}");
        // The root is lifted slightly so the fireball does not start inside the ground.
        root.transform.position = hitPos + Vector3.up * 0.25f;

        var fireball = new GameObject("Fireball");
        fireball.transform.SetParent(root.transform, false);
        fireball.AddComponent<MeshFilter>().sharedMesh = Ac130Models.GetSphereMesh();
        var fireRenderer = fireball.AddComponent<MeshRenderer>();
        fireRenderer.sharedMaterial = _fireCoreMat;
        fireRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var ring = new GameObject("ShockRing");
        ring.transform.SetParent(root.transform, false);
        // A flattened sphere serves as the ring, and UpdateBlasts rescales it every frame.
        ring.transform.localScale = new Vector3(0.5f, 0.08f, 0.5f);
        ring.AddComponent<MeshFilter>().sharedMesh = Ac130Models.GetSphereMesh();
        var ringRenderer = ring.AddComponent<MeshRenderer>();
        ringRenderer.sharedMaterial = _shockRingMat;
        ringRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;

        var lightGo = new GameObject("BlastLight");
        lightGo.transform.SetParent(root.transform, false);
        lightGo.transform.localPosition = Vector3.up * 1.6f;
        var flash = lightGo.AddComponent<Light>();
        flash.type = LightType.Point;
        flash.color = new Color(1.0f, 0.65f, 0.25f);
        // The light's reach matches the weapon's splash radius.
        flash.range = splashRadius;
        flash.intensity = maxIntensity;
        flash.shadows = LightShadows.None;

        _blasts.Add(new ActiveBlast
        {
            Root = root,
            Fireball = fireball.transform,
            ShockRing = ring.transform,
            FlashLight = flash,
            Elapsed = 0f,
            Duration = lifeSeconds,
            MaxScale = maxScale,
            MaxLightIntensity = maxIntensity
        });

        if (_smokeBurstSystem != null)
        {
            // applyShapeToPosition offsets each particle from this point by the system's shape
            // module, so a burst spreads out instead of stacking on one spot.
            var emitSmoke = new ParticleSystem.EmitParams { position = hitPos + Vector3.up * 0.6f, applyShapeToPosition = true };
            _smokeBurstSystem.Emit(emitSmoke, smokeCount);
        }
        if (_sparkBurstSystem != null)
        {
            var emitSparks = new ParticleSystem.EmitParams { position = hitPos + Vector3.up * 0.4f, applyShapeToPosition = true };
            _sparkBurstSystem.Emit(emitSparks, sparkCount);
        }

        // Shake needs a camera manager, a game manager and a local player, otherwise it is
        // skipped.
        if (CameraManager.Instance != null && GameManager.Instance != null && GameManager.Instance.LocalPlayer != null)
        {
            // The player in the gunner seat gets no shake from any impact.
            bool isLocalGunner = Ac130SortieController.Instance != null && Ac130SortieController.Instance.IsLocalPlayerInGunnerSeat;
            if (!isLocalGunner)
            {
                float distToBlast = Vector3.Distance(GameManager.Instance.LocalPlayer.transform.position, hitPos);
                if (distToBlast < shakeRadius)
                {
                    // Shake fades linearly with distance. For example, a default blast 30 m away
                    // gives a falloff of 1 − 30/75 = 0.6, so the strength is 22 × 0.6 = 13.2 for
                    // 0.22 s. Only Bofors uses the longer 0.55 s.
                    float falloff = 1f - (distToBlast / shakeRadius);
                    CameraManager.Instance.ShakeCamera(shakeStrength * falloff, weapon == Ac130Weapon.Bofors40mm ? 0.55f : 0.22f);
                }
            }
        }

        // All visuals above run on every client, but splash damage is applied only when the shell
        // was spawned with authoritativeDamage set.
        if (authoritativeDamage)
            Ac130DamageResolver.ApplySplashOnServer(hitPos, weapon, gunnerSteamId);
    }

    /// <summary>
    /// The scorch mark is not tracked in any list and removes itself through a delayed Destroy, so
    /// ClearAllImmediate does not remove it.
    /// </summary>
    private void SpawnScorchCrater(Vector3 pos, float diameter, float lifetime)
    {
        var scorch = new GameObject("AC130_ScorchMark")
        {
            transform = { position = pos + Vector3.up * 0.04f, localScale = new Vector3(diameter, 0.05f, diameter) }
        };
        scorch.AddComponent<MeshFilter>().sharedMesh = Ac130Models.GetSphereMesh();
        var renderer = scorch.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = _scorchMat;
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        Destroy(scorch, lifetime);
    }

    private void UpdateBlasts(float dt)
    {
        for (int i = _blasts.Count - 1; i >= 0; i--)
        {
            var b = _blasts[i];
            if (b.Root == null)
            {
                _blasts.RemoveAt(i);
                continue;
            }

            b.Elapsed += dt;
            float t = Mathf.Clamp01(b.Elapsed / b.Duration);
            // The light ramps up over the first quarter of the blast and then fades linearly. For
            // example, t = 0.1 gives 0.4 and t = 0.625 gives 0.5.
            float light = t < 0.25f ? t / 0.25f : Mathf.Max(0f, 1f - (t - 0.25f) / 0.75f);
            // The pow term makes the fireball grow fast early, and the lerp shrinks it toward 15%
            // by the end. For example, MaxScale 18.5 at t = 0.5 gives 18.5 × 0.747 × 0.7875 ≈
            // 10.9, so the fireball shows about 7.1 after the 0.65 factor.
            float fireballScale = b.MaxScale * Mathf.Pow(t, 0.42f) * Mathf.Lerp(1f, 0.15f, t * t);

            // The 0.05 floor keeps the fireball from collapsing to zero scale at t = 0.
            b.Fireball.localScale = Vector3.one * Mathf.Max(0.05f, fireballScale * 0.65f);
            float ringScale = b.MaxScale * 1.45f * Mathf.Pow(t, 0.55f);
            // The ring widens to 1.45 times MaxScale while its height shrinks to zero.
            b.ShockRing.localScale = new Vector3(ringScale, 0.14f * (1f - t), ringScale);
            b.FlashLight.intensity = b.MaxLightIntensity * light;

            if (t >= 1f)
            {
                // Destroying the root also removes its fireball, ring and light children.
                Destroy(b.Root);
                _blasts.RemoveAt(i);
            }
            else
            {
                _blasts[i] = b;
            }
        }
    }

    private void UpdateFlares(float dt)
    {
        for (int i = _flares.Count - 1; i >= 0; i--)
        {
            var f = _flares[i];
            if (f.Go == null)
            {
                _flares.RemoveAt(i);
                continue;
            }

            f.Elapsed += dt;
            // Each frame the velocity is pulled toward a steady 4.5 units per second fall, so the
            // sideways drift dies out over time.
            f.Vel = Vector3.Lerp(f.Vel, new Vector3(0f, -4.5f, 0f), dt * 1.4f);
            f.Pos += f.Vel * dt;
            f.Go.transform.position = f.Pos;

            float glow = 1f - (f.Elapsed / f.Duration);
            // Scale shrinks from 0.68 to 0 over the flare's life, and this first write overrides
            // the 0.65 set at spawn.
            f.Go.transform.localScale = Vector3.one * (0.68f * Mathf.Clamp01(glow));

            // Each live flare has a 35% chance per frame to leave one small smoke puff, whose size
            // and lifetime override the system's defaults.
            if (_smokeBurstSystem != null && Random.value < 0.35f)
            {
                var emit = new ParticleSystem.EmitParams { position = f.Pos, startSize = 0.75f, startLifetime = 0.85f };
                _smokeBurstSystem.Emit(emit, 1);
            }

            if (f.Elapsed >= f.Duration)
            {
                Destroy(f.Go);
                _flares.RemoveAt(i);
            }
            else
            {
                _flares[i] = f;
            }
        }
    }

    /// <summary>
    /// Destroys every tracked shell, blast and flare without detonating, so no impact effects or
    /// damage follow. It then wipes all live smoke and spark particles.
    /// </summary>
    public void ClearAllImmediate()
    {
        for (int i = _shells.Count - 1; i >= 0; i--)
        {
            if (_shells[i].Go != null) Destroy(_shells[i].Go);
        }
        _shells.Clear();

        for (int i = _blasts.Count - 1; i >= 0; i--)
        {
            if (_blasts[i].Root != null) Destroy(_blasts[i].Root);
        }
        _blasts.Clear();

        for (int i = _flares.Count - 1; i >= 0; i--)
        {
            if (_flares[i].Go != null) Destroy(_flares[i].Go);
        }
        _flares.Clear();

        _smokeBurstSystem?.Clear();
        _sparkBurstSystem?.Clear();
    }

    /// <summary>
    /// Per-blast animation state, read and written back by UpdateBlasts.
    /// </summary>
    private struct ActiveBlast
    {
        public GameObject Root;
        public Transform Fireball;
        public Transform ShockRing;
        public Light FlashLight;
        public float Elapsed;
        public float Duration;
        public float MaxScale;
        public float MaxLightIntensity;
    }

    /// <summary>
    /// Per-flare motion state. Pos is integrated from Vel each frame in UpdateFlares.
    /// </summary>
    private struct ActiveFlare
    {
        public GameObject Go;
        public Vector3 Pos;
        public Vector3 Vel;
        public float Elapsed;
        public float Duration;
    }

    /// <summary>
    /// Per-shell flight state. Start, Target and Duration fix the path, and the weapon, gunner id
    /// and damage flag are handed to DetonateImpact.
    /// </summary>
    private struct ActiveShell
    {
        public GameObject Go;
        public Transform Tr;
        public LineRenderer Trail;
        public Vector3 Start;
        public Vector3 Target;
        public Vector3 PrevPos;
        public float Elapsed;
        public float Duration;
        public Ac130Weapon Weapon;
        public ulong GunnerSteamId;
        public bool AuthoritativeDamage;
    }
}
