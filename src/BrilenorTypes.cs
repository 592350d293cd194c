/*
 * Plain data types and enums that GarvaTor's public API takes and hands out: toy records and
 * support-table rows, command payloads, and the status and event kinds its callbacks report. None
 * of them has methods; callers set and read public fields.
 */
namespace GarvaTor
{
    /// <summary>
    /// A toy as addToyEvent hands it out.
    /// </summary>
    public class BrilenorToy
    {
        public string id;
        public string name;
        public string mac;
        /// <summary>
        /// A model's type from the support table, such as "solacepro"; the tests expect "unknown"
        /// for a toy that is listed without a known model.
        /// </summary>
        public string type;
    }

    /// <summary>
    /// One model's row of the support table.
    /// </summary>
    public class ToySupport
    {
        public string type;
        public string showName;
        public BrilenorCommandType[] supported;
    }

    public enum BrilenorCommandType
    {
        VIBRATE,
        VIBRATE1,
        VIBRATE2,
        VIBRATE3,
        ROTATE,
        PUMP,
        THRUSTRING,
        FINGERING,
        SUCTION,
        DEPTH,
        POSITION,
        OSCILLATE
    }

    public class BrilenorCommand
    {
        public BrilenorCommandType commandType;
        public int value;
    }

    public class BrilenorSolaceProCommand
    {
        public int speedLevel;
        public int strokeLow;
        public int strokeHigh;
    }

    public enum BrilenorNotifyType
    {
        SCAN_START,
        SCAN_STOP,
        /// <summary>
        /// The tests expect this with the toy's id when ConnectToy is called while a scan is
        /// running.
        /// </summary>
        FAILED_SCANNINGING_NOW,
        EXECUTE_FAILED,
        CONNECTION_ERROR
    }

    public enum BrilenorDataReportingEventType
    {
        SHAKE,
        STROKE_SPEED_POSITION
    }

    public enum CheckBLEResultStatus
    {
        BLE_ENABLE_OPEN,
        BLE_ENABLE_CLOSE,
        BLE_DISABLE,
        EXCEPTION
    }

    public enum InitSupportCommandStatus
    {
        SUCCESS,
        FAILED
    }
}
