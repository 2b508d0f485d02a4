/*
 * Checks the hub's behaviour as seen by several Peer connections at once: logins, logouts, hosts
 * and guests, dropped connections, and the routing of text messages by notification type. Each
 * test asserts on what the other peers receive. Next waits for the first matching call and
 * consumes it, while Got reports whether a call came within a short wait. Client names carry a
 * per-test suffix such as /21, so tests sharing the hub's static client list do not see each
 * other's clients.
 */
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using RalleLor.TMS.CRIMS.Service.Helper;
using Xunit;

namespace RalleLor.TMS.CRIMS.Service.Tests
{
    // The hub keeps its clients in a static list: each test has its own client names, and logs its hosts out
    [Collection("service")]
    public class HubTests
    {
        private const int Pos = ApplicationConst.ClientType.Pos;
        /// <summary>
        /// Names built from these placeholders plus a suffix mark a CRIMS host or guest, and the
        /// tests log them in as Pos clients.
        /// </summary>
        private const string Host = ApplicationConst.CrimsUserPlaceholder;
        private const string Guest = ApplicationConst.CrimsGuestUserPlaceholder;
        private readonly ServiceFixture service;

        public HubTests(ServiceFixture service)
        {
            this.service = service;
        }

        [Fact]
        public async Task Start_ServesHubOnPortFromSettingsAndStartsSla()
        {
            // Connecting at all shows the hub listens on the port the fixture wrote into
            // appsettings.json.
            await using var peer = await Peer.Connect(service);

            Assert.Equal("CRIMS service is running...", await peer.Connection.InvokeAsync<string>("Index"));
            Assert.Equal(ConfigHelper.DbConnectionType.MySql, ConfigHelper.Config.ServerDbType);
            Assert.Contains("SLA started", service.Log("crims_server_"));
        }

        [Fact]
        public async Task Login_RegistersNotifiesAndReportsHost()
        {
            await using var guest = await Peer.Connect(service);
            await using var lane = await Peer.Connect(service);
            await using var host = await Peer.Connect(service);
            await using var sameLane = await Peer.Connect(service);

            await guest.Login(Guest + "/21", Pos);
            // No host is logged in yet, so the guest is told there is none.
            guest.Next("CheckCrimsHostUser|False");

            // Login returns the POS clients to a lane: the guest is listed, but the lane itself is
            // not.
            var posClients = await lane.Login("lane-21");
            Assert.Contains(Guest + "/21", posClients.Select(c => c.Name));
            Assert.DoesNotContain("lane-21", posClients.Select(c => c.Name));
            guest.Next("ParticipantLogin|lane-21");
            Assert.Contains("lane-21", service.Log("crims_server_"));

            await host.Login(Host + "/21", Pos);
            guest.Next("CheckCrimsHostUser|True");
            // A host login reaches the lane as a CrimsStatus message from the host with data
            // 2/name, and a logout or drop sends 0/name, as the tests below expect.
            lane.Next($"UnicastTextMessage|{Host}|2/{Host}/21|{ApplicationConst.NotificationType.CrimsStatus}");

            // A login under a name already held replaces it
            await sameLane.Login("lane-21");
            guest.Next("ParticipantLogout|lane-21");
            guest.Next("ParticipantLogin|lane-21");

            await host.Connection.InvokeAsync("Logout", Host + "/21");
        }

        [Fact]
        public async Task Logout_ByNameAndByConnectionNotifiesOthers()
        {
            await using var lane = await Peer.Connect(service);
            await using var host = await Peer.Connect(service);
            await using var other = await Peer.Connect(service);
            await lane.Login("lane-31");
            await host.Login(Host + "/31", Pos);

            // Next matches by prefix wherever the message sits in the list, so these two lines
            // check that both arrived, not their order.
            await host.Connection.InvokeAsync("Logout", Host + "/31");
            lane.Next($"UnicastTextMessage|{Host}|0/{Host}/31|{ApplicationConst.NotificationType.CrimsStatus}");
            lane.Next("ParticipantLogout|" + Host + "/31");

            await other.Login("lane-32");
            // An empty name, and the Logoutt method with no argument, both log out the caller's
            // own connection.
            await other.Connection.InvokeAsync("Logout", "");
            lane.Next("ParticipantLogout|lane-32");

            await other.Login("lane-33");
            await other.Connection.InvokeAsync("Logoutt");
            lane.Next("ParticipantLogout|lane-33");
        }

        [Fact]
        public async Task ConnectAndDrop_ReconnectIdAndRemoval()
        {
            await using var lane = await Peer.Connect(service);
            await using var guest = await Peer.Connect(service);
            // The host is not under await using, because disposing it partway through is the drop
            // being tested.
            var host = await Peer.Connect(service);
            // Each new connection is sent its own connection id through CrimsReconnect.
            lane.Next("CrimsReconnect|" + lane.Connection.ConnectionId);

            await lane.Login("lane-41");
            await guest.Login(Guest + "/41", Pos);
            await host.Login(Host + "/41", Pos);
            guest.Next("CheckCrimsHostUser|True");

            await host.DisposeAsync();
            lane.Next("ParticipantDisconnection|" + Host + "/41");
            lane.Next($"UnicastTextMessage|{Host}|0/{Host}/41|{ApplicationConst.NotificationType.CrimsStatus}");
            guest.Next("CheckCrimsHostUser|False");
            Assert.False(await lane.Connection.InvokeAsync<bool>("CheckHostUser"));
        }

