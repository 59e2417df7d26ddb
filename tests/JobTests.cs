// One test a job of the mod, each through the plug-in as the start loads it.
using System.Linq;
using GaltaRia.Audio;
using GaltaRia.Combat;
using GaltaRia.Net;
using GaltaRia.World;
using HarmonyLib;
using Mirror;
using Steamworks;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.Rendering;
using Xunit;

namespace GaltaRia.Tests;

/// <summary>
/// Each fact drives one mod job end to end on a freshly built scene: it advances frames, presses
/// keys or injects lobby chat through the base helpers, then checks scene objects, HUD text, King
/// speech, notifications and the SWAC130 messages this peer sent. Most facts start with one frame
/// because laptop seeding happens on the first frame. The spawner, sortie controller and shell
/// system are static singletons that the base constructor rebuilds, so no state carries over
/// between facts. Laptop ids are read back from object names through LaptopIds.Id.
/// </summary>
public class JobTests : HostTest
{
    [Fact]
    public void Start_BindsConfig_KeepsComponentsAcrossTheSceneLoad_AndPatches()
    {
        // The START messages below carry 68.00, so this altitude value goes into the broadcast
        // unchanged.
        Assert.Equal(68f, Plugin.Instance.ConfigOrbitAltitude.Value);
        Assert.Equal(0.3f, Plugin.Instance.ConfigRoomSpawnChance.Value);
        // All three singletons share a single GameObject.
        Assert.Same(Spawner.gameObject, Sortie.gameObject);
        Assert.Same(Spawner.gameObject, Ac130ShellSystem.Instance.gameObject);
        // The count is pinned, so adding or removing a Harmony patch changes it. Dispose unpatches
        // after each fact, which keeps the count from growing as facts run.
        Assert.Equal(12, new Harmony(Plugin.Guid).GetPatchedMethods().Count());
    }

    [Fact]
    public void Seeding_PlacesRoomLaptopsAndTheCourtyardCase_AndBroadcastsThem()
    {
        Frames();
        // Five rooms at 0.3 make two, plus the courtyard case.
        Assert.Equal(3, Laptops.Count);
        // Room laptops rest at y ≈ -19.98 and the courtyard case at about 0.02, which is how these
        // asserts and Courtyard() tell them apart.
        Assert.Equal(2, Laptops.Count(l => Mathf.Abs(l.transform.position.y + 19.98f) < 0.01f));
        Assert.InRange(Courtyard().transform.position.y, 0.01f, 0.03f);
        // A CASES message holds the entry count, then one comma-separated entry per laptop. The
        // first entry is id 1 in state 0, a laptop lying on the ground.
        Assert.StartsWith("SWAC130|CASES|3|1,0,", Sent().First());
    }

    [Fact]
    public void WallBreach_KingHoldsOutARoyalLaptop_WithSpeechNotificationAndBroadcast()
    {
        Frames();
        var royal = Breach();
        // GetComponentsInChildren(true) also returns inactive children, so Single finds the rig
        // either way; only activeSelf shows that it is switched on.
        Assert.True(royal.GetComponentsInChildren<Transform>(true).Single(t => t.name == "KingHandsRig").gameObject.activeSelf);
        Assert.StartsWith("WALLS BREACHED!", Speech.Single());
        Assert.Contains("WALLS BREACHED — ROYAL LAPTOP!", Notes);
        Assert.Contains(Sent(), m => m.StartsWith("SWAC130|SPEECH|WALLS BREACHED!"));
        // The breach adds a fourth laptop, so the count goes from 3 to 4, and entry id 4 has state
        // 1, the King-held state.
        Assert.Contains(Sent(), m => m.StartsWith("SWAC130|CASES|4|") && m.Contains("|4,1,"));
    }

    [Fact]
    public void KingAttacked_DropsTheLaptopBesideHim()
    {
        Frames();
        var royal = Breach();
        King.LaunchAttack();
        Assert.Equal(BriefcaseState.WorldGround, royal.State);
        var offset = royal.transform.position - King.transform.position;
        // Only the horizontal distance from the King is checked, and height separately below, so
        // the laptop ends up 1.5 to 2.5 m to his side.
        Assert.InRange(new Vector3(offset.x, 0f, offset.z).magnitude, 1.5f, 2.5f);
        Assert.InRange(royal.transform.position.y, 0.01f, 0.03f);
        Assert.StartsWith("UNDER ATTACK!", Speech.Last());
    }

