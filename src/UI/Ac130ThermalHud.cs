/*
 * Draws a gunship-style overlay with Unity's immediate-mode GUI, so every entry point must run
 * during OnGUI. Each public method first calls EnsureAssets to build the shared textures once,
 * then EnsureStyles to recolour the cached label styles, then paints through DrawRect, which tints
 * a single white pixel texture with GUI.color. DrawGunnerHud layers its parts in a fixed order, so
 * later parts paint over earlier ones: vignette and scanlines first, then frame, target brackets,
 * reticle, hit marker, ribbon, fuel panel, weapon table and control strip. Static dictionaries
 * keyed by enemy instance ID carry smoothed screen positions and velocities from one frame to the
 * next.
 */
using System.Collections.Generic;
using GaltaRia.Combat;
using UnityEngine;

namespace GaltaRia.UI;

/// <summary>
/// AC-130 gunship thermal overlay drawn with the immediate-mode GUI.
/// Shows the screen frame, weapon reticle, target brackets, status ribbon, fuel timer,
/// confirmed kills and the weapon table with reload / heat bars.
/// </summary>
public static class Ac130ThermalHud
{
    /// <summary>
    /// One white pixel; tinting it through GUI.color gives a solid rectangle of any colour, which
    /// is how every bar, bracket and dot is drawn.
    /// </summary>
    private static Texture2D? _px;
    /// <summary>
    /// Four-pixel column repeated vertically across the screen to fake scanlines.
    /// </summary>
    private static Texture2D? _scanlineTex;
    private static Texture2D? _vignetteTex;

    /// <summary>
    /// Created on first use and then reused; only their text colours change between calls.
    /// </summary>
    private static GUIStyle? _monoLarge, _monoMed, _monoSmall;
    private static GUIStyle? _weaponActiveStyle, _weaponIdleStyle;

    private static void EnsureAssets()
    {
        // All three textures are built in the same pass, so checking the first one alone tells
        // whether the others exist. HideAndDontSave keeps them out of the hierarchy and out of
        // automatic unloading.
        if (_px != null) return;
        _px = new Texture2D(1, 1, TextureFormat.RGBA32, false) { hideFlags = HideFlags.HideAndDontSave };
        _px.SetPixel(0, 0, Color.white);
        _px.Apply();

        _scanlineTex = new Texture2D(1, 4, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Repeat, filterMode = FilterMode.Point, hideFlags = HideFlags.HideAndDontSave };
        // Rows 0 and 1 are clear, row 2 is darkest at alpha 0.14 and row 3 is fainter at 0.05.
        // Point filtering keeps the lines sharp when the texture is tiled.
        _scanlineTex.SetPixels(new[]
        {
            new Color(0f,0f,0f,0f), new Color(0f,0f,0f,0f), new Color(0f,0f,0f,0.14f), new Color(0f,0f,0f,0.05f)
        });
        _scanlineTex.Apply();

        const int R = 128;
        _vignetteTex = new Texture2D(R, R, TextureFormat.RGBA32, false)
        { wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear, hideFlags = HideFlags.HideAndDontSave };
        var pixels = new Color[R * R];
        for (var y = 0; y < R; y++)
        for (var x = 0; x < R; x++)
        {
            // Maps the pixel to the range -1..1 on both axes, so d is 0 at the centre, 1 at the
            // edge midpoints and about 1.414 in the corners.
            var u = (x / (float)(R - 1)) * 2f - 1f;
            var v = (y / (float)(R - 1)) * 2f - 1f;
            var d = Mathf.Sqrt(u * u + v * v);
            // Alpha stays 0 inside radius 0.72 and ramps to 1 at radius 1.34, so corners saturate.
            // It is then squared and scaled: at d = 1.03, a = 0.5 and the pixel alpha is 0.25 ×
            // 0.78 = 0.195.
            var a = Mathf.Clamp01((d - 0.72f) / 0.62f);
            pixels[y * R + x] = new Color(0.01f, 0.02f, 0.03f, a * a * 0.78f);
        }
        _vignetteTex.SetPixels(pixels);
        _vignetteTex.Apply();
    }

