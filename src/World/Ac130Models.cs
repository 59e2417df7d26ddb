/*
 * Every part is a bare GameObject given a MeshFilter and MeshRenderer by AddBox or AddCyl, so
 * parts carry no colliders. Those helpers lazily pull Unity's built-in primitive meshes through
 * EnsurePrimitives and a colour-keyed material from GetLitMaterial, so callers need no set-up call
 * first. All state is static and shared across every build: three meshes, two shaders, the
 * material dictionary and the interactable layer, each filled on first use. The Build methods
 * place parts with hand-tuned local offsets under a fresh root and return that root or a refs
 * object with the transforms, renderers and lights a caller animates. ResetCaches clears only the
 * layer; meshes, shaders and materials persist.
 */
using System.Collections.Generic;
using StONEWARDS;
using UnityEngine;
using UnityEngine.Rendering;

namespace GaltaRia.World
{
    /// <summary>
    /// Procedural gunship + briefcase (mirrors Pod: PrimitiveType boxes/cylinders, no imports).
    /// </summary>
    public static class Ac130Models
    {
        /// <summary>
        /// Keyed by the packed colour-and-emission value built in GetLitMaterial with the smoothness
        /// and metallic values; entries live for the whole session and are reused by every builder.
        /// </summary>
        private static readonly Dictionary<(uint, float, float), Material> _matCache = new Dictionary<(uint, float, float), Material>();
        private static Shader _litShader;
        private static Shader _unlitShader;
        /// <summary>
        /// -1 means unresolved; any value of 0 or more is returned directly by GetInteractableLayer
        /// until ResetCaches sets it back.
        /// </summary>
        private static int _interactableLayer = -1;

        /// <summary>
        /// All three are filled together by EnsurePrimitives, which tests only _cubeMesh to decide
        /// whether filling is needed.
        /// </summary>
        private static Mesh _cubeMesh;
        private static Mesh _cylinderMesh;
        private static Mesh _sphereMesh;

        /// <summary>
        /// Resolves once and caches the result. The first choice is the layer of the first Collider
        /// under the Forge, inactive children included, whose own GameObject has an
        /// ICrosshairTarget. Failing that it uses the Forge's own layer, then the layer named
        /// "Interactable", then 0. The fallback is cached even when no Forge exists yet, so a Forge
        /// that appears later is only consulted after ResetCaches.
        /// </summary>
        public static int GetInteractableLayer()
        {
            if (_interactableLayer >= 0) return _interactableLayer;
            var forge = Object.FindAnyObjectByType<Forge>();
            if (forge != null)
            {
                foreach (var col in forge.GetComponentsInChildren<Collider>(true))
                {
                    // GetComponent looks on the collider's own GameObject only, not its parents or
                    // children.
                    if (col.GetComponent<ICrosshairTarget>() != null)
                    {
                        _interactableLayer = col.gameObject.layer;
                        break;
                    }
                }

                // Reached only when no collider matched, so a Forge with no crosshair targets
                // still gives a layer.
                if (_interactableLayer < 0)
                    _interactableLayer = forge.gameObject.layer;
            }

            if (_interactableLayer < 0)
            {
                int named = LayerMask.NameToLayer("Interactable");
                _interactableLayer = named >= 0 ? named : 0;
            }

            return _interactableLayer;
        }

        /// <summary>
        /// Forces the next GetInteractableLayer call to rescan; cached materials, shaders and
        /// meshes are left as they are.
        /// </summary>
        public static void ResetCaches()
        {
            _interactableLayer = -1;
        }

        /// <summary>
        /// Creates throwaway primitives only to read their shared meshes, then destroys them at
        /// once. The stored references stay valid because CreatePrimitive hands out Unity's
        /// built-in meshes, not per-object copies. Destroying the GameObjects also removes the
        /// colliders CreatePrimitive adds.
        /// </summary>
        private static void EnsurePrimitives()
        {
            if (_cubeMesh != null) return;
            // DestroyImmediate removes each temporary object within this call, so none of them is
            // ever rendered or collides.
            var cube = GameObject.CreatePrimitive(PrimitiveType.Cube);
            _cubeMesh = cube.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(cube);
            var cyl = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            _cylinderMesh = cyl.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(cyl);
            var sph = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            _sphereMesh = sph.GetComponent<MeshFilter>().sharedMesh;
            Object.DestroyImmediate(sph);
        }

