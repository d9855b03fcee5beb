/*
 * Runs UdpReceiver on loopback ports in both of its roles. SourceReceiverTests starts a Source
 * receiver with one listed sender, sends raw syslog datagrams from a chosen local address and
 * collects each raised message in a blocking queue. ManagementChannelTests starts a management
 * server and client on two ports and records the events of both as text in one queue. It then
 * checks that each framed message sent by one side raises exactly the expected event on the other.
 * Both constructors start from defaultConfig, since the settings are static and shared.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Text;
using LMANHelper.LogWorker;
using LMANHelper.MultiLanguageHelper;
using LMANHelper.Parser;
using Xunit;

namespace LMANHelper.Tests
{
    public class SourceReceiverTests : IDisposable
    {
        const int Port = 51600;
        readonly BlockingCollection<StandartSyslog> received = new BlockingCollection<StandartSyslog>();
        readonly ConfigParameters.IPAndPort source = new ConfigParameters.IPAndPort()
            { ServerName = "router", IPAddress = "127.0.0.1", ServerBrand = "Draytek", ServerBrandModel = "" };
        readonly UdpReceiver receiver;

        public SourceReceiverTests()
        {
            // Settings are reset before the receiver is built, and isStarted is set because
            // datagrams are dropped while it is false.
            Configurations.con = Configurations.defaultConfig();
            Configurations.con.SyslogServerPort = Port;
            Configurations.con.Language = "en";
            Configurations.con.SourcesToListen.Add(source);
            Helper.isStarted = true;
            receiver = new UdpReceiver(ReceiverTypes.Source);
            receiver.SyslogMessageReceived += (sender, message) => received.Add(message);
            receiver.StartReceive();
        }

        public void Dispose()
        {
            // StopReceive runs on a task with a 5 second limit, so a hang fails the test instead
            // of blocking the run.
            Assert.True(System.Threading.Tasks.Task.Run(() => receiver.StopReceive()).Wait(5000), "StopReceive did not return");
        }

        static void Send(string from, string line)
        {
            // Binding the local end to from makes that address the sender checked against
            // SourcesToListen.
            using (var udp = new UdpClient(new IPEndPoint(IPAddress.Parse(from), 0)))
                udp.Send(Encoding.ASCII.GetBytes(line), line.Length, "127.0.0.1", Port);
        }

        [Theory]
        [InlineData("Draytek", "Vigor2960", "<134>Jan 12 10:11:12 Vigor: WAN up", "WAN up")]
        [InlineData("Xentino", "HSP500", "<134>HSP500;a;b;DATE=2026-12-18;TIME=10:11:12", "<134>HSP500;a;b;DATE=2026-12-18;TIME=10:11:12")]
        [InlineData("Sundray", "Sundray NAC", "<134>user logged in", "user logged in")]
        public void ListedSenderIsParsedByItsBrandOrModel(string brand, string model, string line, string text)
        {
            // The listed entry changes after the receiver started and still selects the parser, so
            // it is read per datagram. Draytek is chosen by brand, HSP500 and Sundray NAC by
            // model. ServerName and ServerAddress come from that entry.
            source.ServerBrand = brand;
            source.ServerBrandModel = model;
            Send("127.0.0.1", line);
            var message = Wait.Take(received);
            Assert.Equal(new[] { "router", "127.0.0.1", text }, new[] { message.ServerName, message.ServerAddress, message.Message });
        }

        [Fact]
        public void UnlistedSenderUnparsedLineAndStoppedServiceRaiseNothing()
        {
            Send("127.0.0.2", "<134>Jan 12 10:11:12 Vigor: from elsewhere");
            Send("127.0.0.1", "no priority here");
            Wait.Until(() => Wait.LogText()
                .Contains(MLangHelper.GetTranslate("MessageHandlerForSource_ParseUnsuccessfull") + "no priority here"));
            // While isStarted is false datagrams are dropped, and the pause gives that one time to
            // be handled. The final Assert.Empty shows that only the last line was raised.
            Helper.isStarted = false;
            Send("127.0.0.1", "<134>Jan 12 10:11:12 Vigor: before start");
            System.Threading.Thread.Sleep(500);
            Helper.isStarted = true;
            Send("127.0.0.1", "<134>Jan 12 10:11:12 Vigor: after start");
            Assert.Equal("after start", Wait.Take(received).Message);
            Assert.Empty(received);
        }

        [Fact]
        public void FullTimestampBufferKeepsMessagesFlowingAndStopReturns()
        {
            // With at most two lines per timestamp file, six messages fill that limit three times,
            // and each must still be raised. Dispose then checks that StopReceive returns.
            Configurations.con.TimeStampMaxLineCountForFile = 2;
            for (int i = 0; i < 6; i++)
            {
                Send("127.0.0.1", "<134>Jan 12 10:11:12 Vigor: line " + i);
                Wait.Take(received);
            }
            // Dispose then stops the receiver and fails if StopReceive does not return.
        }
    }

    public class ManagementChannelTests : IDisposable
    {
        readonly ConfigParameters.IPAndPort serverAddress, clientAddress;
        readonly BlockingCollection<string> events = new BlockingCollection<string>();
        readonly UdpReceiver server, client;

        public ManagementChannelTests()
        {
            Configurations.con = Configurations.defaultConfig();
            Configurations.con.Language = "en";
            serverAddress = Configurations.con.UIServer;
            serverAddress.Port = 51601;
            clientAddress = Configurations.con.UIClient;
            clientAddress.Port = 51602;
            server = Start(serverAddress, ReceiverTypes.ManagementServer);
            client = Start(clientAddress, ReceiverTypes.ManagementClient);
        }

        public void Dispose()
        {
            server.StopReceive();
            client.StopReceive();
        }

        UdpReceiver Start(ConfigParameters.IPAndPort address, ReceiverTypes type)
        {
            var r = new UdpReceiver(address, type);
            string side = type + " ";
            // Each handler prefixes the receiver's type, so one queue shows which side raised an
            // event and in what order.
            r.HearthBeatMessageReceived += (s, e) => events.Add(side + "heartbeat");
            r.ClientConnectMessageReceived += (s, e) => events.Add(side + "client connect");
            r.ClientDisconnectMessageReceived += (s, e) => events.Add(side + "client disconnect");
            r.ServerConnectMessageReceived += (s, e) => events.Add(side + "server connect");
            r.ServerDisconnectMessageReceived += (s, e) => events.Add(side + "server disconnect");
            r.SyslogMessageReceived += (s, e) => events.Add(side + "syslog " + e.Message);
            // Audit payloads are decoded with the receiver's own parser, in the MAC-confirmation
            // format.
            r.AuditMessageReceived += (s, e) => events.Add(side + "audit " + string.Join(",", r.parser.Parse_MACConfirmation(e)));
            r.ErrorMessage += (s, e) => events.Add(side + "error " + e);
            r.StartReceive();
            return r;
        }

        void Expect(string ev, Action send)
        {
            // Only the next event is taken, so an extra or missing event makes this or a later
            // Expect fail.
            send();
            Assert.Equal(ev, Wait.Take(events));
        }

        [Fact]
        public void ServiceAndUiExchangeFramedMessages()
        {
            string macs = "00AABBCCDDEE" + Environment.NewLine + "112233445566";
            Expect("ManagementServer client connect", () => client.SendClientConnectMessage(serverAddress));
            Expect("ManagementServer heartbeat", () => client.SendHearthBeatMessage(serverAddress));
            Expect("ManagementServer audit 00AABBCCDDEE,112233445566", () => client.SendAuditMessage(serverAddress, AuditType.MACConfirmation, macs));
            Expect("ManagementServer client disconnect", () => client.SendClientDisconnectMessage(serverAddress));
            Expect("ManagementClient server connect", () => server.SendServerConnectMessage(clientAddress));
            // SendToClient takes no address and reaches the client through the UIClient settings
            // whose port the constructor set.
            Expect("ManagementClient syslog Bağlantı kuruldu", () => server.SendToClient(new StandartSyslog() { Message = "Bağlantı kuruldu" }));
            Expect("ManagementClient audit 00AABBCCDDEE", () => server.SendAuditMessage(clientAddress, AuditType.MACConfirmation, "00AABBCCDDEE"));
            Expect("ManagementClient server disconnect", () => server.SendServerDisconnectMessage(clientAddress));
        }

        [Fact]
        public void FrameWithWrongLengthIsReportedByServerAndIgnoredByClient()
        {
            // This frame has a wrong length. The client drops it silently, while the server raises
            // ErrorMessage with the translated data-broken text.
            var broken = new byte[] { (byte)MessageTypes.ServerConnectMessage, 9, 0, 0, 0, 1 };
            using (var udp = new UdpClient())
            {
                udp.Send(broken, broken.Length, "127.0.0.1", clientAddress.Port);
                broken[0] = (byte)MessageTypes.HearthBeatMessage;
                Expect("ManagementServer error Received data is broken.", () => udp.Send(broken, broken.Length, "127.0.0.1", serverAddress.Port));
            }
            // Nothing else is queued, which shows the client raised no event for its copy.
            Assert.Empty(events);
        }
    }
}