    [Fact]
    public void Waves_WaveEndPutsTheUntakenLaptopAway_DayLetsTheKingHandOutAgain()
    {
        Frames();
        var wall = LevelManager.Instance.Wall;
        Breach();
        var dayNight = Find<DayNightManager>();
        // Night ends the wave, and the laptop the King held out without anyone taking it is
        // removed.
        dayNight.NetworkcurrentPhase = DayNightManager.CyclePhase.Night;
        Frames();
        Assert.DoesNotContain(Laptops, l => l.State == BriefcaseState.KingHeld);
        Assert.StartsWith("Storm's over", Speech.Last());

        // Back to day with the wall repaired, Breach must find a new King-held laptop; Single
        // would throw if none appeared.
        dayNight.NetworkcurrentPhase = DayNightManager.CyclePhase.Day;
        wall.currentHealth = 500f;
        Frames();
        Breach();
        King.OnEndWave();
        Frames();
        // After OnEndWave the unclaimed royal laptop is gone, leaving only the three seeded
        // laptops.
        Assert.Equal(3, Laptops.Count);
    }

    [Fact]
    public void LostHolder_LaptopsReturnToTheGround_AndTheListIsResentEvery4s()
    {
        Frames();
        var remote = AddPlayer(RemoteId, new Vector3(10f, 0f, 0f));
        var ground = Courtyard();
        // The host handles the pickup for the remote id directly, so the courtyard case gets a
        // carrier that can later disappear.
        Spawner.ServerTryPickupCase(ground.Id(), RemoteId);
        var royal = Breach();
        Assert.Equal(BriefcaseState.Carried, ground.State);

        // Both holders are lost in the same step: the carrier object is destroyed and the King
        // dies. Two frames let both laptops fall back to the ground.
        Object.Destroy(remote.gameObject);
        King.currentHealth = 0f;
        Frames(2);
        Assert.Equal(BriefcaseState.WorldGround, ground.State);
        Assert.Equal(BriefcaseState.WorldGround, royal.State);
        Assert.InRange(royal.transform.position.y, 0.01f, 0.03f);

        int before = Sent().Count(m => m.StartsWith("SWAC130|CASES"));
        // 4.1 s is about 123 frames at 1/30 s. Exactly one more CASES message in that span shows
        // the list being resent on a timer, not just after changes.
        Seconds(4.1f);
        Assert.Equal(before + 1, Sent().Count(m => m.StartsWith("SWAC130|CASES")));
    }

    [Fact]
    public void Pickup_CrosshairFindsTheRoyalLaptopBehindTheKing_AndTheKingSaysGodspeed()
    {
        Frames();
        var royal = Breach();
        AimAt(royal.transform.position, 2.4f);
        var interaction = Player.GetComponent<PlayerInteraction>();
        // From 2.4 m back the crosshair ray picks the laptop, not the King.
        Assert.Same(royal, interaction.RaycastForTarget());

        // Interact picks up at once, with no frame needed, and the King's line uses the player's
        // name.
        interaction.Interact();
        Assert.Equal(BriefcaseState.Carried, royal.State);
        Assert.Equal(DemoWorld.HostSteamId, royal.CarrierSteamId);
        Assert.Equal("Godspeed, Host Dwarf! Rain fire on those beasts!", Speech.Last());
    }

    [Fact]
    public void Carrying_ShowsTheRigAndHud_AndSuppressesHoldReleaseAndPrimaryAction()
    {
        Frames();
        PickUp(Courtyard());
        var rig = CameraManager.Instance.MainCamera.GetComponentsInChildren<Transform>().Single(t => t.name == "AC130_FPSCarriedCase");
        // After PickUp's eight frames the carried rig has moved off this local offset.
        Assert.NotEqual(new Vector3(0.30f, -0.27f, 0.54f), rig.localPosition);
        Assert.Contains("CARRYING AC-130 LAPTOP", Screen);

        // While a laptop is carried, hold-release stays off and the primary action is not counted.
        Player.PlayerEquipment.StartHoldRelease();
        Player.GetComponent<PlayerInteraction>().OnPrimaryAction();
        Assert.False(Player.PlayerEquipment.isHoldingRelease);
        Assert.Equal(0, Player.GetComponent<PlayerInteraction>().primaryActions);
    }

