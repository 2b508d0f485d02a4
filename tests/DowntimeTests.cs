using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.SignalR.Client;
using RalleLor.TMS.CRIMS.Service.Helper;
using RalleLor.TMS.CRIMS.Service.Logic;
using Xunit;

namespace RalleLor.TMS.CRIMS.Service.Tests
{
    [Collection("service")]
    public class DowntimeTests
    {
        private readonly ServiceFixture service;

        public DowntimeTests(ServiceFixture service)
        {
            this.service = service;
        }

        // A lane's status string: field 0 the lane, Barrier attached (field 13) and up or down (field 14), the rest not attached
        private static string LaneStatus(string barrierUp) =>
            string.Join("/", Enumerable.Range(0, 66).Select(i => i == 0 ? "901" : i == 13 ? "True" : i == 14 ? barrierUp : "False"));

        private static void WaitForRecord(string where)
        {
            for (int i = 0; Convert.ToInt32(BL.GetDataTableByQuery("SELECT COUNT(*) FROM SLAHardwareDowntime WHERE " + where).Rows[0][0]) == 0; i++)
            {
                Assert.True(i < 100, "No downtime record where " + where);
                Thread.Sleep(100);
            }
        }

        [Fact]
        public async Task LaneStatus_RecordsHardwareDownAndUp_AndSilentLaneTclDown()
        {
            await using var lane = await Peer.Connect(service);
            await using var other = await Peer.Connect(service);
            await lane.Login("lane-901");
            await other.Login("lane-900");

            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("False"), ApplicationConst.NotificationType.DowntimeSetReq);
            WaitForRecord("TollLaneID = 901 AND SLAHardwareID = 4 AND UpTime IS NULL");
            Assert.Contains("Lane 901 -> Barrier (4) is down", service.Log("SLALog_"));

            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("True"), ApplicationConst.NotificationType.DowntimeSetReq);
            WaitForRecord("TollLaneID = 901 AND SLAHardwareID = 4 AND UpTime IS NOT NULL");
            Assert.Contains("Lane 901 -> Barrier (4) is up", service.Log("SLALog_"));

            WaitForRecord("TollLaneID = 902 AND SLAHardwareID = 1 AND UpTime IS NULL");
        }

        [Fact]
        public void FailedDatabaseCall_WritesErrorLog()
        {
            BL.GetDataTableByProcedure(null, "usp_Missing");

            string file = Path.Combine("HighwayXpert", "Services", "HWStatus", DateTime.Now.ToString("dd_MM_yyyy"), DateTime.Now.Hour + ".txt");
            Assert.Contains("usp_Missing", File.ReadAllText(file));
        }
    }
}
