/*
 * Groups the fixed values kept as constants: placeholder user names for CRIMS clients, and integer
 * codes for client types and notification types.
 */
namespace RalleLor.TMS.CRIMS.Service.Helper
{
    /// <summary>
    /// These are const fields, so code in other assemblies copies their values when compiled and
    /// needs rebuilding after any change.
    /// </summary>
    public class ApplicationConst
    {
        // The part of a CRIMS client's name before '/'
        public const string CrimsUserPlaceholder = "crims";
        public const string CrimsGuestUserPlaceholder = "crimsguest";

        /// <summary>
        /// The client type codes are 1, 3 and 4; no value 2 is defined here.
        /// </summary>
        public class ClientType
        {
            public const int Pos = 1;
            public const int LaneMonitoring = 3;
            public const int AnprMonitoring = 4;
        }

        /// <summary>
        /// The notification codes run without gaps from 1 to 10, each one distinct.
        /// </summary>
        public class NotificationType
        {
            public const int LaneMontitoring = 1;
            public const int CRIMSInitialRequest = 2;
            public const int ManualBooking = 3;
            public const int LaneSensorChange = 4;
            public const int AVCClassSelected = 5;
            public const int AgencyBypassMode = 6;
            public const int Emit_To_Lane = 7;
            public const int CrimsStatus = 8;
            public const int DowntimeSetReq = 9;
            public const int LaneLocalMessage = 10;
        }
    }
}