        /// <summary>
        /// Returns one shared material per packed key, smoothness and metallic. Red, green and blue
        /// fill the top three bytes of the key, and emission times 25, clamped to 0..255, fills the
        /// low byte. For example (42,46,54) with emission 0 gives 0x2A2E3600. Emission 2.8 gives
        /// (int)70, a low byte of 0x46; 0.35 gives 8; anything above 10.2 clamps to 255.
        /// </summary>
        public static Material GetLitMaterial(Color32 color, float emission = 0f, float smoothness = 0.12f, float metallic = 0.15f)
        {
            // With r of 128 or more the int shift sets the sign bit, and the uint cast keeps the
            // same bit pattern.
            uint key = (uint)(color.r << 24 | color.g << 16 | color.b << 8 | Mathf.Clamp((int)(emission * 25f), 0, 255));
            // Unity's overloaded null check also treats a destroyed material as missing, so it is
            // rebuilt and its dictionary entry overwritten.
            if (_matCache.TryGetValue((key, smoothness, metallic), out var cached) && cached != null) return cached;

            // The shader is chosen only while none is held. The first name that both exists and is
            // supported wins, in the order listed.
            if (_litShader == null)
            {
                string[] names =
                {
                    "Universal Render Pipeline/Lit",
                    "Universal Render Pipeline/Simple Lit",
                    "Standard",
                    "Universal Render Pipeline/Unlit",
                    "Unlit/Color"
                };
                foreach (var n in names)
                {
                    var sh = Shader.Find(n);
                    if (sh != null && sh.isSupported)
                    {
                        _litShader = sh;
                        break;
                    }
                }

                // Last resort: borrow the shader of whichever MeshRenderer Unity finds first in
                // the scene.
                if (_litShader == null)
                {
                    var renderer = Object.FindAnyObjectByType<MeshRenderer>();
                    if (renderer != null && renderer.sharedMaterial != null)
                        _litShader = renderer.sharedMaterial.shader;
                }
            }

            // Sprites/Default is used only when neither lookup produced a shader.
            var mat = new Material(_litShader != null ? _litShader : Shader.Find("Sprites/Default"));
            mat.name = $"AC130_Mat_{key:X8}";
            mat.hideFlags = HideFlags.HideAndDontSave;
            // The colour is carried by a 2x2 point-filtered texture, and both tint properties are
            // set to white so the texture alone decides the hue. Setting both the URP names
            // (_BaseMap, _BaseColor, _Smoothness) and the built-in names (_MainTex, _Color,
            // _Glossiness) lets one path serve whichever shader was chosen. HasProperty skips any
            // name the shader lacks.
            Color c = color;
            var tex = new Texture2D(2, 2, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            tex.wrapMode = TextureWrapMode.Clamp;
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.SetPixels(new[] { c, c, c, c });
            tex.Apply();
            if (mat.HasProperty("_BaseMap")) mat.SetTexture("_BaseMap", tex);
            if (mat.HasProperty("_MainTex")) mat.SetTexture("_MainTex", tex);
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", Color.white);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", Color.white);
            if (mat.HasProperty("_Smoothness")) mat.SetFloat("_Smoothness", smoothness);
            if (mat.HasProperty("_Glossiness")) mat.SetFloat("_Glossiness", smoothness);
            if (mat.HasProperty("_Metallic")) mat.SetFloat("_Metallic", metallic);

            // Emission is applied only above 0.01 and only when the shader exposes _EmissionColor.
            // The HDR colour is the base colour times emission: (65,225,255) at 2.8 gives about
            // (0.71, 2.47, 2.8), bright enough to bloom.
            if (emission > 0.01f && mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                if (mat.HasProperty("_EmissionMap")) mat.SetTexture("_EmissionMap", tex);
                mat.SetColor("_EmissionColor", c * emission);
                mat.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
            }

            // Stored under the key, so later calls with the same colour, emission byte, smoothness
            // and metallic get this same material back.
            _matCache[(key, smoothness, metallic)] = mat;
            return mat;
        }

        /// <summary>
        /// Unlike GetLitMaterial this makes a new material on every call, so each caller gets its
        /// own instance to recolour. The shader is picked in the order URP Unlit, then
        /// Sprites/Default, then the lit shader chosen earlier.
        /// </summary>
        public static Material GetUnlitTracerMaterial(Color color, float hdrMultiplier = 3.5f)
        {
            if (_unlitShader == null)
            {
                _unlitShader = Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Sprites/Default")
                    ?? _litShader;
            }

            var mat = new Material(_unlitShader);
            mat.hideFlags = HideFlags.HideAndDontSave;
            // RGB is scaled for HDR while alpha is restored afterwards. For example (1, 0.5, 0,
            // 0.8) times 3.5 becomes (3.5, 1.75, 0, 0.8), not alpha 2.8.
            Color hdr = color * hdrMultiplier;
            hdr.a = color.a;
            if (mat.HasProperty("_BaseColor")) mat.SetColor("_BaseColor", hdr);
            if (mat.HasProperty("_Color")) mat.SetColor("_Color", hdr);
            if (mat.HasProperty("_EmissionColor"))
            {
                mat.EnableKeyword("_EMISSION");
                mat.SetColor("_EmissionColor", hdr);
            }

            return mat;
        }

        /// <summary>
        /// SetParent with worldPositionStays false makes position, rotation and scale relative to
        /// the parent. The unit cube means localScale equals the box size in parent units. Glowing
        /// boxes (emission above 0.1) and non-shadow-casting boxes don't receive shadows, so
        /// emissive parts stay evenly lit.
        /// </summary>
        private static GameObject AddBox(Transform parent, string name, Vector3 localPos, Vector3 localScale,
            Color32 color, Vector3 localEuler = default, float emission = 0f, float metallic = 0.2f, bool castShadow = true)
        {
            EnsurePrimitives();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localEulerAngles = localEuler;
            go.transform.localScale = localScale;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _cubeMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetLitMaterial(color, emission, 0.14f, metallic);
            mr.shadowCastingMode = castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
            mr.receiveShadows = castShadow && emission <= 0.1f;
            return go;
        }

