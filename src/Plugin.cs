/*
 * The entry point that BepInEx loads. Awake binds the config, puts the laptop spawner, the sortie
 * controller and the shell system on one object that is kept across scene loads, builds the
 * sounds, and applies the Harmony patches of this assembly.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using GaltaRia.Audio;
using GaltaRia.Combat;
using GaltaRia.World;
using HarmonyLib;
using UnityEngine;

namespace GaltaRia
{
    /// <summary>
    /// The Name given here becomes the log source name when the base class is built, and Guid
    /// doubles as the Harmony instance id used for the patches at the end of Awake.
    /// </summary>
    [BepInPlugin(Guid, "GaltaRia AC130", "1.0.0")]
    public sealed class Plugin : BaseUnityPlugin
    {
        public const string Guid = "galtaria.ac130";

        /// <summary>
        /// Both are set at the start of Awake, so any code that reads them before the plug-in has
        /// loaded gets null.
        /// </summary>
        public static Plugin Instance { get; private set; }
        public static ManualLogSource Log { get; private set; }

        public ConfigEntry<float> ConfigDamageMultiplier;
        public ConfigEntry<bool> ConfigPlayerBlastKnockback;
        public ConfigEntry<float> ConfigOrbitAltitude;
        public ConfigEntry<float> ConfigSortieDuration;
        public ConfigEntry<bool> ConfigDefaultTrackBoxes;
        public ConfigEntry<float> ConfigMouseSensitivity;
        public ConfigEntry<bool> ConfigKingWallBreachLaptop;
        public ConfigEntry<float> ConfigRoomSpawnChance;
        public ConfigEntry<bool> ConfigSpawnBonusCourtyardCase;

        private void Awake()
        {
            Instance = this;
            Log = Logger;

            // Each section and key pair names one entry: Bind returns the stored value when the
            // pair already exists and the default otherwise, so renaming a key starts it over from
            // its default.
            ConfigDamageMultiplier = Config.Bind("Combat", "DamageMultiplier", 1f, "Scales the damage of every gunship shell.");
            ConfigPlayerBlastKnockback = Config.Bind("Combat", "PlayerBlastKnockback", true, "Blasts shove players near the impact (never the gunner during a sortie).");
            ConfigOrbitAltitude = Config.Bind("Sortie", "OrbitAltitude", 68f, "Height of the gunship's orbit above its centre, in metres.");
            ConfigSortieDuration = Config.Bind("Sortie", "SortieDuration", 90f, "Seconds the gunship stays on station (15 to 300).");
            ConfigDefaultTrackBoxes = Config.Bind("Gunner", "DefaultTrackBoxes", true, "Target track boxes are on when the gunner seat opens.");
            ConfigMouseSensitivity = Config.Bind("Gunner", "MouseSensitivity", 1f, "Aim sensitivity in the gunner seat.");
            ConfigKingWallBreachLaptop = Config.Bind("Laptops", "KingWallBreachLaptop", true, "When a wall falls, the King holds out a laptop, once a wave.");
            ConfigRoomSpawnChance = Config.Bind("Laptops", "RoomSpawnChance", 0.3f, "Share of mine rooms that get a laptop (0 to 1).");
            ConfigSpawnBonusCourtyardCase = Config.Bind("Laptops", "SpawnBonusCourtyardCase", true, "One more laptop in the courtyard by the cave entrance.");

            // Unity runs a component's Awake inside AddComponent, so the spawner wakes before the
            // sortie controller and the shell system exist, and the controller before the shell
            // system; keeping this object across loads keeps all three alive when the game scene
            // loads.
            var host = new GameObject("GaltaRia_AC130");
            DontDestroyOnLoad(host);
            host.AddComponent<Ac130BriefcaseSpawner>();
            host.AddComponent<Ac130SortieController>();
            host.AddComponent<Ac130ShellSystem>();
            // Synthesizing every clip here means no clip is built at its first play, since later
            // calls return at once.
            Ac130Audio.EnsureBuilt();
            // PatchAll applies every Harmony patch class in this assembly, after the three
            // components have already woken.
            new Harmony(Guid).PatchAll(typeof(Plugin).Assembly);
            Log.LogInfo("GaltaRia AC130 loaded: laptops, gunship and patches ready.");
        }
    }
}
