using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.IManager;
using CommonLib.Units;
using DllAutoRecoveryBackupMan;
using DllDBMan;
using Host;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The plug-in as the host loads it: one center per process, wired both ways to the core stand-in.
/// Each test takes its own camera UIDs.
/// </summary>
static class Plugin
{
    public static readonly CoreMan Core = new CoreMan();
    public static readonly AutoRecoveryBackupCenter Center = AutoRecoveryBackupCenter.GetInstance();
    public static readonly DateTime Epoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    private static int s_nUID = 1000;

    static Plugin()
    {
        Center.AcceptInput(Core.GetInput(MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN));
        Core.AcceptInput(Center.GetInput(MAN_TYPE.CORE_MAN));
    }

    public static uint NewUID()
    {
        return (uint)Interlocked.Increment(ref s_nUID);
    }

    /// <summary>
    /// UTC now, to the whole second.
    /// </summary>
    public static DateTime Now()
    {
        DateTime now = DateTime.UtcNow;
        return now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
    }

    public static Camera Cam(uint nUID, bool bARBOn = true)
    {
        return new Camera { m_nUID = nUID, m_nParentPID = 1, m_bAutoRecoveryBackupOn = bARBOn ? 1 : 0 };
    }

    public static Device Dev(uint nProtocolType = 1)
    {
        return new Device { m_nUID = 1, m_nDeviceProtocolType = nProtocolType };
    }

    public static void Send(EVENT_TYPE nCommand, DateTime tEvent, params BaseObj[] data)
    {
        EventObj evt = new EventObj { m_nCommand = nCommand, m_tEvent = tEvent };
        evt.m_lstData.AddRange(data);
        if (data.Length > 0 && data[0] is RecordChanged)
            evt.m_nUID = ((RecordChanged)data[0]).m_nUID;
        Core.SendEvent(evt);
    }

    /// <summary>
    /// A camera of a plug-in device that loses its link at tDisConn and is back at tReConn.
    /// </summary>
    public static void Outage(uint nUID, DateTime tDisConn, DateTime tReConn)
    {
        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, tDisConn, Dev(), Cam(nUID));
        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT, tReConn, Dev(), Cam(nUID));
    }

    /// <summary>
    /// A known, disconnected camera with the given gaps queued and stored, as StartService
    /// reloads them.
    /// </summary>
    public static ARBCamera Stored(uint nUID, bool bARBOn, params ARBInfo[] gaps)
    {
        Send(EVENT_TYPE.EV_OBJECT_UPDATE, DateTime.UtcNow, Cam(nUID, bARBOn));
        ARBCamera arbCam = Center.GetARBCamera(nUID);
        foreach (ARBInfo gap in gaps)
        {
            gap.m_nUID = nUID;
            Center.InsertARBToDB(gap);
            arbCam.AddARBSection(new ARBSection(gap));
        }
        return arbCam;
    }

    public static ARBInfo Gap(DateTime tDisConn, DateTime tReConn)
    {
        return new ARBInfo { m_tDisConnTime = tDisConn, m_tReConnTime = tReConn };
    }

    public static List<EVENT_TYPE> Events(uint nUID)
    {
        return Core.GetEvents().Where(x => x.m_nUID == nUID).Select(x => x.m_nCommand).ToList();
    }

    public static List<ARBInfo> Rows(uint nUID)
    {
        return DBManager.GetInstance().GetARBList().Where(x => x.m_nUID == nUID).ToList();
    }

    public static List<AutoRecoveryBackup> Copied(uint nUID)
    {
        return Core.m_Recorder.GetCopied().Where(x => x.m_nUID == nUID).Select(x => x.m_AutoRecoveryBackup).ToList();
    }

    public static void WaitUntil(Func<bool> condition, int nSeconds = 20)
    {
        DateTime deadline = DateTime.UtcNow.AddSeconds(nSeconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < deadline, "timed out");
            Thread.Sleep(100);
        }
    }

    public static void WaitForEnd(uint nUID)
    {
        WaitUntil(() => Events(nUID).Contains(EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_END));
    }

    /// <summary>
    /// Runs body while a camera's gap (now - 10 min to now - 2 min) is being backed up by a recorder
    /// that takes a minute for it; the camera is deleted after.
    /// </summary>
    public static void DuringSlowBackup(Action<uint, DateTime, ARBSection> body)
    {
        uint uid = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(uid, 1, now.AddHours(-1), now);
        Core.m_Recorder.m_nBackupTime = 60000;
        try
        {
            Outage(uid, now.AddMinutes(-10), now.AddMinutes(-2));
            ARBCamera arbCam = Center.GetARBCamera(uid);
            WaitUntil(() => arbCam.m_bBackupStart && arbCam.m_CurrentARBSection.m_nReqStep == REQ_STEP.REQ_BACKUP);
            body(uid, now, arbCam.m_CurrentARBSection);
        }
        finally
        {
            Core.m_Recorder.m_nBackupTime = 0;
            Delete(uid);
        }
    }

    /// <summary>
    /// Removes the camera, so that nothing of it runs on behind the test.
    /// </summary>
    public static void Delete(uint nUID)
    {
        Send(EVENT_TYPE.EV_DATA_DELETE, DateTime.UtcNow, Cam(nUID));
    }

    public static long TimeT(DateTime dt)
    {
        return (long)(dt - Epoch).TotalSeconds;
    }
}