        /// <summary>
        /// Unity's cylinder is 2 units tall along local Y with radius 0.5, so scale (0.016, 0.085,
        /// 0.016) gives a rod 0.016 wide and 0.17 tall. Unlike AddBox it uses smoothness 0.18 and
        /// leaves receiveShadows at its default.
        /// </summary>
        private static GameObject AddCyl(Transform parent, string name, Vector3 localPos, Vector3 localScale,
            Color32 color, Vector3 localEuler = default, float emission = 0f, float metallic = 0.35f, bool castShadow = true)
        {
            EnsurePrimitives();
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localEulerAngles = localEuler;
            go.transform.localScale = localScale;
            var mf = go.AddComponent<MeshFilter>();
            mf.sharedMesh = _cylinderMesh;
            var mr = go.AddComponent<MeshRenderer>();
            mr.sharedMaterial = GetLitMaterial(color, emission, 0.18f, metallic);
            mr.shadowCastingMode = castShadow ? ShadowCastingMode.On : ShadowCastingMode.Off;
            return go;
        }

        /// <summary>
        /// Fills the shared meshes first, so it is safe to call before any model has been built.
        /// </summary>
        public static Mesh GetSphereMesh()
        {
            EnsurePrimitives();
            return _sphereMesh;
        }

        public static Mesh GetCubeMesh()
        {
            EnsurePrimitives();
            return _cubeMesh;
        }

        /// <summary>
        /// Handles returned by BuildWorldBriefcase, so a caller can hinge the lid, change the
        /// screen, drive the beacon and show the hand rig without searching the hierarchy.
        /// </summary>
        public sealed class BriefcaseVisualRefs
        {
            public GameObject Root;
            public Transform LidPivot;
            public MeshRenderer ScreenRenderer;
            public Light BeaconLight;
            public GameObject KingHandsRoot;
        }

        /// <summary>
        /// Handles returned by BuildFpsLaptopRig: the hinge, the right-hand transform and the
        /// screen's scan-bar renderer.
        /// </summary>
        public sealed class FpsLaptopRefs
        {
            public GameObject Root;
            public Transform LidPivot;
            public Transform RightHand;
            public MeshRenderer ScreenScanBar;
        }

        /// <summary>
        /// Handles returned by BuildGunshipAirframe. Propellers holds four hubs in the order of the
        /// engine X positions, and the three muzzles are empty transforms at the barrel tips.
        /// </summary>
        public sealed class GunshipVisualRefs
        {
            public GameObject Root;
            public Transform[] Propellers;
            public Transform Muzzle25mm;
            public Transform Muzzle40mm;
            public Transform Muzzle105mm;
            public Transform Barrel105mm;
            public Light MuzzleFlashLight;
            public MeshRenderer StrobeTail;
        }

