/*
 * Runs the service's hardware downtime tracking and its database error logging end to end. Lane
 * status strings sent through the hub must open and close rows in SLAHardwareDowntime and write
 * SLA log lines. Helpers calling an absent procedure must name it in the hourly status log. Rows
 * are polled, since the service writes them on its own time.
 */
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
        private static string LaneStatus(string lane, string barrierUp) =>
            string.Join("/", Enumerable.Range(0, 66).Select(i => i == 0 ? lane : i == 13 ? "True" : i == 14 ? barrierUp : "False"));

        /// <summary>
        /// The condition is pasted after WHERE, so it must be a complete predicate such as
        /// 'TollLaneID = 901 AND UpTime IS NULL'.
        /// </summary>
        private static int Records(string where) =>
            Convert.ToInt32(BL.GetDataTableByQuery("SELECT COUNT(*) FROM SLAHardwareDowntime WHERE " + where).Rows[0][0]);

        private static void WaitForRecord(string where)
        {
            // Checks up to 100 times, 100 ms apart, so for about ten seconds, and fails with a
            // message naming the condition.
            for (int i = 0; Records(where) == 0; i++)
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

            // The lane monitoring feed and the downtime feed both reach the monitor
            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("901", "False"), ApplicationConst.NotificationType.LaneMontitoring);
            // Field 14 is False, so the barrier, hardware 4, gets a row with no up time.
            WaitForRecord("TollLaneID = 901 AND SLAHardwareID = 4 AND UpTime IS NULL");
            Assert.Contains("Lane 901 -> Barrier (4) is down", service.Log("SLALog_"));

            await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("901", "True"), ApplicationConst.NotificationType.DowntimeSetReq);
            WaitForRecord("TollLaneID = 901 AND SLAHardwareID = 4 AND UpTime IS NOT NULL");
            Assert.Contains("Lane 901 -> Barrier (4) is up", service.Log("SLALog_"));

            // Lane 902 has sent nothing since the fixture cleared its rows, so the service's own
            // periodic check must open this row.
            WaitForRecord("TollLaneID = 902 AND SLAHardwareID = 1 AND UpTime IS NULL");

            // Lane 901 keeps sending and fails on the plaza's missing WIM every pass; lane 902, checked after it, still comes up
            for (int i = 0; Records("TollLaneID = 902 AND SLAHardwareID = 1 AND UpTime IS NOT NULL") == 0; i++)
            {
                // The loop allows up to 40 passes of 50 ms plus the calls. At pass 5 a status for
                // lane 902, whose field 0 names the lane, goes out over lane 901's connection.
                // After that, lane 902's row must close.
                Assert.True(i < 40, "Lane 902 not checked while lane 901 sends");
                if (i == 5)
                {
                    await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("902", "True"), ApplicationConst.NotificationType.DowntimeSetReq);
                }
                await lane.Connection.InvokeAsync("UnicastTextMessage", "lane-901", LaneStatus("901", "True"), ApplicationConst.NotificationType.DowntimeSetReq);
                Thread.Sleep(50);
            }
        }

        [Fact]
        public void FailedDatabaseCall_WritesErrorLog()
        {
            BL.GetDataTableByProcedure(null, "usp_Missing");
            SqlHelperDAL.ExecuteSp("usp_AbsentSqlHelperSp");
            Helper.Helper.ExecuteSp("usp_AbsentHelperSp");

            // The relative path resolves under the temporary working folder the fixture set, and
            // the log has a folder per day and a file per hour.
            string file = Path.Combine("HighwayXpert", "Services", "HWStatus", DateTime.Now.ToString("dd_MM_yyyy"), DateTime.Now.Hour + ".txt");
            string log = File.ReadAllText(file);
            Assert.Contains("usp_Missing", log);
            Assert.Contains("usp_AbsentSqlHelperSp", log);
            Assert.Contains("usp_AbsentHelperSp", log);
        }
    }
}
