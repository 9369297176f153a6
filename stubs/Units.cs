// Stand-in for the shared framework's CommonLib.Units, which cannot be had here: the units and
// records that the events, requests and DB rows carry, with only the fields that are used.
using System;
using CommonLib.IManager;

namespace CommonLib.Units
{
    public class Unit : BaseObj
    {
        public UNIT_TYPE m_nType;
        public uint m_nUID;
    }

    public class Device : Unit
    {
        public uint m_nDeviceProtocolType;

        public Device()
        {
            m_nType = UNIT_TYPE.DEVICE;
        }
    }

    /// <summary>
    /// The backup that a camera is asked for, and the gap it came from.
    /// </summary>
    public class AutoRecoveryBackup : BaseObj
    {
        public uint m_nUID;
        public DateTime m_tStartTime;
        public DateTime m_tEndTime;
        public int m_nTryTimelineCount;
        public uint m_nESBVideoSourceUID;
        public int m_nTrackID;
        public uint m_nCameraTrackID;
        public bool m_bIsDSTOn;
    }

    public class Camera : Unit
    {
        public uint m_nParentPID;
        public int m_bAutoRecoveryBackupOn;
        public uint m_nRecordVideoSourceUID;
        public AutoRecoveryBackup m_AutoRecoveryBackup = new AutoRecoveryBackup();

        public Camera()
        {
            m_nType = UNIT_TYPE.CAMERA;
        }

        public void CopyData(Camera cam)
        {
            m_nType = cam.m_nType;
            m_nUID = cam.m_nUID;
            m_nParentPID = cam.m_nParentPID;
            m_bAutoRecoveryBackupOn = cam.m_bAutoRecoveryBackupOn;
            m_nRecordVideoSourceUID = cam.m_nRecordVideoSourceUID;
            m_AutoRecoveryBackup = (AutoRecoveryBackup)cam.m_AutoRecoveryBackup.Clone();
        }
    }

    /// <summary>
    /// One stored gap: a row of the ARB table.
    /// </summary>
    public class ARBInfo : BaseObj
    {
        public int m_nID;
        public uint m_nUID;
        public uint m_nOID;
        public DateTime m_tDisConnTime;
        public DateTime m_tReConnTime;
        public int m_nCameraStatus;
        public int m_nProcStatus;
        public int m_nExcepStatus;
        public uint m_nVideoSourceUID;
        public int m_nReConnT;
        public int m_nTrackID;
        public bool m_bIsDSTOn;
    }

    /// <summary>
    /// Times are seconds since 1970-01-01 UTC; 0 means none was reported.
    /// </summary>
    public class RecordChanged : BaseObj
    {
        public uint m_nUID;
        public long m_tStartRecordTime;
        public long m_tLastRecordTime;
    }

    public class ScheduleRecord : BaseObj
    {
    }
}