    /// <summary>
    /// GUI.skin is only available during OnGUI, so the styles are built lazily here rather than in
    /// a static constructor. Text colours are reassigned on every call because each caller passes
    /// its own colour; the active-weapon style stays fixed yellow whatever colour is passed.
    /// </summary>
    private static void EnsureStyles(Color hudColor)
    {
        _monoLarge ??= new GUIStyle(GUI.skin.label) { fontSize = 20, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _monoLarge.normal.textColor = hudColor;
        _monoMed ??= new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _monoMed.normal.textColor = hudColor;
        _monoSmall ??= new GUIStyle(GUI.skin.label) { fontSize = 12, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleCenter };
        _monoSmall.normal.textColor = hudColor;
        _weaponActiveStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 16, fontStyle = FontStyle.Bold, alignment = TextAnchor.MiddleLeft };
        _weaponActiveStyle.normal.textColor = new Color(1f, 0.95f, 0.55f, 1f);
        _weaponIdleStyle ??= new GUIStyle(GUI.skin.label) { fontSize = 14, fontStyle = FontStyle.Normal, alignment = TextAnchor.MiddleLeft };
        _weaponIdleStyle.normal.textColor = new Color(hudColor.r, hudColor.g, hudColor.b, 0.52f);
    }

    /// <summary>
    /// Restores GUI.color afterwards so the tint does not leak into later labels or textures.
    /// Requires EnsureAssets to have run, because _px is dereferenced unchecked.
    /// </summary>
    private static void DrawRect(float x, float y, float w, float h, Color color)
    {
        var prev = GUI.color;
        GUI.color = color;
        GUI.DrawTexture(new Rect(x, y, w, h), _px!);
        GUI.color = prev;
    }

    /// <summary>
    /// Eight bars, two per corner: one horizontal and one vertical, each len long and thick wide,
    /// overlapping in a thick-by-thick square at the corner itself.
    /// </summary>
    private static void DrawCornerBracket(float x, float y, float w, float h, float len, float thick, Color col)
    {
        DrawRect(x, y, len, thick, col);
        DrawRect(x, y, thick, len, col);
        DrawRect(x + w - len, y, len, thick, col);
        DrawRect(x + w - thick, y, thick, len, col);
        DrawRect(x, y + h - thick, len, thick, col);
        DrawRect(x, y + h - len, thick, len, col);
        DrawRect(x + w - len, y + h - thick, len, thick, col);
        DrawRect(x + w - thick, y + h - len, thick, len, col);
    }

    // ---------------- Public HUD entry points ----------------

    public static void DrawLaptopHandshakeOverlay(float progress01)
    {
        EnsureAssets();
        var sw = Screen.width; var sh = Screen.height;
        if (progress01 > 0.68f)
        {
            // flash rises from 0 to 1 as progress goes from 0.68 to 1. The sine makes the
            // full-screen wash fade in and out, peaking at alpha 0.65 when progress is 0.84 and
            // returning to 0 at completion.
            var flash = (progress01 - 0.68f) / 0.32f;
            DrawRect(0, 0, sw, sh, new Color(0.75f, 0.95f, 0.85f, Mathf.Sin(flash * Mathf.PI) * 0.65f));
        }
        var col = new Color(0.45f, 1f, 0.65f, 0.95f);
        EnsureStyles(col);

        const float w = 380f, h = 54f;
        var x = (sw - w) * 0.5f;
        var y = sh * 0.74f;
        DrawRect(x, y, w, h, new Color(0.03f, 0.06f, 0.05f, 0.86f));
        DrawCornerBracket(x, y, w, h, 12f, 2f, col);
        GUI.Label(new Rect(x, y + 4f, w, 24f), "UPLINKING TO MELRADOR AC-130U...", _monoSmall!);
        // At full progress the bar is 344 pixels wide, inset 18 pixels each side. Clamping keeps
        // out-of-range input from overshooting the panel or going negative.
        DrawRect(x + 18f, y + 32f, (w - 36f) * Mathf.Clamp01(progress01), 10f, col);
    }