        [Fact]
        public async Task SendMessageAndAck_ReachOthers()
        {
            await using var lane = await Peer.Connect(service);
            await using var crims = await Peer.Connect(service);

            // Neither peer logs in. Each call reaches the other connection, and the Got check
            // shows the sender does not get its own message back.
            await lane.Connection.InvokeAsync("SendMessage", "lane-51", "hello");
            crims.Next("RecieveMessage|lane-51|hello");
            await crims.Connection.InvokeAsync("SendAckToLane", Guest + "/51", "ack");
            lane.Next("RecieveAckMessage|" + Guest + "/51|ack");
            Assert.False(lane.Got("RecieveMessage|lane-51"));
        }

        [Fact]
        public async Task UnicastTextMessage_RoutesByType()
        {
            await using var crims = await Peer.Connect(service);
            await using var monitor = await Peer.Connect(service);
            await using var anpr = await Peer.Connect(service);
            await using var lane = await Peer.Connect(service);
            await using var lane62 = await Peer.Connect(service);
            await using var host = await Peer.Connect(service);
            await crims.Login(Guest + "/61", Pos);
            await monitor.Login("monitor-61", ApplicationConst.ClientType.LaneMonitoring);
            await anpr.Login("anpr-61", ApplicationConst.ClientType.AnprMonitoring);
            await lane.Login("lane-61");
            await lane62.Login("lane-62");

            int type = ApplicationConst.NotificationType.LaneMontitoring;
            // Fields are numbered 'f' plus their index so the filtered copies can be traced: field
            // 0 is lane 61, field 14 is true, and field 64 is false.
            string data = string.Join("/", Enumerable.Range(0, 66).Select(i => i == 0 ? "61" : i == 14 ? "true" : i == 64 ? "false" : "f" + i));
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-61", data, type);
            // The POS guest gets the whole string, the lane monitor only 61/f31/1/0 and the ANPR
            // monitor only 61/f31, so each client type receives its own cut of the same status.
            crims.Next($"UnicastTextMessage|lane-61|{data}|{type}");
            monitor.Next($"UnicastTextMessage|lane-61|61/f31/1/0|{type}");
            anpr.Next($"UnicastTextMessage|lane-61|61/f31|{type}");

            // Lane data reaches CRIMS only while a host is logged in
            type = ApplicationConst.NotificationType.ManualBooking;
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-61", "61/no-host", type);
            await host.Login(Host + "/61", Pos);
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-61", "61/host", type);
            // Next takes the earliest match, so getting 61/host here shows that 61/no-host, sent
            // while no host was logged in, never reached the guest.
            Assert.Equal($"UnicastTextMessage|lane-61|61/host|{type}", crims.Next("UnicastTextMessage|lane-61|61/"));
            await host.Connection.InvokeAsync("Logout", Host + "/61");

            type = ApplicationConst.NotificationType.Emit_To_Lane;
            // The call names the guest as sender, yet lane-62 receives it, and 62 is the second
            // field of the data.
            await crims.Connection.InvokeAsync("UnicastTextMessage", Guest + "/61", "1/62/open", type);
            lane62.Next($"UnicastTextMessage|{Guest}/61|1/62/open|{type}");

            // Nothing for empty data or an unknown recipient
            type = ApplicationConst.NotificationType.AgencyBypassMode;
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-61", "", type);
            await lane.Connection.InvokeAsync("UnicastTextMessage", "nobody-61", "61/unknown", type);
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-61", "61/bypass", type);
            // The bypass message is the first pending UnicastTextMessage at the guest, so neither
            // the empty data nor the unknown recipient produced one.
            Assert.Equal($"UnicastTextMessage|lane-61|61/bypass|{type}", crims.Next($"UnicastTextMessage|"));
        }

        [Fact]
        public async Task CrimsCalls_ReachGuestsOrPosClients()
        {
            await using var guest = await Peer.Connect(service);
            await using var host = await Peer.Connect(service);
            await using var lane = await Peer.Connect(service);
            await guest.Login(Guest + "/71", Pos);
            await lane.Login("lane-71");
            // CheckHostUser turns true only once a name with the host placeholder has logged in.
            Assert.False(await lane.Connection.InvokeAsync<bool>("CheckHostUser"));
            await host.Login(Host + "/71", Pos);
            Assert.True(await lane.Connection.InvokeAsync<bool>("CheckHostUser"));

            // The panic stop reaches both POS clients, each with its own name as argument, but not
            // the calling lane.
            await lane.Connection.InvokeAsync("StopPanicAlarmOnAllCrims", "lane-71");
            guest.Next("StopAllCrimsPanicAlarm|" + Guest + "/71");
            host.Next("StopAllCrimsPanicAlarm|" + Host + "/71");

            // These two calls reach the guest but, as the final assert shows, not the host.
            await lane.Connection.InvokeAsync("UpdateGuestUserRequest", 7);
            guest.Next("UpdateGuestUserRequest|7");
            await lane.Connection.InvokeAsync("ReconnectCrims", "connection-71");
            guest.Next("CrimsReconnect|connection-71");

            Assert.False(host.Got("UpdateGuestUserRequest|7") || host.Got("CrimsReconnect|connection-71") || lane.Got("StopAllCrimsPanicAlarm"));
            await host.Connection.InvokeAsync("Logout", Host + "/71");
        }
    }
}
