/*
 * Runs a SignalR hub that relays messages between lanes, Pos-type clients and monitoring clients.
 * Each client is tracked by its registered name in a static dictionary that every hub instance
 * shares, so registrations outlive any single call. A client must call Login before other methods
 * can reach it by name. Logout, Logoutt and disconnects remove the entry again. UnicastTextMessage
 * routes incoming data by notification type, and some types are reduced before they are sent on.
 * Whenever a client whose name begins with CrimsUserPlaceholder joins or leaves, a running ("2/")
 * or down ("0/") status is pushed to all non-Pos clients.
 */
using Microsoft.AspNetCore.SignalR;
using RalleLor.TMS.CRIMS.Service.Helper;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MySql.Data.MySqlClient;
using System.Data.SqlClient;

namespace RalleLor.TMS.CRIMS.Service.Hubs
{
    /// <summary>
    /// Hub methods are called by clients through SignalR, and each call pushes events back through
    /// the IClient methods on Clients.
    /// </summary>
    public class Hub : Hub<IClient>
    {
        /// <summary>
        /// Maps each registered name to the client's connection ID and type. Login stores the name
        /// as both the key and Client.Name, and the lookups below depend on that match. Any lookup
        /// by connection ID scans all entries.
        /// </summary>
        private static ConcurrentDictionary<string, Client> clientList = new ConcurrentDictionary<string, Client>();
        private IHubCallerClients<IClient> _hub;
        /// <summary>
        /// Read once when the type is first used, so the value stays fixed while the process runs.
        /// </summary>
        private static bool ActivateDowntimeMonitor = ConfigHelper.Config.ActivateDowntimeMonitor;
        /// <summary>
        /// This and the next field hold scratch values that are rebuilt for each monitoring
        /// recipient inside UnicastTextMessage.
        /// </summary>
        string laneMontoringMessage = "";
        string laneanprMessage = "";

        /// <summary>
        /// Constructor
        /// </summary>
        public Hub()
        {
            crims();
        }

        /// <summary>
        /// Crims application
        /// </summary>
        /// <returns></returns>
        public string crims()
        {
            return "CRIMS server started...";
        }

