/*
 * Plain data holders for a connected participant and for a notification about a lane, plus two
 * enums that name hardware kinds and client kinds.
 */
using System.Net.Sockets;

namespace RalleLor.TMS.CRIMS.Service.Helper
{
    public enum HardwareType
    {
        I,
        O,
        C
    }

    public enum ClientType
    {
        Lane = 0,
        CrimsNormal = 1,
        CrimsHost = 2,
        Other = 3
    }
    public class Client
    {
        public string Name { get; set; }
        public string ID { get; set; }
        public byte[] Photo { get; set; }

        /// <summary>
        /// Held as a plain int rather than a ClientType, so nothing here limits it to the values 0
        /// to 3.
        /// </summary>
        public int Type { get; set; }
    }

    public class NotifyData
    {
        public int NotifyType { get; set; }
        public string Data { get; set; }
        public bool Status { get; set; }

        public int LaneId { get; set; }
    }
}