    [Fact]
    public void Drop_RPutsTheLaptopOnTheGroundInFront()
    {
        Frames();
        var laptop = Courtyard();
        PickUp(laptop);
        // Tap releases R after one frame, and the extra frame lets the drop run.
        Tap(Keyboard.current.rKey);
        Frames();
        Assert.Equal(BriefcaseState.WorldGround, laptop.State);
        Assert.InRange(Vector3.Distance(laptop.transform.position, Player.transform.position), 0.5f, 2.5f);
        Assert.InRange(laptop.transform.position.y, 0.01f, 0.03f);
        // Dropping removes the carried-laptop rig from the camera.
        Assert.Equal(0, Count("AC130_FPSCarriedCase"));
    }

    [Fact]
    public void Activate_LeftClickConsumesTheLaptop_AndStartsASortieOverTheSolvedOrbit()
    {
        Frames();
        // Set before activation so that the START message carries 60.00.
        Plugin.Instance.ConfigSortieDuration.Value = 60f;
        var laptop = Courtyard();
        PickUp(laptop);
        Tap(Mouse.current.leftButton);
        // Unity's overloaded == treats a destroyed object as null, so this confirms the laptop was
        // consumed.
        Assert.True(laptop == null);
        Assert.True(Sortie.ActiveSortie);
        // The expected START is laptop id 3 (the courtyard case, seeded after the two rooms), the
        // host as gunner, the orbit centre to two decimals, then 80.00, the 68.00 altitude and the
        // 60.00 duration.
        Ac130SortieController.ComputeMapOrbitParameters(out var center, out _, out _);
        // The start angle that ends the message is random.
        Assert.Contains(Sent(), m => m.StartsWith($"SWAC130|START|3|{DemoWorld.HostSteamId}|{center.x:F2}|{center.y:F2}|{center.z:F2}|80.00|68.00|60.00|"));
    }

    [Fact]
    public void SortieForEveryone_GunshipFliesInOrbitsAndLeaves_WithFlaresEngineAndBanner()
    {
        AddPlayer(RemoteId, new Vector3(10f, 0f, 0f));
        // The gunner is remote, so the local body is not blocked and the banner names the remote
        // player.
        Sortie.ServerBeginSortie(7, RemoteId);
        Frames();
        // The engine loop is the only AudioSource in the scene at this point, so the first one
        // found is the gunship.
        var plane = GameObject.FindAnyObjectByType<AudioSource>();
        Assert.Equal("AC130_Ironspectre_Gunship", plane.name);
        Assert.True(plane.isPlaying);
        Assert.Contains("MELRADOR AC-130 OVERHEAD  (Remote Dwarf", Screen);
        Assert.False(Sortie.IsBlockingLocalPlayerBody);

        Seconds(3f);
        // Three seconds into the sortie, six flare objects exist.
        Assert.Equal(6, Count("AC130_AngelFlare"));
        Ac130SortieController.ComputeMapOrbitParameters(out var center, out _, out _);
        // The orbit height is the map centre's y plus the 68 m altitude, compared to two decimals.
        Assert.Equal(center.y + 68f, plane.transform.position.y, 2);

        // Ending with true takes the banner down but leaves the gunship, which climbs and is gone
        // 4.6 s later.
        Sortie.ServerEndSortie(RemoteId, true);
        Frames();
        Assert.DoesNotContain("OVERHEAD", Screen);
        Assert.True(plane.transform.position.y > center.y + 68f);
        Seconds(4.6f);
        Assert.Equal(0, Count("AC130_Ironspectre_Gunship"));
    }

    [Fact]
    public void GunnerSeat_LaptopHandshakeThenSeat_SavesAndRestoresTheView_AndFreezesTheBody()
    {
        // Fog is switched on first so that its restoration can be checked after the sortie.
        RenderSettings.fog = true;
        var equipment = CameraManager.Instance.EquipmentCamera;
        Sortie.ServerBeginSortie(1, DemoWorld.HostSteamId);
        Frames();
        Assert.True(Sortie.IsOpeningLaptop);
        Assert.Contains("UPLINKING TO MELRADOR AC-130U...", Screen);
        // During the uplink handshake the equipment camera's culling mask is 0.
        Assert.Equal(0, equipment.cullingMask);

        // The seat is taken about 1.4 s after the first frame. The gunner camera priority is
        // raised to 500, a volume profile is set, fog is turned off and the LOD bias is 4.
        Seconds(1.4f);
        Assert.True(Sortie.IsLocalPlayerInGunnerSeat);
        Assert.Equal(500, Find<CinemachineCamera>().Priority);
        Assert.NotNull(Find<Volume>().sharedProfile);
        Assert.False(RenderSettings.fog);
        Assert.Equal(4f, QualitySettings.lodBias);
        Assert.True(Player.PlayerAnimator.isPlayerMeshShown);
        var stand = Player.transform.position;
        // Knockback applied while the player is seated leaves the body exactly where it stood.
        Player.knockbackVelocity = Vector3.right * 5f;
        Frames(5);
        Assert.Equal(stand, Player.transform.position);

        // Ending with false restores fog, a LOD bias of 1, the equipment culling mask and the
        // hidden player mesh straight away, without waiting for a frame.
        Sortie.ServerEndSortie(DemoWorld.HostSteamId, false);
        Assert.True(RenderSettings.fog);
        Assert.Equal(1f, QualitySettings.lodBias);
        Assert.Equal(1 << 8, equipment.cullingMask);
        Assert.False(Player.PlayerAnimator.isPlayerMeshShown);
    }