        /// <summary>World-space briefcase pickup (Landstalker laptop inspired).</summary>
        public static BriefcaseVisualRefs BuildWorldBriefcase(Transform parent)
        {
            // Every colour here is opaque; colours repeated across parts share one cached material
            // per emission level.
            Color32 shell = new Color32(42, 46, 54, 255);
            Color32 rib = new Color32(64, 70, 82, 255);
            Color32 brass = new Color32(208, 162, 62, 255);
            Color32 accent = new Color32(65, 225, 255, 255);
            Color32 amber = new Color32(255, 175, 40, 255);
            Color32 key = new Color32(95, 102, 114, 255);

            var root = new GameObject("BriefcaseVisual");
            root.transform.SetParent(parent, false);

            // The shell is 0.11 tall and centred at y 0.055, so it spans y 0 to 0.11 with its
            // bottom on the root's origin.
            AddBox(root.transform, "BaseShell", new Vector3(0f, 0.055f, 0f), new Vector3(0.58f, 0.11f, 0.42f), shell, metallic: 0.45f);
            // Five ribs at x = -0.21, -0.105, 0, 0.105 and 0.21, each a little taller and deeper
            // than the shell so they stand out from it.
            for (int i = -2; i <= 2; i++)
                AddBox(root.transform, "Rib", new Vector3(i * 0.105f, 0.056f, 0f), new Vector3(0.025f, 0.116f, 0.432f), rib, metallic: 0.5f);
            // The four sign pairs put a corner post at each (±0.285, ±0.205), on the shell's outer
            // corners.
            foreach (float sx in new[] { -1f, 1f })
                foreach (float sz in new[] { -1f, 1f })
                    AddBox(root.transform, "BrassCorner", new Vector3(sx * 0.285f, 0.06f, sz * 0.205f),
                        new Vector3(0.055f, 0.125f, 0.055f), brass, metallic: 0.7f);

            // The handle sits at z 0.225 to 0.252, just past the shell's front face at z 0.21.
            AddBox(root.transform, "HandlePostL", new Vector3(-0.09f, 0.06f, 0.225f), new Vector3(0.025f, 0.03f, 0.04f), brass, metallic: 0.7f);
            AddBox(root.transform, "HandlePostR", new Vector3(0.09f, 0.06f, 0.225f), new Vector3(0.025f, 0.03f, 0.04f), brass, metallic: 0.7f);
            AddBox(root.transform, "HandleGrip", new Vector3(0f, 0.06f, 0.252f), new Vector3(0.21f, 0.032f, 0.028f), shell, metallic: 0.3f);

            AddBox(root.transform, "LatchL", new Vector3(-0.18f, 0.1f, 0.216f), new Vector3(0.045f, 0.055f, 0.018f), brass, metallic: 0.75f);
            AddBox(root.transform, "LatchR", new Vector3(0.18f, 0.1f, 0.216f), new Vector3(0.045f, 0.055f, 0.018f), brass, metallic: 0.75f);

            // The deck spans y 0.106 to 0.118; the keys above it start at y 0.116.
            AddBox(root.transform, "InnerDeck", new Vector3(0f, 0.112f, 0f), new Vector3(0.52f, 0.012f, 0.36f), new Color32(28, 31, 36, 255), metallic: 0.2f);
            // Three rows of nine keys make 27 boxes. Only row 0, column 4 (x 0.184, z 0.02) is red
            // and glows at emission 1.2.
            for (int row = 0; row < 3; row++)
            {
                for (int col = -4; col <= 4; col++)
                {
                    Color32 keyCap = (row == 0 && col == 4) ? new Color32(220, 60, 45, 255) : key;
                    AddBox(root.transform, "Key", new Vector3(col * 0.046f, 0.122f, 0.02f + row * 0.048f),
                        new Vector3(0.034f, 0.012f, 0.034f), keyCap, emission: (row == 0 && col == 4) ? 1.2f : 0f, metallic: 0.2f);
                }
            }

            // The rod is 0.17 tall around y 0.19, reaching y 0.275, and the glowing tip cube is
            // centred just above at 0.28.
            AddCyl(root.transform, "Antenna", new Vector3(0.23f, 0.19f, -0.14f), new Vector3(0.016f, 0.085f, 0.016f), brass, metallic: 0.6f);
            AddBox(root.transform, "AntennaTip", new Vector3(0.23f, 0.28f, -0.14f), new Vector3(0.028f, 0.028f, 0.028f), accent, emission: 2.8f, castShadow: false);

            // The pivot sits on the shell's top rear edge (y 0.11, z -0.205). Children are shifted
            // +0.205 in z so the closed lid lies over the base. Rotating the pivot about its local
            // X swings the lid on that rear hinge.
            var lid = new GameObject("LidPivot");
            lid.transform.SetParent(root.transform, false);
            lid.transform.localPosition = new Vector3(0f, 0.11f, -0.205f);
            AddBox(lid.transform, "LidShell", new Vector3(0f, 0.028f, 0.205f), new Vector3(0.58f, 0.055f, 0.42f), shell, metallic: 0.45f);
            AddBox(lid.transform, "TopPlate", new Vector3(0f, 0.058f, 0.205f), new Vector3(0.34f, 0.008f, 0.2f), rib, metallic: 0.55f);
            // Gryphon wings + Iron Throne seat (symbols on the lid crest).
            AddBox(lid.transform, "WingEmblem", new Vector3(0f, 0.064f, 0.205f), new Vector3(0.26f, 0.008f, 0.045f), brass, emission: 0.35f, metallic: 0.8f);
            AddBox(lid.transform, "FuselageEmblem", new Vector3(0f, 0.065f, 0.205f), new Vector3(0.05f, 0.008f, 0.15f), brass, emission: 0.35f, metallic: 0.8f);
            AddBox(lid.transform, "RuneCore", new Vector3(0f, 0.068f, 0.205f), new Vector3(0.045f, 0.01f, 0.045f), accent, emission: 2.6f, metallic: 0.2f, castShadow: false);
            AddBox(lid.transform, "StatusLedL", new Vector3(-0.22f, 0.06f, 0.36f), new Vector3(0.03f, 0.012f, 0.02f), amber, emission: 2.2f, castShadow: false);
            AddBox(lid.transform, "StatusLedR", new Vector3(0.22f, 0.06f, 0.36f), new Vector3(0.03f, 0.012f, 0.02f), accent, emission: 2.2f, castShadow: false);
            // The screen sits at the lid's underside (y about 0.001 above the hinge), so it faces
            // the keyboard while closed and shows as the lid opens. Its emission 1.8 gives a lit
            // display.
            var screen = AddBox(lid.transform, "LaptopScreen", new Vector3(0f, 0.001f, 0.205f), new Vector3(0.48f, 0.006f, 0.32f),
                new Color32(18, 42, 32, 255), emission: 1.8f, castShadow: false);

            // The point light sits 0.38 above the case with no shadows; the caller reaches it
            // through BeaconLight.
            var beaconGo = new GameObject("BeaconLight");
            beaconGo.transform.SetParent(root.transform, false);
            beaconGo.transform.localPosition = new Vector3(0f, 0.38f, 0f);
            var beacon = beaconGo.AddComponent<Light>();
            beacon.type = LightType.Point;
            beacon.color = new Color(0.35f, 0.88f, 1f);
            beacon.range = 5.5f;
            beacon.intensity = 1.6f;
            beacon.shadows = LightShadows.None;

            // King gauntlets (hidden until judgement) — massive wrist guards hovering over the case.
            var kingRig = new GameObject("KingHandsRig");
            // Hand parts hang off this separate root so the whole pair can be toggled with one
            // SetActive.
            kingRig.transform.SetParent(root.transform, false);
            Color32 gold = new Color32(232, 184, 62, 255);
            Color32 crimson = new Color32(148, 34, 42, 255);
            Color32 leather = new Color32(82, 54, 34, 255);
            // The side values -1 and +1 mirror each palm, bracer and sleeve across the case,
            // stepping back in z from palm to sleeve.
            foreach (float side in new[] { -1f, 1f })
            {
                AddBox(kingRig.transform, "KingPalm", new Vector3(side * 0.24f, 0.02f, -0.02f),
                    new Vector3(0.11f, 0.07f, 0.14f), leather, metallic: 0.2f, castShadow: false);
                AddBox(kingRig.transform, "KingGoldBracer", new Vector3(side * 0.25f, 0.03f, -0.13f),
                    new Vector3(0.125f, 0.095f, 0.11f), gold, metallic: 0.8f, castShadow: false);
                AddBox(kingRig.transform, "KingSleeve", new Vector3(side * 0.26f, 0.04f, -0.23f),
                    new Vector3(0.135f, 0.11f, 0.14f), crimson, metallic: 0.15f, castShadow: false);
            }
            // The rig is built inactive and stays hidden until a caller enables it through
            // KingHandsRoot.
            kingRig.SetActive(false);

            return new BriefcaseVisualRefs
            {
                Root = root,
                LidPivot = lid.transform,
                ScreenRenderer = screen.GetComponent<MeshRenderer>(),
                BeaconLight = beacon,
                KingHandsRoot = kingRig
            };
        }