    /// <summary>
    /// Reload inputs are 0..1, and 0.999 or more counts as ready. Heat is 0..1, and 0.98 or more
    /// shows OVERHEAT. hitMarkerAlpha doubles as the switch for the hit marker.
    /// </summary>
    public static void DrawGunnerHud(
        Camera cam,
        Ac130Weapon currentWeapon,
        bool thermalWhot,
        bool zoomedIn,
        bool trackBoxesEnabled,
        float remainingSeconds,
        float totalSeconds,
        float reload105Progress01,
        float reload40Progress01,
        float heat25mm01,
        float hitMarkerAlpha,
        bool hitWasKill,
        int sortieKills,
        float headingDeg,
        float altitudeMeters)
    {
        EnsureAssets();
        var sw = Screen.width; var sh = Screen.height;
        var cx = sw * 0.5f; var cy = sh * 0.5f;

        GUI.DrawTexture(new Rect(0, 0, sw, sh), _vignetteTex!);
        // A texture-coordinate height of sh/4 repeats the four-pixel pattern once per four screen
        // pixels, so scanlines keep a constant pitch at any resolution; at 1080 pixels high it
        // tiles 270 times.
        GUI.DrawTextureWithTexCoords(new Rect(0, 0, sw, sh), _scanlineTex!, new Rect(0, 0, 1f, sh / 4f));

        var hudColor = thermalWhot
            ? new Color(0.92f, 0.97f, 0.95f, 0.92f)   // WHOT white-hot phosphor
            : new Color(0.42f, 1f, 0.58f, 0.92f);    // FLIR green-hot
        EnsureStyles(hudColor);

        // Screen frame brackets
        DrawCornerBracket(36f, 32f, sw - 72f, sh - 64f, 34f, 2f, new Color(hudColor.r, hudColor.g, hudColor.b, 0.45f));

        // Target tracking brackets
        DrawTargetBrackets(cam, sw, sh, trackBoxesEnabled);

        // Weapon-specific reticle + aim aid
        DrawWeaponReticle(cx, cy, currentWeapon, hudColor, reload105Progress01, reload40Progress01, heat25mm01);

        // Hit confirmation pips
        if (hitMarkerAlpha > 0.01f)
        {
            // A kill shows in red with a longer marker, 16 pixels against 11.
            var hc = hitWasKill
                ? new Color(1f, 0.32f, 0.22f, hitMarkerAlpha)
                : new Color(1f, 1f, 1f, hitMarkerAlpha);
            DrawHitMarker(cx, cy, hc, hitWasKill ? 16f : 11f);
        }

        // Top status ribbon (heading, altitude, camera mode, zoom, tracking)
        DrawRect(cx - 295f, 10f, 590f, 28f, new Color(0.02f, 0.04f, 0.05f, 0.78f));
        var camLabel = thermalWhot ? "WHOT" : "FLIR";
        var optLabel = zoomedIn ? "2.2x" : "1.0x";
        var trkLabel = trackBoxesEnabled ? "TRK: ON" : "TRK: OFF";
        // The 000 format pads the heading to three digits, so 7.6 degrees rounds and prints as
        // 008.
        GUI.Label(new Rect(cx - 285f, 12f, 570f, 24f),
            $"HDG {Mathf.RoundToInt(headingDeg):000}°  |  ALT {Mathf.RoundToInt(altitudeMeters)}m  |  {camLabel}  |  ZOOM {optLabel}  |  {trkLabel}",
            _monoSmall!);

        // Fuel + kill count panel (right)
        var timerColor = remainingSeconds <= 15f
            ? new Color(1f, 0.35f, 0.28f, 0.98f)
            : hudColor;
        // The panel border and fuel text turn red once 15 seconds or fewer remain.
        DrawRect(sw - 255f, 118f, 210f, 58f, new Color(0.02f, 0.04f, 0.05f, 0.76f));
        DrawCornerBracket(sw - 255f, 118f, 210f, 58f, 10f, 2f, timerColor);
        // _monoLarge is shared, so its colour is switched only for the fuel line and then set back
        // to the HUD colour before the next label.
        _monoLarge!.normal.textColor = timerColor;
        // The time is rounded to tenths, then split into minutes and seconds with one decimal:
        // 75.3 seconds prints as 1:15.3 and 59.97 as 1:00.0.
        var tenths = Mathf.RoundToInt(remainingSeconds * 10f);
        var mins = tenths / 600;
        var secs = tenths % 600 / 10f;
        GUI.Label(new Rect(sw - 242f, 122f, 190f, 28f), $"FUEL  {mins:0}:{secs:00.0}", _monoLarge);
        _monoLarge.normal.textColor = hudColor;
        GUI.Label(new Rect(sw - 242f, 148f, 190f, 22f), $"CONFIRMED KILLS: {sortieKills}", _monoMed);

        // Weapon status panel (bottom-left)
        const float boxX = 44f;
        var boxW = 340f;
        var boxH = 122f;
        var boxY = sh - 178f;
        DrawRect(boxX - 10f, boxY - 10f, boxW, boxH, new Color(0.02f, 0.04f, 0.05f, 0.78f));
        DrawCornerBracket(boxX - 10f, boxY - 10f, boxW, boxH, 12f, 2f, hudColor);
        // Rows sit 36 pixels apart. The selected weapon gets the highlighted style and a marker
        // prefix, and the state text follows the same thresholds as the bars.
        DrawWeaponRow(boxX, boxY + 0f, "[1]  105mm M102 HOWITZER", currentWeapon == Ac130Weapon.Howitzer105mm, reload105Progress01 >= 0.999f ? "READY" : "RELOADING...", reload105Progress01, false);
        DrawWeaponRow(boxX, boxY + 36f, "[2]  40mm L/60 BOFORS", currentWeapon == Ac130Weapon.Bofors40mm, reload40Progress01 >= 0.999f ? "AUTO" : "CYCLING", reload40Progress01, false);
        // The Gatling row shows heat rather than reload, so isHeat switches the bar to a
        // green-to-red ramp.
        DrawWeaponRow(boxX, boxY + 72f, "[3]  25mm GAU-12 GATLING", currentWeapon == Ac130Weapon.Gatling25mm, heat25mm01 >= 0.98f ? "OVERHEAT" : "READY", heat25mm01, true);

        // Control strip
        DrawRect(cx - 390f, sh - 34f, 780f, 26f, new Color(0.02f, 0.04f, 0.05f, 0.80f));
        GUI.Label(new Rect(cx - 385f, sh - 33f, 770f, 24f),
            "[LMB] FIRE  •  [1/2/3 / SCROLL / Q] GUNS  •  [RMB] ZOOM  •  [T] TRACK BOXES  •  [F] THERMAL  •  [G] FLARES  •  [E] EXIT",
            _monoSmall!);
    }