        /// <summary>
        /// Override the Disconnect Function
        /// </summary>
        /// <param name="stopCalled"></param>
        /// <returns></returns>
        public override Task OnDisconnectedAsync(Exception stopCalled)
        {
            // Finds the name registered for the closing connection. When there is none, the
            // default pair has a null Key and the whole block is skipped.
            string ChkUserName = clientList.FirstOrDefault(c => c.Value.ID == Context.ConnectionId).Key;

            if (ChkUserName != null)
            {
                // Other clients are told about the disconnect before the entry is removed.
                Clients.Others.ParticipantDisconnection(ChkUserName);
                // Names take the form "prefix/rest". Split('/')[0] returns the prefix, or the
                // whole name when it has no slash.
                if (ChkUserName.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                {
                    //Send crimsDown event to all connected Lanes
                    NotifyCRIMSStatusToLanes("0/" + ChkUserName);
                }

                // The count is logged before removal, so it still includes the departing client.
                Common.WriteLog("<> " + ChkUserName + " disconnected [" + clientList.Count + "]");
                clientList.TryRemove(ChkUserName, out _);
                //Check CRIMS Host User
                CheckCrimsHostUser();
            }
            return base.OnDisconnectedAsync(stopCalled);
        }

        /// <summary>
        /// Reconnect to the hub
        /// </summary>
        /// <returns>NULL</returns>
        public override Task OnConnectedAsync()
        {
            // The block only runs when this connection ID already belongs to a registered name.
            // Otherwise the caller just receives its ID below.
            string ChkUserName = clientList.FirstOrDefault(c => c.Value.ID == Context.ConnectionId).Key;
            if (ChkUserName != null)
            {
                Clients.Others.ParticipantReconnection(ChkUserName);
                Common.WriteLog("== " + ChkUserName + " reconnected [" + clientList.Count + "]");


                if (ChkUserName.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                {
                    //Send crimsRunning event to all connected Lanes
                    NotifyCRIMSStatusToLanes("2/" + ChkUserName);
                }
            }

            // Every connecting caller receives its own connection ID, whether or not it is
            // registered.
            Clients.Caller.CrimsReconnect(Context.ConnectionId);
            return base.OnConnectedAsync();
        }

        /// <summary>
        /// Returns a fixed text that clients can call to check the service is up.
        /// </summary>
        public string Index()
        {
            return "CRIMS service is running...";
        }

        /// <summary>
        /// A method to send the message to other connected users except the one sending the message
        /// </summary>
        /// <param name="userName">caller user name</param>
        /// <param name="message">message sent</param>
        public async Task SendMessage(string userName, string message)
        {
            // Goes to every other connection, registered or not, because nothing filters it by
            // name or type.
            await Clients.Others.RecieveMessage(userName, message);
        }


        /// <summary>
        /// A method to send the message to other connected users except the one sending the message
        /// </summary>
        /// <param name="UserName">caller user name</param>
        /// <param name="message">message sent</param>
        public async Task SendAckToLane(string UserName, string message)
        {
            // Like SendMessage, this reaches all other connections, not just lanes.
            await Clients.Others.RecieveAckMessage(UserName, message);
        }

        /// <summary>
        /// A method to notify all users about a new connected user
        /// </summary>
        /// <param name="client">user name</param>
        /// <returns>list of connected users</returns>

        public List<Client> Login(string client, int clientType = (int)ClientType.Lane)
        {

            // A null name returns null and registers nothing.
            if (client == null)
            {
                return null;
            }
            // A Pos client logging in as "lane" is only asking for the current Pos clients.
            // Nothing is registered for that call.
            if (clientType == ApplicationConst.ClientType.Pos && client == "lane")
            {
                return new List<Client>(clientList.Values.Where(x => x.Type == ApplicationConst.ClientType.Pos));
            }


            // A repeated name replaces the old registration. Logout removes it, tells the other
            // clients, and sends a down status if the name is a host.
            if (clientList.ContainsKey(client))
            {
                Logout(client);
            }

            if (!clientList.ContainsKey(client))
            {

                // This snapshot is taken before the new client is added, so a Pos caller is not in
                // the list it gets back.
                List<Client> posClients = new List<Client>(clientList.Values.Where(x => x.Type == ApplicationConst.ClientType.Pos));

                Client newClient = new Client() { Name = client, ID = Context.ConnectionId, Type = clientType };
                // This fails only if another connection added the same name after the removal
                // above. In that case the caller gets null.
                bool add = clientList.TryAdd(client, newClient);
                if (!add)
                {
                    return null;
                }
                Clients.Others.ParticipantLogin(newClient);

                //Send clients to crims
                List<KeyValuePair<string, Client>> lanes = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos && c.Value.Name == client).ToList();
                foreach (KeyValuePair<string, Client> k in lanes)
                {
                    clientList.TryGetValue(k.Value.Name, out Client lane);
                    Clients.Client(lane.ID).MapAllLaneToCrims(clientList.Values);
                }

                //Check Crims user is running
                if (client.Split('/')[0] == ApplicationConst.CrimsGuestUserPlaceholder)
                {
                    // A guest learns at once whether a host is registered, using the CheckHostUser
                    // result.
                    Clients.Client(newClient.ID).CheckCrimsHostUser(CheckHostUser());
                }

                //Send crimsUp event to all connected clients
                if (client.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                {
                    // Tells guest Pos clients that a host is present, then sends the "2/" running
                    // status to all non-Pos clients.
                    CheckCrimsHostUser(true);
                    NotifyCRIMSStatusToLanes("2/" + client);
                }

                Common.WriteLog("++ " + client + " registered [" + clientList.Count + "]");
                // On success the caller gets the Pos clients that were registered before it
                // joined.
                return posClients;
            }
            Common.WriteLog("++ " + client + " already registered");

            return null;
        }

        /// <summary>
        /// Logout a client
        /// </summary>
        /// <param name="name">name of the client</param>
        /// <returns>NULL</returns>
        public void Logout(string name = "")
        {
            // Errors are logged and never reach the caller.
            try
            {
                // The default empty name means "whoever owns this connection". An explicit name
                // removes that entry even if a different connection registered it.
                if (name != "")
                {
                    if (name.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                    {
                        //Send crimsDown event to all connected Lanes
                        NotifyCRIMSStatusToLanes("0/" + name);
                    }


                    clientList.TryRemove(name, out _);
                    Clients.Others.ParticipantLogout(name);
                }
                else
                {
                    // Scans for this connection's registration. When there is none, name stays
                    // empty and nothing is removed.
                    Client cli = clientList.Values.Where(a => a.ID == Context.ConnectionId).FirstOrDefault();

                    if (cli != null)
                    {
                        name = cli.Name;
                    }

                    if (!string.IsNullOrEmpty(name))
                    {
                        if (name.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                        {
                            //Send crimsDown event to all connected Lanes
                            NotifyCRIMSStatusToLanes("0/" + name);
                        }
                        clientList.TryRemove(name, out _);
                        Clients.Others.ParticipantLogout(name);
                    }
                }
                // Logs in both branches, even when nothing was removed.
                Common.WriteLog("-- " + name + " unregistered [" + clientList.Count + "]");
            }
            catch (Exception ex)
            {
                Common.WriteLog("Unregistered Error: " + ex.Message);
            }
        }

        /// <summary>
        /// Logout a client
        /// </summary>
        /// <returns>NULL</returns>
        public void Logoutt()
        {
            try
            {
                // Without a registration for this connection, reading Name on the null result
                // throws, and the catch below turns that into a log line.
                string name = clientList.Values.Where(a => a.ID == Context.ConnectionId).FirstOrDefault().Name;
                if (!string.IsNullOrEmpty(name))
                {
                    if (name.Split('/')[0] == ApplicationConst.CrimsUserPlaceholder)
                    {
                        //Send crimsDown event to all connected Lanes
                        NotifyCRIMSStatusToLanes("0/" + name);
                    }


                    clientList.TryRemove(name, out _);
                    Clients.Others.ParticipantLogout(name);
                    // Unlike Logout, the log line is written only when a name was found.
                    Common.WriteLog("-- " + name + " unregistered [" + clientList.Count + "]");
                }

            }
            catch (Exception ex)
            {
                Common.WriteLog("Unregistered Error: " + ex.Message);
            }
        }

        public void StopPanicAlarmOnAllCrims(string sendUser)
        {
            //Only clients are Crims client
            List<KeyValuePair<string, Client>> clients = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos).ToList();
            // Every Pos client, including the one that raised the request, gets the stop event
            // along with its own name.
            foreach (KeyValuePair<string, Client> k in clients)
            {
                clientList.TryGetValue(k.Value.Name, out Client crims);
                //Notify crims app
                Clients.Client(crims.ID).StopAllCrimsPanicAlarm(crims.Name);
            }
        }

        /// <summary>
        /// Sends the status string to every client that is not Pos, with CrimsUserPlaceholder given
        /// as the sender name.
        /// </summary>
        private void NotifyCRIMSStatusToLanes(string crimsStatus)
        {
            List<KeyValuePair<string, Client>> clientsToNotify = clientList.Where(c => c.Value.Type != ApplicationConst.ClientType.Pos).ToList();
            foreach (KeyValuePair<string, Client> k in clientsToNotify)
            {
                // Each send is guarded separately, so one failing client does not stop the others
                // from being notified.
                try
                {

                    clientList.TryGetValue(k.Value.Name, out Client client);
                    //Notify crims app
                    Clients.Client(client.ID).UnicastTextMessage(ApplicationConst.CrimsUserPlaceholder, crimsStatus
                        , ApplicationConst.NotificationType.CrimsStatus);

                    // The first segment "0" is logged as down, and any other value as running.
                    Common.WriteLog("== Resent crims status " + (crimsStatus.Split('/')[0] != "0" ? "running" : "down") + " to " + k.Value.Name);
                }
                catch { }
            }
        }


        /// <summary>
        /// Unicast message to specific client
        /// </summary>
        /// <param name="recepient">Client emitting the event</param>
        /// <param name="eventData">Event content to broadcast</param>
        /// <param name="notifyType">Notification type</param>
        public void UnicastTextMessage(string recepient, string eventData, int notifyType)
        {
            // Matches the recipient name without regard to case. The message is dropped without
            // notice unless that client exists, the data is non-empty, and at least two clients
            // are registered.
            Client client = clientList.Values.Where(a => a.Name.ToLower() == recepient.ToLower()).FirstOrDefault();
            if (client != null && !string.IsNullOrEmpty(client.Name)
                && !string.IsNullOrEmpty(eventData)
                && clientList.Count > 1)
            {

                try
                {
                    switch (notifyType)
                    {
                        // Lane monitoring data goes in full to Pos clients, is optionally recorded
                        // for downtime, and is then cut down for monitoring and ANPR clients.
                        case ApplicationConst.NotificationType.LaneMontitoring:
                            List<KeyValuePair<string, Client>> toTheCrimsLaneData;
                            toTheCrimsLaneData = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos).ToList();
                            foreach (KeyValuePair<string, Client> k in toTheCrimsLaneData)
                            {
                                clientList.TryGetValue(k.Value.Name, out Client crims);
                                Clients.Client(crims.ID).UnicastTextMessage(client.Name, eventData, notifyType);
                            }

                            if (ActivateDowntimeMonitor)
                            {
                                // Uses the default isDataFromLane = true, so the data is stored in
                                // the lane slot.
                                AddToDowntimeQueue(eventData);
                            }

                            List<KeyValuePair<string, Client>> toLaneMonitoring;
                            toLaneMonitoring = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.LaneMonitoring).ToList();
                            foreach (KeyValuePair<string, Client> k in toLaneMonitoring)
                            {
                                string[] laneMontorData = eventData.Split('/');
                               // Needs at least 65 '/'-separated fields and keeps fields 0, 31, 14
                               // and 64. Example: fields "3", "true", "false", "x" become
                               // "3/1/0/x". The true/false replacement runs over the whole string,
                               // so it also changes those words inside the fields. Shorter data
                               // throws, the outer catch logs it, and the remaining sends are
                               // skipped.
                               laneMontoringMessage = (laneMontorData[0] + "/" + laneMontorData[31] + "/" + laneMontorData[14] + "/" + laneMontorData[64]).Replace("true", "1").Replace("false", "0");

                                clientList.TryGetValue(k.Value.Name, out Client cli);
                                Clients.Client(cli.ID).UnicastTextMessage(client.Name, laneMontoringMessage, notifyType);
                            }

                            List<KeyValuePair<string, Client>> toAnprMonitoring;
                            toAnprMonitoring = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.AnprMonitoring).ToList();
                            foreach (KeyValuePair<string, Client> k in toAnprMonitoring)
                            {
                                string[] laneMontorData = eventData.Split('/');
                               // ANPR clients receive only fields 0 and 31, with the same
                               // true/false mapping.
                               laneanprMessage = (laneMontorData[0] + "/" + laneMontorData[31]).Replace("true", "1").Replace("false", "0");
                                clientList.TryGetValue(k.Value.Name, out Client cli);
                                Clients.Client(cli.ID).UnicastTextMessage(client.Name, laneanprMessage, notifyType);
                            }

                            break;

                        //Initial Lane Data
                        case ApplicationConst.NotificationType.CRIMSInitialRequest:
                        case ApplicationConst.NotificationType.ManualBooking:
                        case ApplicationConst.NotificationType.LaneSensorChange://Lane Data
                        case ApplicationConst.NotificationType.AVCClassSelected://AVC Data
                            // These four types reach Pos clients only while a host is registered.
                            // Otherwise they are dropped.
                            if (CheckHostUser())
                            {
                                List<KeyValuePair<string, Client>> toCrim = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos).ToList();
                                foreach (KeyValuePair<string, Client> k in toCrim)
                                {
                                    clientList.TryGetValue(k.Value.Name, out Client crim);
                                    Clients.Client(crim.ID).UnicastTextMessage(client.Name, eventData, notifyType);
                                }


                                // LaneSensorChange is forwarded but not logged, while the other
                                // three types are logged.
                                if (notifyType.Equals(ApplicationConst.NotificationType.CRIMSInitialRequest) ||
                                    notifyType.Equals(ApplicationConst.NotificationType.ManualBooking)
                                    || notifyType.Equals(ApplicationConst.NotificationType.AVCClassSelected))
                                {
                                    Common.WriteLog("Received request: " + eventData);
                                }
                            }

                            break;

                        //Agency request
                        case ApplicationConst.NotificationType.AgencyBypassMode:
                            // Agency bypass data goes to every Pos client, whether or not a host
                            // is registered.
                            List<KeyValuePair<string, Client>> toCrimAgencyRequestData = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos).ToList();
                            foreach (KeyValuePair<string, Client> k in toCrimAgencyRequestData)
                            {
                                clientList.TryGetValue(k.Value.Name, out Client crim);
                                Clients.Client(crim.ID).UnicastTextMessage(client.Name, eventData, notifyType);
                            }
                            break;

                        //Lane data
                        case ApplicationConst.NotificationType.Emit_To_Lane:

                            // The second '/' field names the destination lane, which is looked up
                            // under the key "lane-" plus that number. Example: "a/7/..." goes to
                            // "lane-7". Data with no second field throws and is caught below.
                            string destLane = eventData.Split('/')[1];
                            clientList.TryGetValue("lane-" + destLane, out Client laneResponseClient);
                            // A lane that is not registered drops the message without notice.
                            if (laneResponseClient != null)
                            {
                                Clients.Client(laneResponseClient.ID).UnicastTextMessage(client.Name, eventData, notifyType);
                                Common.WriteLog("Response lane request: " + eventData);
                            }


                            break;

                        //Hardware status
                        case ApplicationConst.NotificationType.CrimsStatus:
                            //It's required to receive message from pos to crims
                            clientList.TryGetValue(recepient, out Client laneClient);
                            // The key lookup on the line above is exact and case-sensitive, unlike
                            // the earlier name match. The data goes back to the recipient's own
                            // connection.
                            Clients.Client(laneClient.ID).UnicastTextMessage(client.Name, eventData, notifyType);

                            break;


                        case ApplicationConst.NotificationType.DowntimeSetReq:
                            //Fetch lane data from other clients and store it if not existing already
                            if (ActivateDowntimeMonitor)
                            {
                                // Requests that set downtime data are stored in the lane slot, the
                                // same as monitoring data.
                                AddToDowntimeQueue(eventData, true);
                            }

                            break;

                        // Local lane messages and unknown types are accepted and ignored.
                        case ApplicationConst.NotificationType.LaneLocalMessage:
                            break;


                        default:
                            break;
                    }
                }
                catch (Exception ex)
                {
                    Common.WriteLog("UnicastTextMessage Error: " + ex.Message);
                }
            }

        }


        /// <summary>
        /// Keeps one downtime record per lane ID in the shared HardwareDowntime list. It stamps the
        /// current time and fills either the lane slot or the AVC slot.
        /// </summary>
        private void AddToDowntimeQueue(string eventData, bool isDataFromLane = true)
        {
            try
            {
                // The first '/' field must be an integer lane ID. If it is not, the exception is
                // swallowed and nothing is stored.
                int laneId = Convert.ToInt32(eventData.Split('/')[0]);

                HardwareStatusFromLane downtimeLane = HardwareDowntime.objHardwareStatusFromLanes.Where(x => x.LaneId.Equals(laneId)).FirstOrDefault();
                // An existing record is updated in place, and the other data slot keeps its
                // earlier value.
                if (downtimeLane != null)
                {
                    downtimeLane.UpdateTime = DateTime.Now;
                    if (isDataFromLane.Equals(true))
                    {
                        downtimeLane.DataFromLane = eventData;
                    }
                    else
                    {
                        downtimeLane.DataFromAvc = eventData;
                    }

                }
                else
                {
                    // A new record starts with the unused slot set to an empty string.
                    HardwareDowntime.objHardwareStatusFromLanes.Add(new HardwareStatusFromLane()
                    {
                        LaneId = laneId,
                        UpdateTime = DateTime.Now,
                        DataFromLane = isDataFromLane.Equals(true) ? eventData : "",
                        DataFromAvc = isDataFromLane.Equals(false) ? eventData: ""
                    });
                }

            }
            catch
            {

            }
        }



        /// <summary>
        /// Get Crims Host User Connection Status
        /// </summary>
        public void CheckCrimsHostUser(bool CrimsRes = false)
        {
            //Only clients are Crims client
            List<KeyValuePair<string, Client>> clients = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos && c.Value.Name.Split("/")[0] == ApplicationConst.CrimsGuestUserPlaceholder).ToList();
            // Only Pos clients whose name prefix is CrimsGuestUserPlaceholder receive the flag.
            // Host login sends true, and any registered disconnect sends false.
            foreach (KeyValuePair<string, Client> k in clients)
            {
                clientList.TryGetValue(k.Value.Name, out Client crims);
                //Notify crims app
                Clients.Client(crims.ID).CheckCrimsHostUser(CrimsRes);
            }
        }

        /// <summary>
        /// Passes the lane number to every guest Pos client.
        /// </summary>
        public void UpdateGuestUserRequest(int LaneNo)
        {
            //Only clients are Crims client
            List<KeyValuePair<string, Client>> clients = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos && c.Value.Name.Split("/")[0] == ApplicationConst.CrimsGuestUserPlaceholder).ToList();
            foreach (KeyValuePair<string, Client> k in clients)
            {
                clientList.TryGetValue(k.Value.Name, out Client crims);
                //Notify crims app
                Clients.Client(crims.ID).UpdateGuestUserRequest(LaneNo);
            }
        }

        /// <summary>
        /// Passes the given connection ID to every guest Pos client as a CrimsReconnect event.
        /// </summary>
        public void ReconnectCrims(string connectionId)
        {
            //Only clients are Crims Guest client
            List<KeyValuePair<string, Client>> clients = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos && c.Value.Name.Split("/")[0] == ApplicationConst.CrimsGuestUserPlaceholder).ToList();
            foreach (KeyValuePair<string, Client> k in clients)
            {
                clientList.TryGetValue(k.Value.Name, out Client crims);
                Clients.Client(crims.ID).CrimsReconnect(connectionId);
            }
        }

        /// <summary>
        /// Returns true as soon as any Pos client's name prefix is CrimsUserPlaceholder. Hosts
        /// registered with a non-Pos type do not count.
        /// </summary>
        public bool CheckHostUser()
        {
            bool HostAvailable = false; 
            //Only clients are Crims client
            List<KeyValuePair<string, Client>> clients = clientList.ToList().Where(c => c.Value.Type == ApplicationConst.ClientType.Pos).ToList();
            foreach (KeyValuePair<string, Client> k in clients)
            {
                // The lookup by Name works because Login uses the same string as the key.
                clientList.TryGetValue(k.Value.Name, out Client crims);
                if (crims.Name.Split("/")[0] == ApplicationConst.CrimsUserPlaceholder)
                {
                    HostAvailable = true;
                    break;
                }
            }


            return HostAvailable;
        }
    }

}