    [Fact]
    public void GunnerControls_KeysSwitchWeaponsPaletteTrackingFlaresAndZoom_MouseAims()
    {
        SeatLocalGunner();
        Tap(Keyboard.current.digit2Key);
        // Weapon 2 is chosen by digit; Q steps forward to 3 and scrolling up steps back to 2.
        Assert.Contains("▶ [2]  40mm L/60 BOFORS", Screen);
        Tap(Keyboard.current.qKey);
        Assert.Contains("▶ [3]  25mm GAU-12 GATLING", Screen);
        Mouse.current.scroll.Set(new Vector2(0f, 1f));
        Frames();
        Assert.Contains("▶ [2]  40mm L/60 BOFORS", Screen);

        Tap(Keyboard.current.fKey);
        Tap(Keyboard.current.tKey);
        Tap(Mouse.current.rightButton);
        // F, T and the right button together give a HUD showing FLIR, 2.2x zoom and tracking off.
        Assert.Contains("FLIR  |  ZOOM 2.2x  |  TRK: OFF", Screen);
        Tap(Keyboard.current.gKey);
        // After G, six flare objects exist.
        Assert.Equal(6, Count("AC130_AngelFlare"));

        var cam = Find<CinemachineCamera>().transform;
        // This frame comes before the forward sample so that only the mouse delta turns the
        // camera. A dot product below 0.996 means a turn of more than about 5 degrees.
        Frames();
        var before = cam.forward;
        Mouse.current.delta.Set(new Vector2(200f, 0f));
        Frames();
        Assert.True(Vector3.Dot(before, cam.forward) < 0.996f);

        Mouse.current.leftButton.Press();
        Frames(3);
        Mouse.current.leftButton.Release();
        // The weapon index in SHOT is zero-based: the Bofors in slot [2] sends 1, and the 105 mm
        // howitzer below sends 0.
        Assert.Contains(Sent(), m => m.StartsWith("SWAC130|SHOT|" + DemoWorld.HostSteamId + "|1|"));
        Assert.Contains("[LMB] FIRE", Screen);
    }

    [Fact]
    public void Shots_HostFiresFromTheMuzzle_ShellDetonates_SplashKills_HitConfirmed()
    {
        SeatLocalGunner();
        var enemy = AddEnemy(new Vector3(0f, 0f, 30f));
        // On the host the request fires straight away, which creates a muzzle light at intensity
        // 22 and one shell object in the same call.
        Ac130NetSync.RequestOrFireShot(Ac130Weapon.Howitzer105mm, enemy.transform.position);
        Assert.Equal(22f, Object.FindObjectsByType<Light>(FindObjectsSortMode.None).Max(l => l.intensity));
        Assert.Equal(1, Count("AC130_Shell_Howitzer105mm"));
        Assert.Contains(Sent(), m => m.StartsWith($"SWAC130|SHOT|{DemoWorld.HostSteamId}|0|"));

        // Within 1.5 s the shell lands and its splash kills the 300-health enemy. The damage is
        // credited to the local player, the shell object is removed and one scorch mark is left.
        Seconds(1.5f);
        Assert.True(enemy.isDead);
        Assert.True(Player.damageDealtToEnemies >= 300f);
        Assert.Equal(0, Count("AC130_Shell_Howitzer105mm"));
        Assert.Equal(1, Count("AC130_ScorchMark"));
        Assert.Contains("CONFIRMED KILLS: 1", Screen);
    }

