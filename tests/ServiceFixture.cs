using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using MySql.Data.MySqlClient;
using RalleLor.TMS.CRIMS.Service.Helper;
using Xunit;

namespace RalleLor.TMS.CRIMS.Service.Tests
{
    // Starts the service once, through Program.Main, from a fresh working folder, with appsettings.json
    // beside the program edited as a user would: a free loopback port and a short downtime check.
    public class ServiceFixture
    {
        public int Port { get; }

        public ServiceFixture()
        {
            // Edited before Main starts so the service reads these values; the file beside the
            // tests is rewritten on disk on every run.
            string file = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            JsonNode settings = JsonNode.Parse(File.ReadAllText(file));
            // Port 0 lets the system pick a free loopback port; the listener is stopped so the
            // service can bind it.
            var listener = new TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            Port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            settings["Port"] = Port.ToString();
            settings["CheckHardwareDowntime"] = "200";
            File.WriteAllText(file, settings.ToJsonString());

            // The plaza marks hardware down at once and has no WIM; lane 901 sends its status, lane 902 sends nothing at first
            using (var con = new MySqlConnection(string.Format(settings["Connection"].ToString(), settings["DbUser"], settings["DbPassword"])))
            {
                con.Open();
                // Clears the downtime records of lanes 901 and 902 so each run starts with none;
                // INSERT IGNORE keeps the lanes if they already exist.
                new MySqlCommand("DELETE FROM Plaza; INSERT INTO Plaza VALUES (1, 1, 0); INSERT IGNORE INTO TollLane VALUES (901), (902);"
                    + " DELETE FROM SLAHardwareDowntime WHERE TollLaneID IN (901, 902); DELETE FROM SLAHardware WHERE SLAHardwareID = 25;", con).ExecuteNonQuery();
            }

            // Relative log paths resolve against this empty temp folder, so the logs hold only
            // this run's lines.
            Environment.CurrentDirectory = Directory.CreateTempSubdirectory("crims-tests-").FullName;
            // Main blocks while the service runs, so it gets its own thread; as a background
            // thread it does not keep the test process alive.
            new Thread(() => Program.Main(new string[0])) { IsBackground = true }.Start();
            for (int i = 0; ; i++)
            {
                try
                {
                    using (new TcpClient("127.0.0.1", Port)) { }
                    break;
                }
                catch (SocketException) when (i < 200)
                {
                    Thread.Sleep(100);
                }
            }
        }

        // The text of the log files of one kind (LogPath + "\\" + prefix + date), as Common.WriteLog names them
        public string Log(string prefix)
        {
            // GetFullPath resolves against the working folder set above; StartsWith picks every
            // dated file with the prefix, and their texts are joined.
            string start = Path.GetFullPath(ConfigHelper.Config.LogPath + "\\" + prefix);
            return string.Concat(Directory.GetFiles(Path.GetDirectoryName(start)).Where(f => f.StartsWith(start)).Select(File.ReadAllText));
        }
    }

    [CollectionDefinition("service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture> { }

    // A SignalR client of /Hub that keeps every IClient call it receives as "Method|arg|arg"
    public class Peer : IAsyncDisposable
    {
        public HubConnection Connection { get; }
        private readonly List<string> received = new List<string>();

        private Peer(int port)
        {
            Connection = new HubConnectionBuilder().WithUrl($"http://127.0.0.1:{port}/Hub").Build();
            foreach (var method in typeof(IClient).GetMethods())
            {
                // Passing the parameter types lets SignalR deserialize each argument to the type
                // IClient declares.
                Connection.On(method.Name, method.GetParameters().Select(p => p.ParameterType).ToArray(), (args, state) =>
                {
                    lock (received)
                    {
                        // Clients are recorded by Name; Convert.ToString writes bools as "True" or
                        // "False", as the tests match them.
                        received.Add(method.Name + "|" + string.Join("|", args.Select(a => a is Client c ? c.Name : Convert.ToString(a))));
                    }
                    return Task.CompletedTask;
                }, null);
            }
        }

        public static async Task<Peer> Connect(ServiceFixture service)
        {
            var peer = new Peer(service.Port);
            await peer.Connection.StartAsync();
            return peer;
        }

        public Task<List<Client>> Login(string name, int clientType = (int)ClientType.Lane) =>
            Connection.InvokeAsync<List<Client>>("Login", name, clientType);

        // Waits for a message that starts with the text, and takes it
        public string Next(string start)
        {
            // 200 tries of 50 ms, about ten seconds.
            for (int i = 0; i < 200; i++)
            {
                lock (received)
                {
                    string message = received.FirstOrDefault(m => m.StartsWith(start));
                    if (message != null)
                    {
                        // Taking the message lets a later Next with the same start find the
                        // following one.
                        received.Remove(message);
                        return message;
                    }
                }
                Thread.Sleep(50);
            }
            throw new Xunit.Sdk.XunitException("Not received: " + start + "\nReceived: " + string.Join("\n", received));
        }

        // Whether a message that starts with the text has come, after a short wait
        public bool Got(string start)
        {
            Thread.Sleep(300);
            lock (received)
            {
                // Unlike Next, this leaves the message in the list.
                return received.Any(m => m.StartsWith(start));
            }
        }

        public ValueTask DisposeAsync() => Connection.DisposeAsync();
    }
}