    /// <summary>
    /// The label takes the left 235 pixels and a fixed 86-pixel bar starts at x + 232 on a faint
    /// backing strip.
    /// </summary>
    private static void DrawWeaponRow(float x, float y, string label, bool selected, string stateText, float bar01, bool isHeat)
    {
        var style = selected ? _weaponActiveStyle! : _weaponIdleStyle!;
        var prefix = selected ? "▶ " : "   ";
        GUI.Label(new Rect(x, y, 235f, 26f), prefix + label, style);

        var barX = x + 232f;
        var barW = 86f;
        DrawRect(barX, y + 7f, barW, 12f, new Color(1f, 1f, 1f, 0.14f));
        Color fill;
        if (isHeat)
        {
            // Color.Lerp clamps its factor, so heat above 1 stays fully red.
            fill = Color.Lerp(new Color(0.35f, 0.95f, 0.55f, 0.90f), new Color(1f, 0.28f, 0.20f, 0.95f), bar01);
        }
        else
        {
            // Reload bars are green only when complete and amber while filling.
            fill = bar01 >= 0.999f ? new Color(0.45f, 1f, 0.62f, 0.92f) : new Color(1f, 0.76f, 0.28f, 0.92f);
        }
        DrawRect(barX, y + 7f, barW * Mathf.Clamp01(bar01), 12f, fill);
    }

