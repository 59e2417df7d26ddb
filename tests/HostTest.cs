// Each test starts from a fresh stand-in game with the plug-in loaded as the start loads it.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using GaltaRia.Combat;
using GaltaRia.World;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem.Controls;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace GaltaRia.Tests;

public abstract class HostTest : IDisposable
{
    protected const ulong RemoteId = 76561190000000002UL;
    protected readonly FirstPersonController Player;
    protected readonly List<string> Speech = [];

    protected HostTest()
    {
        StandInHost.Reset();
        DemoWorld.SetUpNetwork();
        DemoWorld.LoadPlugins();
        Player = DemoWorld.BuildGameScene();
        SpeechEvents.OnShowSpeechBubble = (_, text, _, _) => Speech.Add(text);
    }

    // The start loads the plug-in once a process; each test loads it again.
    public void Dispose() => new Harmony(Plugin.Guid).UnpatchAll(Plugin.Guid);

    protected static Ac130BriefcaseSpawner Spawner => Ac130BriefcaseSpawner.Instance;
    protected static Ac130SortieController Sortie => Ac130SortieController.Instance;
    protected static List<Ac130BriefcaseInteractable> Laptops => Ac130BriefcaseInteractable.All;
    protected static King King => LevelManager.Instance.King;
    protected static string Screen => string.Join("\n", StandInHost.ScreenTexts);
    protected static IEnumerable<string> Notes => NotificationHolder.Instance.shown.Select(n => n.Title);

    protected static void Frames(int count = 1, float dt = 1f / 30f)
    {
        for (int i = 0; i < count; i++) StandInHost.RunFrame(dt);
    }

    protected static void Seconds(float seconds) => Frames(Mathf.CeilToInt(seconds * 30f));

    /// <summary>Presses a button for one frame and lets it go.</summary>
    protected static void Tap(ButtonControl button)
    {
        button.Press();
        Frames();
        button.Release();
    }

    /// <summary>Mod messages that this peer sent to the lobby.</summary>
    protected static List<string> Sent() => SteamStandIn.Lobbies[DemoWorld.LobbyId].Chat
        .Where(e => e.Sender == SteamStandIn.OwnId).Select(e => Encoding.UTF8.GetString(e.Body)).ToList();

    /// <summary>A mod message posted to the lobby by another member.</summary>
    protected static void Receive(ulong sender, string message) =>
        SteamStandIn.PostChat(DemoWorld.LobbyId, sender, "SWAC130|" + message);

    protected static FirstPersonController AddPlayer(ulong id, Vector3 position)
    {
        var p = DemoWorld.Solid<FirstPersonController>("Player_" + id, position, new Vector3(0.8f, 1.8f, 0.8f));
        p.playerID = id;
        p.playerName = "Remote Dwarf";
        return p;
    }

    /// <summary>Stands the player `distance` metres short of the point along z and looks at it.</summary>
    protected void AimAt(Vector3 point, float distance = 2f)
    {
        Player.transform.position = new Vector3(point.x, point.y, point.z - distance);
        var cam = CameraManager.Instance.MainCamera.transform;
        cam.rotation = Quaternion.LookRotation(point - cam.position);
    }

    protected Ac130BriefcaseInteractable Courtyard() => Laptops.Single(l => l.transform.position.y > -1f);

    /// <summary>A wall falls; the King holds out a laptop.</summary>
    protected static Ac130BriefcaseInteractable Breach()
    {
        LevelManager.Instance.Wall.currentHealth = 0f;
        Frames();
        return Laptops.Single(l => l.State == BriefcaseState.KingHeld);
    }

    /// <summary>The local player picks up the laptop under the crosshair.</summary>
    protected void PickUp(Ac130BriefcaseInteractable laptop)
    {
        AimAt(laptop.transform.position + Vector3.up * 0.1f);
        Player.GetComponent<PlayerInteraction>().Interact();
        Frames(8);
    }

    /// <summary>A sortie for the local player, with the laptop opened and the seat taken.</summary>
    protected static void SeatLocalGunner()
    {
        Sortie.ServerBeginSortie(1, DemoWorld.HostSteamId);
        Seconds(1.5f);
        Assert.True(Sortie.IsLocalPlayerInGunnerSeat);
    }

    protected static EnemyController AddEnemy(Vector3 position, float health = 300f)
    {
        var e = DemoWorld.Solid<EnemyNavMeshController>("Enemy", position, new Vector3(1f, 2f, 1f));
        e.CurrentHealth = health;
        e.EnemyDataSO = ScriptableObject.CreateInstance<EnemyDataSO>();
        e.EnemyDataSO.MaxHealth = health;
        return e;
    }

    protected static T Find<T>() where T : UnityEngine.Object => UnityEngine.Object.FindAnyObjectByType<T>();
    protected static int Count(string name) => UnityEngine.Object.FindObjectsByType<Transform>(FindObjectsSortMode.None).Count(t => t.name == name);
}
