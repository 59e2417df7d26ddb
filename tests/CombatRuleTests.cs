// The rules of the crosshair patch, the splash damage and the sortie.
using System.Linq;
using GaltaRia.Combat;
using UnityEngine;
using UnityEngine.InputSystem;
using Xunit;

namespace GaltaRia.Tests;

public class CombatRuleTests : HostTest
{
    [Fact]
    public void Crosshair_ABlockedLaptopIsNotChosen()
    {
        Frames();
        var laptop = Courtyard();
        AimAt(laptop.transform.position + Vector3.up * 0.1f, 2.5f);
        GameObject.CreatePrimitive(PrimitiveType.Cube).transform.position = laptop.transform.position + new Vector3(0f, 0.8f, -1.2f);
        Assert.Null(Player.GetComponent<PlayerInteraction>().RaycastForTarget());
    }

    [Fact]
    public void Splash_FallsOffWithDistance_ScaledByDifficultyAndMultiplier_StaggersOnlyNearAHowitzerHit()
    {
        DifficultyManager.Instance.difficulty = 2f;
        Plugin.Instance.ConfigDamageMultiplier.Value = 2f;
        var centre = AddEnemy(Vector3.zero, 5000f);
        var edge = AddEnemy(new Vector3(5.1f, 0f, 0f), 5000f);
        Ac130DamageResolver.ApplySplashOnServer(Vector3.zero, Ac130Weapon.Bofors40mm, DemoWorld.HostSteamId);
        float full = 135f * Mathf.Pow(2f, 0.72f) * 2f;
        Assert.Equal(full, centre.lastDamage.damage, 2);
        Assert.Equal(full * 0.6f, edge.lastDamage.damage, 2);
        Assert.False(centre.lastDamage.stagger);

        var far = AddEnemy(new Vector3(9.3f, 0f, 0f), 5000f);
        // A howitzer hit must stagger the enemy at the blast point, but not the one 9.3 m away.
        Ac130DamageResolver.ApplySplashOnServer(Vector3.zero, Ac130Weapon.Howitzer105mm, DemoWorld.HostSteamId);
        Assert.True(centre.lastDamage.stagger);
        Assert.False(far.lastDamage.stagger);
    }

    [Fact]
    public void Splash_CapsEliteBosses()
    {
        var boss = AddEnemy(Vector3.zero, 1000f);
        boss.IsEliteBoss = true;
        Ac130DamageResolver.ApplySplashOnServer(Vector3.zero, Ac130Weapon.Howitzer105mm, DemoWorld.HostSteamId);
        // Against an elite boss the howitzer hit must come out at exactly 170. The boss's 1000
        // health is well above that, so 170 is the capped value and not its remaining health.
        Assert.Equal(170f, boss.lastDamage.damage, 2);
    }

    [Fact]
    public void Splash_CountsHitsAndKills_AndConfirmsNothingWithoutAHit()
    {
        AddPlayer(RemoteId, new Vector3(0f, 0f, 50f));
        Ac130DamageResolver.ApplySplashOnServer(Vector3.zero, Ac130Weapon.Gatling25mm, RemoteId);
        // The first blast finds no enemy, so no HIT confirmation may go out even though a shooter
        // is named.
        Assert.DoesNotContain(Sent(), m => m.Contains("|HIT|"));

        AddEnemy(Vector3.zero, 20f);
        AddEnemy(new Vector3(1f, 0f, 0f), 500f);
        Ac130DamageResolver.ApplySplashOnServer(Vector3.zero, Ac130Weapon.Gatling25mm, RemoteId);
        // Exactly one message must follow. The 20-health enemy dies and the 500-health one
        // survives, which the test name reads as 2 hits and 1 kill.
        Assert.Equal($"SWAC130|HIT|{RemoteId}|2|1|2", Sent().Single());
    }

    [Fact]
    public void BlastShove_SparesTheGunnerDuringASortie()
    {
        var other = AddPlayer(RemoteId, Player.transform.position + Vector3.right);
        Sortie.ServerBeginSortie(1, DemoWorld.HostSteamId);
        // The sortie is begun with the host as gunner. The host must get no knockback, while the
        // other player 1 m to the right is pushed upward.
        Ac130DamageResolver.ApplySplashOnServer(Player.transform.position, Ac130Weapon.Howitzer105mm, DemoWorld.HostSteamId);
        Assert.Equal(Vector3.zero, Player.knockbackVelocity);
        Assert.True(other.knockbackVelocity.y > 0f);

        Sortie.ServerEndSortie(DemoWorld.HostSteamId, false);
        // Once the sortie has ended, the same blast must shove the host as well.
        Ac130DamageResolver.ApplySplashOnServer(Player.transform.position, Ac130Weapon.Howitzer105mm, DemoWorld.HostSteamId);
        Assert.True(Player.knockbackVelocity.y > 0f);
    }