    [Fact]
    public void SortieEnd_TimerRunsOut_GunnerLeavesTheSeat_AndTheGunshipFliesAway()
    {
        Plugin.Instance.ConfigSortieDuration.Value = 5f;
        SeatLocalGunner();
        // A configured duration of 5 s is broadcast as 15.00, so the timer below waits 2.8 + 15 s.
        Assert.Contains(Sent(), m => m.StartsWith("SWAC130|START|") && m.Contains("|15.00|"));
        Seconds(2.8f + 15f);
        Assert.False(Sortie.ActiveSortie);
        Assert.False(Sortie.IsLocalPlayerInGunnerSeat);
        // Running out of time sends END|1, and the gunship stays for 4.6 s while it flies off.
        Assert.Equal("SWAC130|END|1", Sent().Last());
        Assert.Equal(1, Count("AC130_Ironspectre_Gunship"));
        Seconds(4.6f);
        Assert.Equal(0, Count("AC130_Ironspectre_Gunship"));
    }

    [Fact]
    public void NetSync_AClientSendsRequests_AndAppliesHostStateOnlyFromTheHost()
    {
        const ulong clientId = 76561190000000003UL;
        // Turning off the server and switching both Steam ids makes this peer a client. The frame
        // registers the chat handler.
        NetworkServer.active = false;
        SteamStandIn.OwnId = clientId;
        Player.playerID = clientId;
        Frames();
        // A CASES entry from the host creates the laptop at the x, y and z it gives.
        Receive(DemoWorld.HostSteamId, "CASES|1|5,0,1.00,0.02,2.00,90.00,0");
        var laptop = Laptops.Single();
        Assert.Equal(new Vector3(1f, 0.02f, 2f), laptop.transform.position);

        Ac130NetSync.RequestPickupBriefcase(5);
        Assert.Equal("SWAC130|PICKUP|5", Sent().Last());
        // The same kind of message from a non-host is ignored, so its state 3 does not remove the
        // laptop.
        Receive(RemoteId, "CASES|1|5,3,0,0,0,0,0");
        Frames();
        Assert.False(laptop == null);

        // State 2 with this client's id as the last field makes the local player the carrier.
        Receive(DemoWorld.HostSteamId, "CASES|1|5,2,1.00,0.02,2.00,90.00," + clientId);
        Assert.Equal(BriefcaseState.Carried, laptop.State);
        Assert.True(Spawner.IsLocalPlayerCarryingCase());
    }

    [Fact]
    public void Audio_ClipsAreMade_OneShotsPlayAndEnd_CabinAndAllStops()
    {
        Assert.All(new[] { Ac130Audio.RadioBeep, Ac130Audio.TurbopropLoop, Ac130Audio.Impact105mm, Ac130Audio.ModemHandshake },
            c => Assert.True(c.length > 0.1f));
        Ac130Audio.Play2D(Ac130Audio.WeaponClick, 1f, 1f);
        Ac130Audio.Play2D(Ac130Audio.ModemHandshake, 1f, 1f);
        Ac130Audio.Play3D(Ac130Audio.Impact105mm, new Vector3(5f, 0f, 5f), 1f, 10f, 100f);
        var sources = Object.FindObjectsByType<AudioSource>(FindObjectsSortMode.None);
        // The sources are read in creation order: the two 2D one-shots have spatial blend 0 and
        // the 3D impact has 1, placed at its position.
        Assert.Equal(new[] { 0f, 0f, 1f }, sources.Select(s => s.spatialBlend));
        Assert.Equal(new Vector3(5f, 0f, 5f), sources[2].transform.position);

        Seconds(0.3f);
        // After 0.3 s the short click source has been destroyed.
        Assert.True(sources[0] == null);
        // StopCabin2DSounds stops the 2D modem but not the 3D impact; StopAllActiveSounds then
        // stops that as well.
        Ac130Audio.StopCabin2DSounds();
        Assert.False(sources[1].isPlaying);
        Assert.True(sources[2].isPlaying);
        Ac130Audio.StopAllActiveSounds();
        Assert.False(sources[2].isPlaying);
    }
}

/// <summary>
/// Parses the number after the last underscore, so "AC130_Briefcase_7" gives 7. A name that does
/// not end in a number makes int.Parse throw.
/// </summary>
internal static class LaptopIds
{
    /// <summary>The record id, from the object's name.</summary>
    public static int Id(this Ac130BriefcaseInteractable laptop) => int.Parse(laptop.name.Split('_').Last());
}
