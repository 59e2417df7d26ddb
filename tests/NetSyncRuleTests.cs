// The rules of the lobby-chat protocol: what each side accepts, and from whom.
using System.Linq;
using GaltaRia.World;
using Mirror;
using Steamworks;
using UnityEngine;
using Xunit;

namespace GaltaRia.Tests;

/// <summary>
/// Drives the chat protocol directly with Receive, checking which message kinds a client applies
/// and from which sender, and that host-side requests act under the chat sender's id. Client-bound
/// kinds (CASES, SPEECH, START, HIT, END) take effect only when the host sent them; requests to the
/// host are checked against the sender as carrier.
/// </summary>
public class NetSyncRuleTests : HostTest
{
    private const ulong ClientId = 76561190000000003UL;

    /// <summary>
    /// Turns this peer into a plain client of the host's lobby, after the first frame has
    /// registered the chat handler.
    /// </summary>
    private void BecomeClient()
    {
        NetworkServer.active = false;
        SteamStandIn.OwnId = ClientId;
        Player.playerID = ClientId;
        Frames();
    }

    /// <summary>
    /// A START for laptop 9 with the given gunner, centred at (0, 0, 30).
    /// </summary>
    private static string Start(ulong gunner) => $"START|9|{gunner}|0.00|0.00|30.00|80.00|68.00|60.00|0.50";

    [Fact]
    public void Cases_BadEntriesAreSkipped_TheRestApplied()
    {
        BecomeClient();
        // Only entry 7 survives: x is not an id, 6 has too few fields and y is not a state. The
        // unparsable carrier "oops" does not drop entry 7 but leaves its carrier at 0.
        Receive(DemoWorld.HostSteamId, "CASES|4|x,0,1,1,1,0,0|6,1,1,2|8,y,1,1,1,0,0|7,0,1.00,0.00,1.00,0.00,oops");
        Assert.Equal("AC130_Briefcase_7", Laptops.Single().name);
        Assert.Equal(0UL, Laptops.Single().CarrierSteamId);
    }

    [Fact]
    public void ClientBoundKinds_FromAnyoneButTheHost_AreDropped()
    {
        BecomeClient();
        Receive(RemoteId, "CASES|1|5,0,1.00,0.00,1.00,0.00,0");
        Receive(RemoteId, "SPEECH|Hello");
        Receive(RemoteId, Start(ClientId));
        Assert.Empty(Laptops);
        Assert.Empty(Speech);
        Assert.False(Sortie.ActiveSortie);

        Receive(DemoWorld.HostSteamId, "SPEECH|Hello");
        Assert.Equal("Hello", Speech.Single());
    }

    [Fact]
    public void Hit_ForAnotherGunnerIsIgnored()
    {
        BecomeClient();
        Receive(DemoWorld.HostSteamId, Start(ClientId));
        Seconds(1.5f);
        // A HIT naming another gunner leaves the kill count at 0; one naming this client raises it
        // to 1.
        Receive(DemoWorld.HostSteamId, $"HIT|{RemoteId}|1|1|0");
        Frames();
        Assert.Contains("CONFIRMED KILLS: 0", Screen);
        Receive(DemoWorld.HostSteamId, $"HIT|{ClientId}|2|1|0");
        Frames();
        Assert.Contains("CONFIRMED KILLS: 1", Screen);
    }

    [Fact]
    public void End2_CleansUpAtOnce_End1_FliesAway()
    {
        BecomeClient();
        Receive(DemoWorld.HostSteamId, Start(RemoteId));
        // END|1 stops the sortie but leaves the gunship to fly away, while END|2 removes it within
        // a frame.
        Receive(DemoWorld.HostSteamId, "END|1");
        Frames();
        Assert.False(Sortie.ActiveSortie);
        Assert.Equal(1, Count("AC130_Ironspectre_Gunship"));

        Receive(DemoWorld.HostSteamId, Start(RemoteId));
        Frames();
        Receive(DemoWorld.HostSteamId, "END|2");
        Frames();
        Assert.Equal(0, Count("AC130_Ironspectre_Gunship"));
    }

    [Fact]
    public void Requests_ActUnderTheChatSendersId()
    {
        Frames();
        AddPlayer(RemoteId, new Vector3(4f, 0f, -30f));
        var laptop = Courtyard();
        // PICKUP takes its carrier id from the chat sender, not from the message body.
        Receive(RemoteId, $"PICKUP|{laptop.Id()}");
        Assert.Equal(RemoteId, laptop.CarrierSteamId);

        // Another member can neither drop nor open the remote player's laptop.
        Receive(ClientId, $"DROP|{laptop.Id()}|4.00|0.00|-29.00|0.00");
        Receive(ClientId, $"ACTIVATE|{laptop.Id()}");
        Assert.Equal(BriefcaseState.Carried, laptop.State);

        // CLAIM from the carrier consumes the laptop and starts a sortie with that laptop's id and
        // the remote player as gunner.
        Receive(RemoteId, $"CLAIM|{laptop.Id()}");
        Assert.Equal(BriefcaseState.Consumed, laptop.State);
        Assert.True(Sortie.ActiveSortie);
        Assert.Contains(Sent(), m => m.StartsWith($"SWAC130|START|{laptop.Id()}|{RemoteId}|"));
    }
}
