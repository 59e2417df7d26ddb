// The host's rules for laptops: who may take, drop and open one, and how many there are.
using System.Linq;
using GaltaRia.World;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GaltaRia.Tests;

/// <summary>
/// Calls the spawner's server methods directly, and through input where a notification is involved,
/// to check the host's refusals. A pickup is refused while the player already carries a laptop, is
/// dead or holds a carriable; a drop is refused for a non-carrier; opening a laptop is refused
/// while a sortie runs. The King hands out at most one laptop per wave, and the room spawn share
/// always gives at least one room laptop unless it is zero.
/// </summary>
public class SpawnerRuleTests : HostTest
{
    [Fact]
    public void Pickup_RefusedWhenCarryingDeadOrHoldingACarriable()
    {
        Frames();
        var laptops = Laptops.ToList();
        PickUp(laptops[2]);
        // The host already carries laptops[2], so a second pickup is refused and laptops[0] stays
        // on the ground.
        Spawner.ServerTryPickupCase(laptops[0].Id(), DemoWorld.HostSteamId);
        Assert.Equal(BriefcaseState.WorldGround, laptops[0].State);

        var remote = AddPlayer(RemoteId, Vector3.zero);
        remote.PlayerStats.isDead = true;
        Spawner.ServerTryPickupCase(laptops[0].Id(), RemoteId);
        Assert.Equal(BriefcaseState.WorldGround, laptops[0].State);

        remote.PlayerStats.isDead = false;
        remote.PlayerEquipment.carriable = new GameObject("Barrel");
        Spawner.ServerTryPickupCase(laptops[0].Id(), RemoteId);
        Assert.Equal(BriefcaseState.WorldGround, laptops[0].State);
    }

    [Fact]
    public void Drop_RefusedForANonCarrier_AndAFarPointIsReplacedInFrontOfThePlayer()
    {
        Frames();
        var laptop = Courtyard();
        PickUp(laptop);
        AddPlayer(RemoteId, Vector3.zero);
        // A drop request from a player who is not the carrier leaves the laptop carried.
        Spawner.ServerTryDropCarriedCase(laptop.Id(), RemoteId, Vector3.zero, 0f);
        Assert.Equal(BriefcaseState.Carried, laptop.State);

        Player.transform.rotation = Quaternion.identity;
        // A drop point 9 m away is not used. With identity rotation the laptop lands 1.1 m ahead
        // along +z, and x and z are compared to three decimals.
        Spawner.ServerTryDropCarriedCase(laptop.Id(), DemoWorld.HostSteamId, Player.transform.position + Vector3.right * 9f, 45f);
        var expected = Player.transform.position + Vector3.forward * 1.1f;
        Assert.Equal(expected.x, laptop.transform.position.x, 3);
        Assert.Equal(expected.z, laptop.transform.position.z, 3);
    }

    [Fact]
    public void Activation_RefusedWhileASortieRuns_WithAirspaceBusyOnTheCarrier()
    {
        Frames();
        AddPlayer(RemoteId, new Vector3(10f, 0f, 0f));
        Sortie.ServerBeginSortie(99, RemoteId);
        var laptop = Courtyard();
        PickUp(laptop);
        // Trying to open the laptop during the remote player's sortie shows AIRSPACE BUSY, and the
        // server call is refused too.
        Tap(Keyboard.current.fKey);
        Assert.Contains("AIRSPACE BUSY", Notes);
        Spawner.ServerTryActivateCase(laptop.Id(), DemoWorld.HostSteamId);
        Assert.Equal(BriefcaseState.Carried, laptop.State);
    }

    [Fact]
    public void King_HandsOutOneLaptopAWave()
    {
        Frames();
        var royal = Breach();
        AimAt(royal.transform.position, 2.4f);
        Player.GetComponent<PlayerInteraction>().Interact();
        var second = DemoWorld.Solid<WallStats>("SecondWall", new Vector3(20f, 0f, 14f), Vector3.one);
        Frames();
        // A second breach in the same wave, after the royal laptop was taken, hands out nothing.
        second.DestroySegment();
        Frames();
        Assert.DoesNotContain(Laptops, l => l.State == BriefcaseState.KingHeld);

        // Night followed by day starts a new wave, so the repaired wall's next breach gives
        // exactly one King-held laptop.
        Find<DayNightManager>().NetworkcurrentPhase = DayNightManager.CyclePhase.Night;
        Find<DayNightManager>().NetworkcurrentPhase = DayNightManager.CyclePhase.Day;
        second.currentHealth = 100f;
        Frames();
        second.DestroySegment();
        Assert.Single(Laptops, l => l.State == BriefcaseState.KingHeld);
    }

    [Fact]
    public void RoomShare_IsAtLeastOneRoom_AndTheCourtyardCaseStandsAlone()
    {
        // Rebuilding the scene reseeds. At 0.01 one room still gets a laptop besides the courtyard
        // case, while 0 gives only the courtyard case at its fixed spot.
        Plugin.Instance.ConfigRoomSpawnChance.Value = 0.01f;
        DemoWorld.BuildGameScene();
        Frames();
        Assert.Equal(2, Laptops.Count);

        Plugin.Instance.ConfigRoomSpawnChance.Value = 0f;
        DemoWorld.BuildGameScene();
        Frames();
        Assert.Equal(new Vector3(5.5f, 0.02f, -36.5f), Laptops.Single().transform.position);
    }
}
