// Stand-in for the game's player types (FirstPersonController, PlayerInteraction and the player's
// stats, equipment and animator), and the enemy and damage types they meet. Plain: state is kept
// as set, damage and knockback really change health and motion. Methods that the mod patches with
// Harmony are kept out of inlining so the patches take.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Mirror;
using UnityEngine;

/// <summary>Anything the crosshair can aim at and the interact key can use.</summary>
public interface ICrosshairTarget
{
    float GetInteractionDistance();
    void Interact(FirstPersonController player);
}

public sealed class FPSSettingsSO : ScriptableObject
{
    public float interactionDistance = 4f;
}

public sealed class PlayerStats
{
    public bool isDead;
    public float NetworksyncInvulnerabilityEndTime { get; set; }
}

public sealed class PlayerEquipment
{
    /// <summary>The carriable in the player's hands (a barrel, a cart handle), or null.</summary>
    public GameObject carriable;
    public bool isHoldingRelease;

    public bool HasCarriable() => carriable != null;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartHoldRelease() => isHoldingRelease = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelHoldRelease() => isHoldingRelease = false;
}

public sealed class PlayerAnimator
{
    public bool isPlayerMeshShown;
    public void ShowPlayerMesh(bool show) => isPlayerMeshShown = show;
}

public class FirstPersonController : NetworkBehaviour
{
    /// <summary>Every player controller on this machine.</summary>
    public static readonly List<FirstPersonController> LocalPlayers = [];

    public ulong playerID;
    public string playerName;
    /// <summary>Knockback motion, moved by Update and dying out.</summary>
    public Vector3 knockbackVelocity;
    public float damageDealtToEnemies;

    public PlayerStats PlayerStats { get; } = new();
    public PlayerEquipment PlayerEquipment { get; } = new();
    public PlayerAnimator PlayerAnimator { get; } = new();

    private void Awake() => LocalPlayers.Add(this);
    private void OnDestroy() => LocalPlayers.Remove(this);

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        transform.position += knockbackVelocity * Time.deltaTime;
        knockbackVelocity *= Mathf.Clamp01(1f - 4f * Time.deltaTime);
    }

    public void CmdApplyKnockback(FirstPersonController target, Vector3 direction, float force, float upForce) =>
        target.knockbackVelocity += direction * force + Vector3.up * upForce;

    public void ServerOnPlayerDamageEnemy(FirstPersonController attacker, DamageResult damage, Vector3 hitPoint) =>
        attacker.damageDealtToEnemies += damage.damage;
}

public sealed class PlayerInteraction : MonoBehaviour
{
    private Transform raycastSource;
    private FPSSettingsSO fpsSettingsSO;
    public int primaryActions;
    public int secondaryActions;

    private void Awake()
    {
        raycastSource = GetComponentInChildren<Camera>(true).transform;
        fpsSettingsSO = ScriptableObject.CreateInstance<FPSSettingsSO>();
    }

    /// <summary>The crosshair target straight ahead, within its own interaction distance.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ICrosshairTarget RaycastForTarget()
    {
        if (!Physics.Raycast(raycastSource.position, raycastSource.forward, out var hit, fpsSettingsSO.interactionDistance)) return null;
        var target = hit.collider.GetComponentInParent<ICrosshairTarget>();
        return target != null && hit.distance <= target.GetInteractionDistance() ? target : null;
    }

    /// <summary>The interact key: hands the player to the target under the crosshair.</summary>
    public void Interact() => RaycastForTarget()?.Interact(GetComponent<FirstPersonController>());

    /// <summary>Uses the held item.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnPrimaryAction() => primaryActions++;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnSecondaryAction() => secondaryActions++;
}

public struct DamageResult(float damage, bool stagger)
{
    public float damage = damage;
    public bool stagger = stagger;
}

public sealed class WeaponDataSO : ScriptableObject
{
    public enum WeaponType { Pistol }
}

public sealed class EnemyDataSO : ScriptableObject
{
    public float MaxHealth = 100f;
}

public class EnemyController : NetworkBehaviour
{
    public bool isDead;
    public bool IsEliteBoss;
    public bool CanBeKnockback = true;
    public EnemyDataSO EnemyDataSO;
    public float CurrentHealth = 100f;
    public DamageResult lastDamage;

    public void CmdApplyDamage(DamageResult damageResult, WeaponDataSO.WeaponType weaponType, NetworkIdentity attacker, Vector3 hitPoint)
    {
        if (isDead) return;
        lastDamage = damageResult;
        CurrentHealth -= damageResult.damage;
        isDead = CurrentHealth <= 0f;
    }
}

public sealed class EnemyNavMeshController : EnemyController
{
    public Vector3 knockback;
    public void CmdApplyKnockback(Vector3 force) => knockback += force;
}
