// Stand-in for the game's world and services: its managers (each the usual Unity singleton), the
// King, walls, the day/night cycle, the mine's rooms, notifications, speech bubbles and the
// platform and lobby services. Plain: values are kept as set; what a player would see
// (notifications, camera shake) is kept where a run can read it. Methods that the mod patches
// with Harmony are kept out of inlining so the patches take.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;

public abstract class GameSingleton<T> : MonoBehaviour where T : GameSingleton<T>
{
    public static T Instance { get; private set; }
    private void Awake() => Instance = (T)this;
    private void OnDestroy() { if (Instance == this) Instance = null; }
}

public enum GameSceneType { Menu, Game }
public enum MineType { GoldMine, BossGoldMine }

public sealed class GameManager : GameSingleton<GameManager>
{
    public GameSceneType SceneType;
    public FirstPersonController LocalPlayer;
}

public sealed class LevelManager : GameSingleton<LevelManager>
{
    public King King;
    public WallStats Wall;
    public Vector3 CaveEntranceWorldPosition;
    public MineType MineType;
    public Terrain Terrain;
}

public sealed class CameraManager : GameSingleton<CameraManager>
{
    public Camera MainCamera;
    public Camera EquipmentCamera;
    public float shakeStrength;
    public float shakeDuration;

    public void ShakeCamera(float strength, float duration)
    {
        shakeStrength = strength;
        shakeDuration = duration;
    }
}

public sealed class PlayerInputActions
{
    public PlayerActions Player { get; } = new();

    public sealed class PlayerActions
    {
        public InputAction Release { get; } = new();
    }
}

public sealed class InputManager : GameSingleton<InputManager>
{
    public enum InputState { DefaultGameplay, Death, Building, SceneLoad }
    public InputState CurrentInputState;
    public static PlayerInputActions PlayerInputActions { get; } = new();
}

public sealed class UIPauseMenu : GameSingleton<UIPauseMenu>
{
    public bool IsPauseMenuOpen;
}

public sealed class DifficultyManager : GameSingleton<DifficultyManager>
{
    public float difficulty = 1f;
    public float GetDifficulty() => difficulty;
}

public sealed class NotificationHolder : GameSingleton<NotificationHolder>
{
    /// <summary>Every notification shown, oldest first.</summary>
    public readonly List<BasicNotification> shown = [];
    public void CreateNotification(BasicNotification notification, bool playSound) => shown.Add(notification);
}

public sealed class BasicNotification
{
    public Sprite Icon;
    public string Title;
    public string Description;
    public float DisplayTime;
}

public static class SpeechEvents
{
    /// <summary>Speaker, text, letter delay and width of a speech bubble to show.</summary>
    public static Action<Transform, string, float, int> OnShowSpeechBubble;
}

public sealed class King : NetworkBehaviour
{
    public float currentHealth = 1000f;
    public bool IsDestroyed => currentHealth <= 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LaunchAttack() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnEndWave() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UserCode_CmdApplyDamage__DamageResult__WeaponType__NetworkIdentity__Vector3(DamageResult damageResult, WeaponDataSO.WeaponType weaponType, NetworkIdentity attacker, Vector3 hitPoint) =>
        currentHealth -= damageResult.damage;
}

public sealed class WallStats : MonoBehaviour
{
    public float currentHealth = 500f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DestroySegment() => currentHealth = 0f;
}

public sealed class DayNightManager : NetworkBehaviour
{
    public enum CyclePhase { Day, Night }
    private CyclePhase currentPhase;

    /// <summary>The synced phase's setter: stores it and runs the hook when it changes.</summary>
    public CyclePhase NetworkcurrentPhase
    {
        get => currentPhase;
        set
        {
            var old = currentPhase;
            currentPhase = value;
            if (old != value) OnSyncCurrentPhaseChanged(old, value);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void OnSyncCurrentPhaseChanged(CyclePhase old, CyclePhase newPhase) { }
}

public sealed class NetworkHelper : NetworkBehaviour
{
    public bool gameEnded;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCEndGame() => gameEnded = true;
}

public sealed class EnemySpawnZone : MonoBehaviour { }

public sealed class DiggingManager : GameSingleton<DiggingManager>
{
    public bool isLevelGenerated;
    public List<DiggingPattern> Rooms = [];
    public uint worldSeed;
}

/// <summary>A mine room: its compass point, walkway waypoints and digging points.</summary>
public sealed class DiggingPattern : MonoBehaviour
{
    public Vector3 CompassPosition => transform.position;
    public DiggingWaypoint[] DiggingWaypoint = [];
    public List<DiggingPoint> DiggingPoints = [];
}

public sealed class DiggingWaypoint : MonoBehaviour { }

public sealed class DiggingPoint : MonoBehaviour
{
    public Vector3 GetDiggerCenter() => transform.position;
}

public static class SteamManager
{
    public static bool Initialized { get; set; }
}

public sealed class PlatformServices
{
    public static PlatformServices Instance { get; set; }
    public ulong GetOwnPlayerId() => SteamManager.Initialized ? SteamUser.GetSteamID().m_SteamID : 0UL;
    public string GetPlayerName(ulong playerId) => SteamFriends.GetFriendPersonaName(new CSteamID(playerId));
}

public sealed class LobbyService
{
    public static LobbyService Instance { get; set; }
    public ulong CurrentLobbyId;
}

namespace StONEWARDS
{
    public sealed class Forge : MonoBehaviour { }
}
