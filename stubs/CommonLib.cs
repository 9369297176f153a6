// Stand-in for the shared framework's CommonLib (enums and NVRUtil), which cannot be had here:
// only the members that DllAutoRecoveryBackupMan and the host stand-ins use.
using System;

namespace CommonLib
{
    public enum MAN_TYPE { LOCAL, CORE_MAN, VIDEOPANEL, AUTO_RECOVERY_BACKUP, AUTO_RECOVERY_BACKUP_MAN }

    public enum RESULT { SUCCESS, FAILED }

    public enum RET_TYPE { RET_SUCCESS, RET_FAIL }

    public enum RES_CODE { NOERROR, ERROR }

    public enum DEBUG_LEVEL { ERROR, INFO, DETAIL }

    public enum D_LEVEL { D_LOG, D_ARB }

    public enum REQ_TYPE
    {
        DB_GET, DB_SET, DB_UPDATE, DB_DELETE,
        MEDIA_MAN, TRACK_REQUEST, GET_OVERLAP_TRACK, SEARCH_TIME, GET_TIMELINE_EXT,
        AUTO_RECOVERY_BACKUP, AUTO_RECOVERY_BACKUP_STOP, RES, SAVE_CAMERA
    }

    public enum SUB_REQ_TYPE { DB_ARB_DELETE, DB_ARB_DELETE_ALL, GET_MAX_OVERLAP_TRACKNUM, RES_SVR_SYNCTIME }

    public enum EVENT_TYPE
    {
        EV_OBJECT_UPDATE, EV_DATA_MODIFY, EV_DATA_DELETE,
        EV_NOTIFY_DEVICE_CONNECT, EV_NOTIFY_DEVICE_DISCONNECT,
        EV_NOTIFY_AUTO_RECOVERY_BACKUP_BEGIN, EV_NOTIFY_AUTO_RECOVERY_BACKUP_END,
        EV_AUTO_RECOVERY_BACKUP_START, EV_AUTO_RECOVERY_BACKUP_SUCCESS, EV_AUTO_RECOVERY_BACKUP_FAIL, EV_AUTO_RECOVERY_BACKUP_STOP,
        EV_RECORD_CHANGED, EV_RECORD_STOP
    }

    public enum AUTO_RECOVERY_BACKUP_FAIL_CODE { AUTO_RECOVERY_NONE, AUTO_RECOVERY_FAILED_NO_BACKUP_DATA }

    public enum AUTO_RECOVERY_BACKUP_RES_ERR_CODE { }

    public enum UNIT_TYPE { DEVICE, CAMERA }

    public enum IV_EVENT_TYPE { ALL }

    public enum STREAM_TYPE { REC }

    public enum RECORD_TYPE { ALL }

    public enum DRIVE_INDEX { LOCAL }

    public static class NVRUtil
    {
        public static void OutputDebugString(string strMsg)
        {
            Console.WriteLine(strMsg.TrimEnd());
        }

        public static void OutputDebugString(int nLevel, object sender, string strMsg)
        {
            OutputDebugString(String.Format("[{0}] {1}", (DEBUG_LEVEL)nLevel, strMsg));
        }

        public static void OutputDebugString(D_LEVEL nLevel, object sender, string strMsg)
        {
            OutputDebugString(String.Format("[{0}] {1}", nLevel, strMsg));
        }

        /// <summary>
        /// Seconds since 1970-01-01 UTC as a DateTime of the given kind.
        /// </summary>
        public static DateTime ConvertTimeTToDateTime(long tTime, DateTimeKind kind)
        {
            DateTime dt = DateTime.UnixEpoch.AddSeconds(tTime);
            return kind == DateTimeKind.Local ? dt.ToLocalTime() : DateTime.SpecifyKind(dt, kind);
        }
    }
}
