/*
 * Declares twelve asynchronous operations, each returning a Task. ParticipantLogin takes a whole
 * Client, while the others take names, message text, a flag, a lane number, a login object or a
 * connection id.
 */
using System;
using System.Threading.Tasks;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public interface IClient
    {
        Task ParticipantDisconnection(string name);
        Task ParticipantReconnection(string name);
        Task ParticipantLogin(Client client);
        Task ParticipantLogout(string name);       
        Task UnicastTextMessage(string sender, string message, int notifyType);
        Task RecieveMessage(string user, string Messsage);
        Task RecieveAckMessage(string user, string Messsage);
        Task MapAllLaneToCrims(Object UserLogininfo);
        Task StopAllCrimsPanicAlarm(string user);
        Task CheckCrimsHostUser(bool isHost);
        Task UpdateGuestUserRequest(int laneNo);
        Task CrimsReconnect(string Connectionid);
    }
}