        /// <summary>
        /// Handheld briefcase carried in front of the first-person camera,
        /// cradled by a leather gauntlet.
        /// </summary>
        public static GameObject BuildFpsCarriedBriefcaseRig(Transform cameraTransform)
        {
            Color32 shell = new Color32(40, 44, 52, 255);
            Color32 brass = new Color32(212, 166, 64, 255);
            Color32 accent = new Color32(65, 225, 255, 255);
            Color32 skin = new Color32(92, 62, 38, 255);
            Color32 leather = new Color32(68, 74, 86, 255);

            // Parented to the camera, so the case follows every view movement. Its local offset
            // places it lower right and ahead of the eye, with a slight tilt.
            var rig = new GameObject("AC130_FPSCarriedCase");
            rig.transform.SetParent(cameraTransform, false);
            rig.transform.localPosition = new Vector3(0.30f, -0.27f, 0.54f);
            rig.transform.localEulerAngles = new Vector3(12f, -22f, 8f);

            // Compact dark case with brass bands and a cyan beacon pip.
            AddBox(rig.transform, "CaseBody", Vector3.zero, new Vector3(0.38f, 0.095f, 0.28f),
                shell, metallic: 0.45f, castShadow: false);
            // All parts in this rig pass castShadow false, so the hand-held model neither casts
            // nor receives shadows.
            AddBox(rig.transform, "BrassBandL", new Vector3(-0.14f, 0f, 0f),
                new Vector3(0.025f, 0.102f, 0.288f), brass, metallic: 0.75f, castShadow: false);
            AddBox(rig.transform, "BrassBandR", new Vector3(0.14f, 0f, 0f),
                new Vector3(0.025f, 0.102f, 0.288f), brass, metallic: 0.75f, castShadow: false);
            AddBox(rig.transform, "TopInsignia", new Vector3(0f, 0.05f, 0f),
                new Vector3(0.18f, 0.008f, 0.04f), brass, emission: 0.4f, metallic: 0.8f, castShadow: false);
            AddBox(rig.transform, "BeaconPip", new Vector3(-0.14f, 0.054f, -0.10f),
                new Vector3(0.026f, 0.012f, 0.026f), accent, emission: 2.8f, castShadow: false);

            // A gauntlet cradling the case, tucked low so it reads as held
            // rather than floating.
            AddBox(rig.transform, "CarryPalm", new Vector3(0.16f, -0.025f, -0.06f),
                new Vector3(0.09f, 0.065f, 0.12f), skin, castShadow: false);
            // Both hand parts sit on the +X side, beside the case's right band at x 0.14.
            AddBox(rig.transform, "CarryCuff", new Vector3(0.18f, -0.035f, -0.16f),
                new Vector3(0.105f, 0.08f, 0.10f), leather, metallic: 0.5f, castShadow: false);

            return rig;
        }