    /// <summary>
    /// Draws only the sight for the selected weapon. Each sight is built from DrawRect bars centred
    /// on the screen middle.
    /// </summary>
    private static void DrawWeaponReticle(float cx, float cy, Ac130Weapon weapon, Color col, float r105, float r40, float heat25)
    {
        switch (weapon)
        {
            case Ac130Weapon.Howitzer105mm:
                // Corner-bracket box + gap crosshair for clean visibility at distance.
                const float ringR = 46f;
                // A 92-pixel bracket box. The crosshair arms below start 60 pixels from centre,
                // leaving a clear gap around the aim point.
                DrawCornerBracket(cx - ringR, cy - ringR, ringR * 2f, ringR * 2f, 20f, 2f, col);
                DrawRect(cx - 185f, cy - 1f, 125f, 2f, col); DrawRect(cx + 60f, cy - 1f, 125f, 2f, col);
                DrawRect(cx - 1f, cy - 155f, 2f, 95f, col); DrawRect(cx - 1f, cy + 60f, 2f, 95f, col);
                DrawRect(cx - 2f, cy - 2f, 4f, 4f, col);
                // Reload sweep bar
                if (r105 < 0.999f)
                {
                    DrawRect(cx - 46f, cy + 56f, 92f, 6f, new Color(0f, 0f, 0f, 0.6f));
                    // The reload bar sits just under the bracket box and fills left to right with
                    // r105.
                    DrawRect(cx - 46f, cy + 56f, 92f * r105, 6f, new Color(1f, 0.78f, 0.28f, 0.95f));
                }
                break;

            case Ac130Weapon.Bofors40mm:
                // Crosshair with mil-marks.
                DrawRect(cx - 95f, cy - 1f, 75f, 2f, col); DrawRect(cx + 20f, cy - 1f, 75f, 2f, col);
                DrawRect(cx - 1f, cy - 95f, 2f, 75f, col); DrawRect(cx - 1f, cy + 20f, 2f, 75f, col);
                // Tick marks at 22, 44 and 66 pixels to the left, right and below the centre; none
                // are drawn above.
                for (var m = 1; m <= 3; m++)
                {
                    var off = 22f * m;
                    DrawRect(cx - off, cy - 5f, 2f, 10f, col);
                    DrawRect(cx + off, cy - 5f, 2f, 10f, col);
                    DrawRect(cx - 5f, cy + off, 10f, 2f, col);
                }
                DrawCornerBracket(cx - 22f, cy - 22f, 44f, 44f, 8f, 2f, col);
                break;

            case Ac130Weapon.Gatling25mm:
                // Compact sight; the bracket widens with barrel heat.
                var heatBoost = 14f + heat25 * 14f;
                DrawCornerBracket(cx - heatBoost, cy - heatBoost, heatBoost * 2f, heatBoost * 2f, 7f, 2f, col);
                DrawRect(cx - 38f, cy - 1f, 20f, 2f, col); DrawRect(cx + 18f, cy - 1f, 20f, 2f, col);
                DrawRect(cx - 1f, cy - 38f, 2f, 20f, col); DrawRect(cx - 1f, cy + 18f, 2f, 20f, col);
                DrawRect(cx - 1.5f, cy - 1.5f, 3f, 3f, col);
                break;
        }
    }

    /// <summary>
    /// Places 3-pixel dots along the four diagonals, from 3 pixels out to len in steps of 2. A
    /// length of 11 gives five dots per diagonal (3, 5, 7, 9, 11) and 16 gives seven (3 to 15).
    /// </summary>
    private static void DrawHitMarker(float cx, float cy, Color col, float len)
    {
        for (var i = 3; i <= (int)len; i += 2)
        {
            const float t = 3f;
            DrawRect(cx - i - t * 0.5f, cy - i - t * 0.5f, t, t, col);
            DrawRect(cx + i - t * 0.5f, cy - i - t * 0.5f, t, t, col);
            DrawRect(cx - i - t * 0.5f, cy + i - t * 0.5f, t, t, col);
            DrawRect(cx + i - t * 0.5f, cy + i - t * 0.5f, t, t, col);
        }
    }

    /// <summary>
    /// Rotates the GUI matrix about point a and draws a horizontal strip of the full length, then
    /// restores the matrix and colour so later drawing is unrotated. Segments shorter than one
    /// pixel are skipped.
    /// </summary>
    private static void DrawLine2D(Vector2 a, Vector2 b, float thickness, Color col)
    {
        var d = b - a;
        var len = d.magnitude;
        if (len < 1f) return;
        var angle = Mathf.Atan2(d.y, d.x) * Mathf.Rad2Deg;
        var prevMatrix = GUI.matrix;
        var prevColor = GUI.color;
        GUI.color = col;
        GUIUtility.RotateAroundPivot(angle, a);
        GUI.DrawTexture(new Rect(a.x, a.y - thickness * 0.5f, len, thickness), _px!);
        GUI.matrix = prevMatrix;
        GUI.color = prevColor;
    }

