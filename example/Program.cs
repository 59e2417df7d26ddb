// The start: this program does the host's part. It sets up the stand-in game (this peer the
// Mirror server of a Steam lobby, a game scene with the King, a wall, the cave entrance, terrain,
// a generated mine and the local player), loads the plug-in the way BepInEx does, and runs a few
// seconds of frames.
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using GaltaRia.World;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.SceneManagement;

SpeechEvents.OnShowSpeechBubble = (speaker, text, _, _) => Console.WriteLine($"[{speaker.name} says] {text}");
DemoWorld.SetUpNetwork();
DemoWorld.LoadPlugins();
DemoWorld.BuildGameScene();
for (int frame = 0; frame < 180; frame++) StandInHost.RunFrame();
foreach (var laptop in Ac130BriefcaseInteractable.All)
    Console.WriteLine($"{laptop.name}: {laptop.State} at {laptop.transform.position}");

/// <summary>The stand-in game that the plug-in runs in.</summary>
public static class DemoWorld
{
    public const ulong HostSteamId = 76561190000000001UL;
    public const ulong LobbyId = 109775240000000001UL;

    /// <summary>Steam up, this user in a lobby it owns, and this peer the Mirror host.</summary>
    public static void SetUpNetwork()
    {
        SteamManager.Initialized = true;
        SteamStandIn.OwnId = HostSteamId;
        SteamStandIn.PersonaNames[HostSteamId] = "Host Dwarf";
        SteamStandIn.CreateLobby(LobbyId, HostSteamId).Data["HostAdress"] = HostSteamId.ToString();
        LobbyService.Instance = new LobbyService { CurrentLobbyId = LobbyId };
        NetworkServer.active = true;
        NetworkClient.active = true;
    }

    /// <summary>As BepInEx does: every [BepInPlugin] class of the mod on a manager kept across loads.</summary>
    public static void LoadPlugins()
    {
        var manager = new GameObject("BepInEx_Manager");
        UnityEngine.Object.DontDestroyOnLoad(manager);
        foreach (var type in typeof(Ac130BriefcaseSpawner).Assembly.GetTypes().Where(t => t.GetCustomAttribute<BepInPlugin>() != null))
            manager.AddComponent(type);
    }

    /// <summary>Loads the game scene and fills it; returns the local player.</summary>
    public static FirstPersonController BuildGameScene()
    {
        SceneManager.LoadScene("Game");
        var terrain = new GameObject("Terrain").AddComponent<Terrain>();
        terrain.gameObject.AddComponent<TerrainCollider>();

        var level = Add<LevelManager>("LevelManager");
        level.Terrain = terrain;
        level.CaveEntranceWorldPosition = new Vector3(0f, 0f, -40f);
        level.King = Solid<King>("King", Vector3.zero, new Vector3(1.2f, 2.6f, 1.2f));
        level.Wall = Solid<WallStats>("FortressWall", new Vector3(0f, 0f, 14f), new Vector3(24f, 6f, 1.5f));
        Add<EnemySpawnZone>("SpawnZone").transform.position = new Vector3(30f, 0f, 60f);
        Add<DayNightManager>("DayNight");
        Add<NetworkHelper>("NetworkHelper");
        Add<DifficultyManager>("Difficulty");
        Add<NotificationHolder>("Notifications");
        Add<UIPauseMenu>("PauseMenu");
        Add<InputManager>("Input");

        var digging = Add<DiggingManager>("Mine");
        digging.worldSeed = 1234;
        for (int i = 0; i < 5; i++)
        {
            var room = Add<DiggingPattern>($"MineRoom_{i}");
            room.transform.position = new Vector3(i * 20f - 40f, -20f, -70f);
            var floor = GameObject.CreatePrimitive(PrimitiveType.Cube);
            floor.transform.position = room.transform.position + Vector3.down * 0.5f;
            floor.transform.localScale = new Vector3(12f, 1f, 12f);
            var waypoint = Add<DiggingWaypoint>("Waypoint");
            waypoint.transform.SetParent(room.transform, false);
            room.DiggingWaypoint = [waypoint];
            digging.Rooms.Add(room);
        }
        digging.isLevelGenerated = true;

        var player = Solid<FirstPersonController>("LocalPlayer", new Vector3(0f, 0f, -6f), new Vector3(0.8f, 1.8f, 0.8f));
        player.gameObject.AddComponent<NetworkIdentity>();
        player.playerID = HostSteamId;
        player.playerName = "Host Dwarf";
        player.isLocalPlayer = true;
        var cameras = Add<CameraManager>("Cameras");
        cameras.MainCamera = Add<Camera>("PlayerCamera");
        cameras.MainCamera.transform.SetParent(player.transform, false);
        cameras.MainCamera.transform.localPosition = new Vector3(0f, 1.6f, 0f);
        cameras.EquipmentCamera = Add<Camera>("EquipmentCamera");
        cameras.EquipmentCamera.transform.SetParent(cameras.MainCamera.transform, false);
        cameras.EquipmentCamera.cullingMask = 1 << 8;
        player.gameObject.AddComponent<PlayerInteraction>();

        var game = Add<GameManager>("GameManager");
        game.SceneType = GameSceneType.Game;
        game.LocalPlayer = player;
        return player;
    }

    private static T Add<T>(string name) where T : Component => new GameObject(name).AddComponent<T>();

    /// <summary>An object standing on the ground with a box collider of the given size.</summary>
    public static T Solid<T>(string name, Vector3 position, Vector3 size) where T : Component
    {
        var thing = Add<T>(name);
        thing.transform.position = position;
        var box = thing.gameObject.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y * 0.5f, 0f);
        return thing;
    }
}