        /// <summary>
        /// Builds a camera-parented laptop: base, keyboard, two hand blocks and a hinged lid
        /// carrying a glowing reticle and scan bar. Every part casts no shadows.
        /// </summary>
        public static FpsLaptopRefs BuildFpsLaptopRig(Transform cameraTransform)
        {
            Color32 shell = new Color32(36, 40, 48, 255);
            Color32 brass = new Color32(212, 166, 64, 255);
            Color32 accent = new Color32(95, 255, 145, 255);
            Color32 skin = new Color32(92, 62, 38, 255);
            Color32 leather = new Color32(68, 74, 86, 255);

            var rig = new GameObject("AC130_FPSLaptopRig");
            rig.transform.SetParent(cameraTransform, false);
            // Near face + halfway lower shell — laptop style, not a plate on your chest.
            rig.transform.localPosition = new Vector3(0f, -0.26f, 0.52f);
            // Pitches the whole rig 14 degrees about X so the keyboard tilts toward the viewer.
            rig.transform.localEulerAngles = new Vector3(14f, 0f, 0f);

            // The base is 0.42 wide, so its sides are at x ±0.21; the brass trims sit on those
            // sides.
            AddBox(rig.transform, "Base", Vector3.zero, new Vector3(0.42f, 0.026f, 0.28f), shell, metallic: 0.45f, castShadow: false);
            AddBox(rig.transform, "BrassTrimL", new Vector3(-0.212f, 0.002f, 0f), new Vector3(0.012f, 0.03f, 0.285f), brass, metallic: 0.75f, castShadow: false);
            AddBox(rig.transform, "BrassTrimR", new Vector3(0.212f, 0.002f, 0f), new Vector3(0.012f, 0.03f, 0.285f), brass, metallic: 0.75f, castShadow: false);

            // Again 27 keys. Only row 2, column 3 (x 0.114, z 0.044) is orange-red and glows at
            // emission 1.6.
            for (int row = 0; row < 3; row++)
            {
                for (int col = -4; col <= 4; col++)
                {
                    Color32 key = (row == 2 && col == 3) ? new Color32(255, 90, 50, 255) : new Color32(78, 84, 96, 255);
                    AddBox(rig.transform, "Key", new Vector3(col * 0.038f, 0.017f, -0.04f + row * 0.042f),
                        new Vector3(0.028f, 0.01f, 0.028f), key, emission: (row == 2 && col == 3) ? 1.6f : 0f, metallic: 0.2f, castShadow: false);
                }
            }

            // The left hand sits at x -0.23, just outside the base's left side, with its cuff
            // behind it in z.
            var lg = new GameObject("LeftGauntlet");
            lg.transform.SetParent(rig.transform, false);
            lg.transform.localPosition = new Vector3(-0.23f, -0.01f, -0.06f);
            AddBox(lg.transform, "PalmL", Vector3.zero, new Vector3(0.085f, 0.055f, 0.11f), skin, metallic: 0.2f, castShadow: false);
            AddBox(lg.transform, "CuffL", new Vector3(-0.02f, -0.01f, -0.09f), new Vector3(0.095f, 0.068f, 0.09f), leather, metallic: 0.5f, castShadow: false);

            // The right hand rests above the keyboard's right half, y 0.05 over the base. It is
            // returned as RightHand so a caller can move it independently.
            var rg = new GameObject("RightGauntlet");
            rg.transform.SetParent(rig.transform, false);
            rg.transform.localPosition = new Vector3(0.14f, 0.05f, 0.08f);
            AddBox(rg.transform, "PalmR", Vector3.zero, new Vector3(0.085f, 0.052f, 0.11f), skin, metallic: 0.2f, castShadow: false);
            AddBox(rg.transform, "FingerR", new Vector3(-0.015f, -0.008f, 0.068f), new Vector3(0.026f, 0.024f, 0.048f), skin, metallic: 0.2f, castShadow: false);
            AddBox(rg.transform, "CuffR", new Vector3(0.02f, -0.01f, -0.09f), new Vector3(0.095f, 0.068f, 0.09f), leather, metallic: 0.5f, castShadow: false);

            // Lid half on its hinge pivot.
            var lid = new GameObject("LidPivot");
            lid.transform.SetParent(rig.transform, false);
            // The hinge sits on the base's far edge (z 0.138, about half the 0.28 depth). Lid
            // parts are offset -0.138 so an unrotated lid covers the keyboard. Rotating about X
            // lifts it.
            lid.transform.localPosition = new Vector3(0f, 0.014f, 0.138f);
            AddBox(lid.transform, "LidBack", new Vector3(0f, 0.012f, -0.138f), new Vector3(0.42f, 0.02f, 0.28f), shell, metallic: 0.45f, castShadow: false);
            // Screen parts sit at negative local y, under the lid back, so they face the keys when
            // closed and the viewer when open.
            AddBox(lid.transform, "ScreenBg", new Vector3(0f, -0.001f, -0.138f), new Vector3(0.37f, 0.004f, 0.23f),
                new Color32(12, 26, 20, 255), emission: 1.4f, castShadow: false);
            AddBox(lid.transform, "ReticleH", new Vector3(0f, -0.004f, -0.138f), new Vector3(0.18f, 0.003f, 0.008f), accent, emission: 2.8f, castShadow: false);
            AddBox(lid.transform, "ReticleV", new Vector3(0f, -0.004f, -0.138f), new Vector3(0.008f, 0.003f, 0.14f), accent, emission: 2.8f, castShadow: false);
            // The bar is placed off-centre inside the screen and returned as ScreenScanBar so its
            // renderer can be driven separately.
            var scanBar = AddBox(lid.transform, "ScanBar", new Vector3(-0.08f, -0.005f, -0.2f), new Vector3(0.22f, 0.003f, 0.018f),
                accent, emission: 3.2f, castShadow: false);

            return new FpsLaptopRefs
            {
                Root = rig,
                LidPivot = lid.transform,
                RightHand = rg.transform,
                ScreenScanBar = scanBar.GetComponent<MeshRenderer>()
            };
        }