    [Fact]
    public void Shots_FromANonGunnerOrInsideTheRateGap_AreIgnored()
    {
        SeatLocalGunner();
        // Only the first of these three shots should spawn a shell. The remote player is not the
        // seated gunner, and the host's second shot comes in the same frame as its first.
        Sortie.ServerFireWeapon(RemoteId, Ac130Weapon.Bofors40mm, new Vector3(0f, 0f, 40f));
        Sortie.ServerFireWeapon(DemoWorld.HostSteamId, Ac130Weapon.Bofors40mm, new Vector3(0f, 0f, 40f));
        Sortie.ServerFireWeapon(DemoWorld.HostSteamId, Ac130Weapon.Bofors40mm, new Vector3(0f, 0f, 40f));
        Assert.Equal(1, Count("AC130_Shell_Bofors40mm"));
        Frames();
        Sortie.ServerFireWeapon(DemoWorld.HostSteamId, Ac130Weapon.Bofors40mm, new Vector3(0f, 0f, 40f));
        Assert.Equal(2, Count("AC130_Shell_Bofors40mm"));
    }

    [Fact]
    public void GunnerFire_HowitzerWaitsItsCooldown_GatlingOverheatsAndCools()
    {
        SeatLocalGunner();
        Mouse.current.leftButton.Press();
        Seconds(3f);
        Assert.Single(Sent(), m => m.StartsWith($"SWAC130|SHOT|{DemoWorld.HostSteamId}|0|"));
        Seconds(0.3f);
        Assert.Equal(2, Sent().Count(m => m.StartsWith($"SWAC130|SHOT|{DemoWorld.HostSteamId}|0|")));

        Tap(Keyboard.current.digit3Key);
        string gatling = $"SWAC130|SHOT|{DemoWorld.HostSteamId}|2|";
        // At 30 frames a second a round goes every third frame; 46 rounds bring the heat to 1,
        // and firing resumes once it has drained to 0.25, 2.2 s later.
        Seconds(6f);
        Assert.InRange(Sent().Count(m => m.StartsWith(gatling)), 45, 47);
        Seconds(1.5f);
        Assert.True(Sent().Count(m => m.StartsWith(gatling)) > 48);
        Mouse.current.leftButton.Release();
    }

    [Fact]
    public void SortieEnds_EarlyExitGunnerLostGameEndBuildingAndSceneChange()
    {
        SeatLocalGunner();
        // An end request from a player other than the gunner must leave the sortie running.
        Sortie.ServerEndSortie(RemoteId, false);
        Assert.True(Sortie.ActiveSortie);
        Seconds(2.8f);
        // After 2.8 s in the seat, pressing E must end the sortie, and the last message sent must
        // be END with 2.
        Tap(Keyboard.current.eKey);
        Assert.False(Sortie.ActiveSortie);
        Assert.Equal("SWAC130|END|2", Sent().Last());

        var remote = AddPlayer(RemoteId, Vector3.zero);
        Sortie.ServerBeginSortie(2, RemoteId);
        // Destroying the remote gunner's object must end its sortie within two frames.
        Object.Destroy(remote.gameObject);
        Frames(2);
        Assert.False(Sortie.ActiveSortie);

        // Each of these must clear the sortie, the local gunner seat and the gunship object: the
        // end-game RPC, switching input to Building, and rebuilding the game scene.
        foreach (var end in new System.Action[]
        {
            () => Find<NetworkHelper>().RPCEndGame(),
            () => InputManager.Instance.CurrentInputState = InputManager.InputState.Building,
            () => DemoWorld.BuildGameScene(),
        })
        {
            SeatLocalGunner();
            end();
            Frames();
            Assert.False(Sortie.ActiveSortie);
            Assert.False(Sortie.IsLocalPlayerInGunnerSeat);
            Assert.Equal(0, Count("AC130_Ironspectre_Gunship"));
            // The input state is put back so that the next round seats the gunner from normal
            // gameplay and not from Building.
            InputManager.Instance.CurrentInputState = InputManager.InputState.DefaultGameplay;
        }
    }

    [Fact]
    public void OrbitCentre_BehindTheFortressOnStandardMines_BetweenKingAndWallOnBossMines()
    {
        Ac130SortieController.ComputeMapOrbitParameters(out var center, out var radius, out _);
        Assert.Equal(80f, radius);
        // Behind the wall at z 14, away from the cave at z -40, pulled 28% toward the spawn zones.
        Assert.Equal(new Vector3(4.2f, 0f, 39.36f).ToString(), center.ToString());

        // On a boss mine the radius must shrink from 80 to 74. Raising the flat terrain to 3 must
        // lift the centre's y to 3, and z moves to 14.42, between the king and the wall.
        LevelManager.Instance.MineType = MineType.BossGoldMine;
        LevelManager.Instance.Terrain.flatHeight = 3f;
        Ac130SortieController.ComputeMapOrbitParameters(out center, out radius, out _);
        Assert.Equal(74f, radius);
        Assert.Equal(new Vector3(4.2f, 3f, 14.42f).ToString(), center.ToString());
    }
}