    /// <summary>
    /// Per-enemy state that outlives a frame, keyed by Unity instance ID: the last drawn screen
    /// position, the last sampled world position and a smoothed world velocity.
    /// </summary>
    private static readonly Dictionary<int, Vector2> _smoothedScreenPos = new(128);
    private static readonly Dictionary<int, Vector3> _prevWorldPos = new(128);
    private static readonly Dictionary<int, Vector3> _smoothedWorldVel = new(128);
    /// <summary>
    /// Unscaled time of the last velocity sample, shared by all enemies so they are sampled in the
    /// same frame.
    /// </summary>
    private static float _lastVelSampleTime;

    private static void DrawTargetBrackets(Camera cam, float sw, float sh, bool trackBoxesEnabled)
    {
        if (cam == null) return;
        var now = Time.unscaledTime;
        // frameDt is the time since the last sample, clamped to 5–250 ms so a long pause cannot
        // shrink velocities to nothing. Velocities are resampled at most once every 15 ms.
        var frameDt = Mathf.Clamp(now - _lastVelSampleTime, 0.005f, 0.25f);
        var sampleVel = now - _lastVelSampleTime >= 0.015f;
        if (sampleVel) _lastVelSampleTime = now;

        // --- Enemies: red corner brackets with predictive-lead tick ---
        if (trackBoxesEnabled)
        {
            // All enemy controllers are searched each frame while tracking is on.
            var enemies = Object.FindObjectsByType<EnemyController>(FindObjectsSortMode.None);
            var enemyCol = new Color(1f, 0.28f, 0.22f, 0.90f);
            var bossCol = new Color(1f, 0.76f, 0.16f, 0.98f);
            var lockedCol = new Color(1f, 0.94f, 0.38f, 0.98f);
            var centreX = sw * 0.5f; var centreY = sh * 0.5f;
            var pulse = 1f + Mathf.Sin(now * 7f) * 0.16f;

            var nearestEnemyId = 0;
            // 16900 is 130 squared, so only an enemy within 130 pixels of the screen centre can
            // become the locked target; otherwise nearestEnemyId stays 0.
            var nearestScreenDistSq = 16900f;
            float nearestDepth = 0f;

            // Update smoothing and find the enemy nearest the screen center
            for (var i = 0; i < enemies.Length; i++)
            {
                var e = enemies[i];
                if (e == null || e.isDead || !e.gameObject.activeInHierarchy) continue;
                var id = e.GetInstanceID();
                // The tracked point is one metre above the enemy's pivot.
                var worldPos = e.transform.position + Vector3.up * 1.0f;

                if (sampleVel)
                {
                    if (_prevWorldPos.TryGetValue(id, out var prevWorldPos))
                    {
                        // The first sample only records a position. The second seeds the smoothed
                        // velocity with the raw value, and later samples blend in 25% of each new
                        // raw velocity.
                        var instVel = (worldPos - prevWorldPos) / frameDt;
                        var curVel = _smoothedWorldVel.TryGetValue(id, out var existVel) ? existVel : instVel;
                        _smoothedWorldVel[id] = Vector3.Lerp(curVel, instVel, 0.25f);
                    }
                    _prevWorldPos[id] = worldPos;
                }

                var sp = cam.WorldToScreenPoint(worldPos);
                // Skips points behind or too near the camera and those within 20 pixels of an
                // edge. Unity screen Y counts from the bottom, so it is flipped for GUI
                // coordinates.
                if (sp.z <= 1f || sp.x < 20f || sp.x > sw - 20f || sp.y < 20f || sp.y > sh - 20f) continue;
                var rawScreen = new Vector2(sp.x, sh - sp.y);

                if (_smoothedScreenPos.TryGetValue(id, out var existingSmoothed))
                {
                    // Jumps of 220 pixels or more snap straight to the new position; smaller moves
                    // ease toward it. At frameDt 0.02 the blend factor is 0.36.
                    if ((existingSmoothed - rawScreen).sqrMagnitude < 220f * 220f)
                        rawScreen = Vector2.Lerp(existingSmoothed, rawScreen, Mathf.Clamp01(frameDt * 18f));
                }
                _smoothedScreenPos[id] = rawScreen;

                // Squared distance from the screen centre; the smallest one wins the lock.
                var d2 = (rawScreen.x - centreX) * (rawScreen.x - centreX) + (rawScreen.y - centreY) * (rawScreen.y - centreY);
                if (d2 < nearestScreenDistSq)
                {
                    nearestScreenDistSq = d2;
                    nearestEnemyId = id;
                    nearestDepth = sp.z;
                }
            }

            // Draw smoothed boxes
            for (var i = 0; i < enemies.Length; i++)
            {
                var e = enemies[i];
                if (e == null || e.isDead || !e.gameObject.activeInHierarchy) continue;
                var id = e.GetInstanceID();
                // The second pass repeats the on-screen test, so a smoothed position left over
                // from an enemy now off screen is never drawn.
                if (!_smoothedScreenPos.TryGetValue(id, out var screenPos)) continue;

                var sp = cam.WorldToScreenPoint(e.transform.position + Vector3.up * 1.0f);
                if (sp.z <= 1f || sp.x < 20f || sp.x > sw - 20f || sp.y < 20f || sp.y > sh - 20f) continue;

                var isBoss = e.IsEliteBoss;
                var isLocked = id == nearestEnemyId;

                // Bosses are 30 pixels and pulse by 16%, the locked target is 24 and the rest are
                // 18. A locked boss keeps the boss size but takes the lock colour.
                var size = (isBoss ? 30f : isLocked ? 24f : 18f) * (isBoss ? pulse : 1f);
                var col = isLocked ? lockedCol : isBoss ? bossCol : enemyCol;
                DrawCornerBracket(screenPos.x - size * 0.5f, screenPos.y - size * 0.5f, size, size, isBoss ? 10f : 6f, 2f, col);

                if (isLocked)
                {
                    DrawRect(screenPos.x - size * 0.5f - 4f, screenPos.y - 1f, 4f, 2f, lockedCol);
                    DrawRect(screenPos.x + size * 0.5f, screenPos.y - 1f, 4f, 2f, lockedCol);
                    DrawRect(screenPos.x - 1f, screenPos.y - size * 0.5f - 4f, 2f, 4f, lockedCol);
                    DrawRect(screenPos.x - 1f, screenPos.y + size * 0.5f, 2f, 4f, lockedCol);
                    // The label shows the camera-space depth of the locked target.
                    GUI.Label(new Rect(screenPos.x - 55f, screenPos.y + size * 0.5f + 2f, 110f, 16f), $"TRK {nearestDepth:0}m", _monoSmall!);
                }
                else if (isBoss)
                {
                    // small center dot marking a boss
                    DrawRect(screenPos.x - 2f, screenPos.y - 2f, 4f, 4f, bossCol);
                }

                // Lead intercept prediction line from SMOOTHED velocity
                if (_smoothedWorldVel.TryGetValue(id, out var vel) && vel.sqrMagnitude > 1.2f)
                {
                    // The lead point is where the smoothed velocity carries the target in 0.45
                    // seconds. It is drawn only above about 1.1 units per second, and only when
                    // the line would be between 4 and 80 pixels long.
                    var leadWorld = e.transform.position + Vector3.up * 1.0f + vel * 0.45f;
                    var leadSp = cam.WorldToScreenPoint(leadWorld);
                    if (leadSp.z > 1f)
                    {
                        var leadScreen = new Vector2(leadSp.x, sh - leadSp.y);
                        if ((leadScreen - screenPos).sqrMagnitude > 16f)
                        {
                            if ((leadScreen - screenPos).sqrMagnitude < 80f * 80f)
                            { DrawLine2D(screenPos, leadScreen, 1.5f, new Color(col.r, col.g, col.b, 0.65f)); DrawRect(leadScreen.x - 2, leadScreen.y - 2, 4, 4, col); }
                        }
                    }
                }
            }
        }
        else
        {
            // Positions stored before tracking was turned off are stale, so sampling starts afresh.
            _prevWorldPos.Clear();
            _smoothedWorldVel.Clear();
        }

        // --- Players / allies: cyan brackets with blinking center dot ---
        var blinkOn = ((int)(now * 3.5f) % 2) == 0;
        // The blink flips every 1/3.5 of a second, about 0.29 s, toggling both the bracket alpha
        // and the white centre dot.
        var playerCol = blinkOn ? new Color(0.28f, 0.92f, 1f, 0.95f) : new Color(0.28f, 0.92f, 1f, 0.42f);

        foreach (var player in FirstPersonController.LocalPlayers)
        {
            if (player == null || player.PlayerStats == null || player.PlayerStats.isDead) continue;
            // Allies are marked 1.1 metres above their pivot and use the same visibility margins
            // as enemies.
            var sp = cam.WorldToScreenPoint(player.transform.position + Vector3.up * 1.1f);
            if (sp.z <= 1f || sp.x < 20f || sp.x > sw - 20f || sp.y < 20f || sp.y > sh - 20f) continue;
            var screenY = sh - sp.y;

            DrawCornerBracket(sp.x - 11f, screenY - 11f, 22f, 22f, 6f, 2f, playerCol);
            if (blinkOn) DrawRect(sp.x - 3f, screenY - 3f, 6f, 6f, Color.white);

            // Players without a name are labelled ALLY.
            var label = string.IsNullOrEmpty(player.playerName) ? "ALLY" : player.playerName;
            GUI.Label(new Rect(sp.x - 60f, screenY - 28f, 120f, 18f), label, _monoSmall!);
        }

        // --- The King: green highlight ---
        if (LevelManager.Instance != null && LevelManager.Instance.King != null && !LevelManager.Instance.King.IsDestroyed)
        {
            var king = LevelManager.Instance.King;
            // The protected unit is marked 1.8 metres above its pivot and drawn only while it
            // exists and is not destroyed.
            var sp = cam.WorldToScreenPoint(king.transform.position + Vector3.up * 1.8f);
            if (sp.z > 1f && sp.x > 20f && sp.x < sw - 20f && sp.y > 20f && sp.y < sh - 20f)
            {
                var screenY = sh - sp.y;
                var kingCol = new Color(0.35f, 1f, 0.72f, 0.92f);
                DrawCornerBracket(sp.x - 16f, screenY - 16f, 32f, 32f, 8f, 2f, kingCol);
                GUI.Label(new Rect(sp.x - 50f, screenY - 34f, 100f, 18f), "★ KING", _monoSmall!);
            }
        }
    }