        /// <summary>
        /// Builds the airframe nose toward +Z, with the guns on the -X side. None of its parts
        /// casts shadows. The muzzles, propeller hubs, howitzer pivot and flash light are returned
        /// so a caller can spin, fire and flash them.
        /// </summary>
        public static GunshipVisualRefs BuildGunshipAirframe(Transform parent)
        {
            Color32 hull = new Color32(54, 60, 70, 255);
            Color32 belly = new Color32(36, 40, 48, 255);
            Color32 rib = new Color32(76, 84, 96, 255);
            Color32 brass = new Color32(198, 152, 58, 255);
            Color32 tireDark = new Color32(28, 30, 35, 255);
            Color32 glass = new Color32(85, 210, 245, 255);
            Color32 navRed = new Color32(255, 55, 45, 255);
            Color32 navGreen = new Color32(55, 255, 95, 255);
            Color32 strobe = new Color32(255, 195, 70, 255);

            var root = new GameObject("IronspectreAirframe");
            root.transform.SetParent(parent, false);

            // —— Fuselage (low-poly tapered sum of boxes)
            AddBox(root.transform, "FuselageCore", new Vector3(0f, 0f, 0.5f), new Vector3(3.1f, 3f, 13.5f), hull, metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "FuselageBelly", new Vector3(0f, -1.35f, 0.5f), new Vector3(2.8f, 0.6f, 13f), belly, metallic: 0.3f, castShadow: false);
            AddBox(root.transform, "SpineRidge", new Vector3(0f, 1.65f, 0.2f), new Vector3(1.6f, 0.45f, 11.5f), rib, metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "NoseFore", new Vector3(0f, -0.15f, 8.2f), new Vector3(2.55f, 2.35f, 2.6f), hull, metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "Radome", new Vector3(0f, -0.45f, 9.9f), new Vector3(1.65f, 1.45f, 1.4f), belly, metallic: 0.25f, castShadow: false);
            // Positional arguments: tilted 18 degrees about X, emission 1.5, metallic 0.2, no
            // shadow.
            AddBox(root.transform, "CockpitWindshield", new Vector3(0f, 0.72f, 8.65f), new Vector3(2.15f, 0.62f, 1.35f), glass, new Vector3(18f, 0f, 0f), 1.5f, 0.2f, false);
            AddBox(root.transform, "BrassNoseBand", new Vector3(0f, -0.45f, 9.15f), new Vector3(2.62f, 0.28f, 0.35f), brass, metallic: 0.75f, castShadow: false);

            // —— Tail (centreline stern is the AC-130 signature)
            AddBox(root.transform, "TailCone", new Vector3(0f, 0.45f, -7.8f), new Vector3(2.45f, 2.15f, 4.2f), hull, new Vector3(-10f, 0f, 0f), metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "TailAft", new Vector3(0f, 0.95f, -10.5f), new Vector3(1.55f, 1.45f, 2.4f), hull, metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "VerticalFin", new Vector3(0f, 3.65f, -10.1f), new Vector3(0.48f, 4.8f, 3.4f), hull, new Vector3(-14f, 0f, 0f), metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "FinTopCap", new Vector3(0f, 6.05f, -10.7f), new Vector3(0.54f, 0.38f, 2.2f), brass, metallic: 0.7f, castShadow: false);
            // The strobe glows at emission 4, cache byte 100. Its renderer is returned as
            // StrobeTail so a caller can switch or tint it.
            var strobeTail = AddBox(root.transform, "TailStrobe", new Vector3(0f, 6.35f, -11.4f), new Vector3(0.45f, 0.45f, 0.45f), strobe, emission: 4f, castShadow: false);
            AddBox(root.transform, "HStab", new Vector3(0f, 1.35f, -10.4f), new Vector3(9.6f, 0.32f, 2.3f), rib, metallic: 0.35f, castShadow: false);

            // High straight wing + gunship tip caps (port red / star green)
            AddBox(root.transform, "MainWing", new Vector3(0f, 1.55f, 1.4f), new Vector3(27.5f, 0.48f, 3.6f), hull, metallic: 0.35f, castShadow: false);
            AddBox(root.transform, "WingStripePort", new Vector3(-9.5f, 1.57f, 1.4f), new Vector3(1.1f, 0.52f, 3.65f), brass, metallic: 0.7f, castShadow: false);
            AddBox(root.transform, "WingStripeStar", new Vector3(9.5f, 1.57f, 1.4f), new Vector3(1.1f, 0.52f, 3.65f), brass, metallic: 0.7f, castShadow: false);
            AddBox(root.transform, "NavPortRed", new Vector3(-13.85f, 1.55f, 1.4f), new Vector3(0.55f, 0.55f, 0.85f), navRed, emission: 4.2f, castShadow: false);
            AddBox(root.transform, "NavStarGreen", new Vector3(13.85f, 1.55f, 1.4f), new Vector3(0.55f, 0.55f, 0.85f), navGreen, emission: 4.2f, castShadow: false);

            // Four engines along the wing, each with a spinning prop hub.
            float[] enginesX = { -10.2f, -5.4f, 5.4f, 10.2f };
            var propellers = new Transform[4];
            for (int i = 0; i < 4; i++)
            {
                float ex = enginesX[i];
                AddBox(root.transform, $"Nacelle_{i}", new Vector3(ex, 1.05f, 2.6f), new Vector3(1.25f, 1.25f, 3.6f), belly, metallic: 0.4f, castShadow: false);
                AddBox(root.transform, $"SpinnerCollar_{i}", new Vector3(ex, 1.05f, 4.45f), new Vector3(0.85f, 0.85f, 0.45f), brass, metallic: 0.75f, castShadow: false);
                // Axis along +Z nose so Rotate(spinAxis Z) spins the blades flat (pitch-face), never edge-on (thin line).
                var prop = new GameObject($"PropHub_{i}");
                prop.transform.SetParent(root.transform, false);
                prop.transform.localPosition = new Vector3(ex, 1.05f, 4.78f);
                AddBox(prop.transform, "NoseCone", Vector3.zero, new Vector3(0.52f, 0.52f, 0.55f), tireDark, castShadow: false);
                // The two blades cross into a 3.35-wide plus sign in the hub's XY plane. The brass
                // tips repeat the vertical blade slightly larger and thinner.
                AddBox(prop.transform, "BladeVertical", Vector3.zero, new Vector3(0.26f, 3.35f, 0.08f), tireDark, castShadow: false);
                AddBox(prop.transform, "BladeHorizontal", Vector3.zero, new Vector3(3.35f, 0.26f, 0.08f), tireDark, castShadow: false);
                AddBox(prop.transform, "BladeTipsV", Vector3.zero, new Vector3(0.28f, 3.42f, 0.06f), brass, metallic: 0.2f, castShadow: false);
                propellers[i] = prop.transform;
            }

            // —— Lower gun deck (sponsons + barrels angled down to port, ship-local -X = port/left of hull)
            AddBox(root.transform, "SponsonL", new Vector3(-1.72f, -1.05f, 0.6f), new Vector3(0.75f, 1.15f, 5.2f), belly, castShadow: false);
            AddBox(root.transform, "SponsonR", new Vector3(1.72f, -1.05f, 0.6f), new Vector3(0.75f, 1.15f, 5.2f), belly, castShadow: false);

            // FLIR / IR sensor ball under the port forward quadrant.
            AddBox(root.transform, "SensorBall", new Vector3(-0.9f, -1.85f, 6.2f), new Vector3(0.85f, 0.85f, 0.85f), rib, castShadow: false);
            AddBox(root.transform, "SensorLens", new Vector3(-1.32f, -1.92f, 6.2f), new Vector3(0.18f, 0.36f, 0.36f), glass, emission: 2.5f, castShadow: false);

            // Cylinder axes are local Y. A -72 degree roll about Z sends the -Y end out to port
            // and down, along (-0.951, -0.309). For the 25 mm barrel that end lies 0.95 units from
            // (-2.35, -0.72), at about (-3.25, -1.01), which is why the muzzle sits at (-3.25,
            // -1.02).
            AddBox(root.transform, "Sponson25mm", new Vector3(-1.68f, -0.45f, 4.4f), new Vector3(0.7f, 0.7f, 0.9f), brass, metallic: 0.7f, castShadow: false);
            AddCyl(root.transform, "Barrel25mm", new Vector3(-2.35f, -0.72f, 4.4f), new Vector3(0.22f, 0.95f, 0.22f), tireDark, new Vector3(0f, 0f, -72f), castShadow: false);
            var m25 = new GameObject("Muzzle25mm");
            m25.transform.SetParent(root.transform, false);
            m25.transform.localPosition = new Vector3(-3.25f, -1.02f, 4.4f);

            AddBox(root.transform, "Sponson40mm", new Vector3(-1.72f, -0.48f, -0.8f), new Vector3(0.85f, 0.85f, 1.1f), brass, metallic: 0.7f, castShadow: false);
            // The same trace with half-length 1.35 from (-2.65, -0.82) gives about (-3.93, -1.24),
            // beside the muzzle at (-3.95, -1.25).
            AddCyl(root.transform, "Barrel40mm", new Vector3(-2.65f, -0.82f, -0.8f), new Vector3(0.3f, 1.35f, 0.3f), tireDark, new Vector3(0f, 0f, -72f), castShadow: false);
            var m40 = new GameObject("Muzzle40mm");
            m40.transform.SetParent(root.transform, false);
            m40.transform.localPosition = new Vector3(-3.95f, -1.25f, -0.8f);

            AddBox(root.transform, "Sponson105mm", new Vector3(-1.78f, -0.52f, -4.4f), new Vector3(1.1f, 1.05f, 1.45f), brass, metallic: 0.75f, castShadow: false);
            // The howitzer tube, brake and muzzle hang off this rolled pivot along its local -Y.
            // Rotating or moving the pivot (returned as Barrel105mm) carries all three together.
            // The tube spans local y 0.2 to -2.7 and the muzzle point sits at -2.95.
            var brPivot = new GameObject("Barrel105mmPivot");
            brPivot.transform.SetParent(root.transform, false);
            brPivot.transform.localPosition = new Vector3(-1.95f, -0.6f, -4.4f);
            brPivot.transform.localEulerAngles = new Vector3(0f, 0f, -72f);
            AddCyl(brPivot.transform, "HowitzerTube", new Vector3(0f, -1.25f, 0f), new Vector3(0.46f, 1.45f, 0.46f), tireDark, castShadow: false);
            AddBox(brPivot.transform, "MuzzleBrake105", new Vector3(0f, -2.75f, 0f), new Vector3(0.72f, 0.45f, 0.72f), brass, metallic: 0.8f, castShadow: false);
            var m105 = new GameObject("Muzzle105mm");
            m105.transform.SetParent(brPivot.transform, false);
            m105.transform.localPosition = new Vector3(0f, -2.95f, 0f);

            // Built at intensity 0, so it gives no light until a caller raises it. It sits
            // outboard of the 40 mm station at z -0.8 with a 42-unit range.
            var flashGo = new GameObject("PortMuzzleFlashLight");
            flashGo.transform.SetParent(root.transform, false);
            flashGo.transform.localPosition = new Vector3(-4.2f, -1.5f, -0.8f);
            var flashL = flashGo.AddComponent<Light>();
            flashL.type = LightType.Point;
            flashL.color = new Color(1f, 0.72f, 0.32f);
            flashL.range = 42f;
            flashL.intensity = 0f;
            flashL.shadows = LightShadows.None;

            return new GunshipVisualRefs
            {
                Root = root,
                Propellers = propellers,
                Muzzle25mm = m25.transform,
                Muzzle40mm = m40.transform,
                Muzzle105mm = m105.transform,
                Barrel105mm = brPivot.transform,
                MuzzleFlashLight = flashL,
                StrobeTail = strobeTail.GetComponent<MeshRenderer>()
            };
        }
    }
}
