// The host's part, played by the stand-ins in stubs/: the core loads the plug-in, a camera of a
// plug-in device (protocol type 1) loses its link for eight minutes while it keeps recording to its
// own storage, and the plug-in backs the gap up from there.
using System;
using System.Linq;
using System.Threading;
using CommonLib;
using CommonLib.IManager;
using CommonLib.Units;
using DllAutoRecoveryBackupMan;
using DllDBMan;
using Host;

CoreMan core = new CoreMan();
AutoRecoveryBackupCenter center = AutoRecoveryBackupCenter.GetInstance();
center.AcceptInput(core.GetInput(MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN));
core.AcceptInput(center.GetInput(MAN_TYPE.CORE_MAN));

DateTime now = DateTime.Now;
now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
Device device = new Device { m_nUID = 1, m_nDeviceProtocolType = 1 };
Camera camera = new Camera { m_nUID = 101, m_nParentPID = 1, m_bAutoRecoveryBackupOn = 1 };
core.m_Recorder.AddFootage(camera.m_nUID, 1, now.AddHours(-2).ToUniversalTime(), now.ToUniversalTime());

center.StartService();

EventObj disconnect = new EventObj { m_nCommand = EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, m_tEvent = now.AddMinutes(-10) };
disconnect.m_lstData.Add(device);
disconnect.m_lstData.Add(camera);
core.SendEvent(disconnect);

EventObj connect = disconnect.Copy();
connect.m_nCommand = EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT;
connect.m_tEvent = now.AddMinutes(-2);
core.SendEvent(connect);

DateTime deadline = DateTime.Now.AddSeconds(60);
while (!core.GetEvents().Any(x => x.m_nCommand == EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_END) && DateTime.Now < deadline)
    Thread.Sleep(200);

Console.WriteLine();
Console.WriteLine("Gap (UTC): {0:u} - {1:u}", disconnect.m_tEvent.ToUniversalTime(), connect.m_tEvent.ToUniversalTime());
Console.WriteLine("Events the core received:");
foreach (EventObj evt in core.GetEvents())
    Console.WriteLine("  {0} camera {1} param {2}", evt.m_nCommand, evt.m_nUID, evt.m_nParam);
Console.WriteLine("Ranges the recorder copied (UTC):");
foreach (Camera copied in core.m_Recorder.GetCopied())
    Console.WriteLine("  camera {0} track {1}: {2:u} - {3:u}", copied.m_nUID, copied.m_AutoRecoveryBackup.m_nCameraTrackID,
        copied.m_AutoRecoveryBackup.m_tStartTime, copied.m_AutoRecoveryBackup.m_tEndTime);
Console.WriteLine("DB rows left: {0}", DBManager.GetInstance().GetARBList().Count);