    /// <summary>Ground-operator feedback: gold banner at screen top-center showing the gunner and remaining time.</summary>
    public static void DrawGroundSupportBanner(string gunnerName, float remainingSeconds)
    {
        // Rounding up means a fraction of a second left still shows as 1s.
        EnsureAssets();
        var col = new Color(1f, 0.84f, 0.36f, 0.95f);
        EnsureStyles(col);
        const float w = 440f, h = 32f;
        var x = (Screen.width - w) * 0.5f;
        var y = 58f;
        DrawRect(x, y, w, h, new Color(0.04f, 0.05f, 0.08f, 0.80f));
        DrawCornerBracket(x, y, w, h, 8f, 2f, col);
        GUI.Label(new Rect(x, y + 3f, w, 26f), $"✈  MELRADOR AC-130 OVERHEAD  ({gunnerName}  •  {Mathf.CeilToInt(remainingSeconds)}s)", _monoSmall!);
    }

    /// <summary>Small indicator shown while the player is carrying the AC-130 laptop item.</summary>
    public static void DrawCarryingLaptopHud()
    {
        EnsureAssets();
        var col = new Color(0.45f, 0.96f, 1f, 0.96f);
        EnsureStyles(col);
        const float w = 540f, h = 30f;
        var x = (Screen.width - w) * 0.5f;
        // Sits 154 pixels above the bottom edge, clear of the control strip drawn lower on the
        // gunner screen.
        var y = Screen.height - 154f;
        DrawRect(x, y, w, h, new Color(0.02f, 0.05f, 0.07f, 0.82f));
        DrawCornerBracket(x, y, w, h, 8f, 2f, col);
        GUI.Label(new Rect(x, y + 3f, w, 24f), "CARRYING AC-130 LAPTOP   •   [LMB / F] OPEN & CALL GUNSHIP   •   [R] DROP ANYWHERE", _monoSmall!);
    }
}
