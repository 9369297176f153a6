using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using DllAutoRecoveryBackupMan;
using Xunit;
using static Plugin;

/// <summary>
/// The rules and error paths that the plug-in's work rests on.
/// </summary>
public class RuleTests
{
    [Fact]
    public void AGapIsCutIntoTheRecordedPartsInsideIt_AndWalkedUntilOneFails()
    {
        DateTime t = Now();
        // Worked case: a gap from t to t+100 s with tracks 1 and 2. On track 2, the period from
        // -50 s to 20 s is clipped to 0–20 s, and the 4 s period is dropped for being under the 5
        // s minimum. On track 1, the period from 40 s to 200 s is clipped to 40–100 s.
        ARBSection section = new ARBSection(Gap(t, t.AddSeconds(100)));
        section.m_lstOverlapTrack = new List<UInt32> { 1, 2 };
        section.SetTimeline(2, new List<RecordTime>
        {
            new RecordTime { m_tStart = t.AddSeconds(-50), m_tEnd = t.AddSeconds(20) },  // clipped at the start
            new RecordTime { m_tStart = t.AddSeconds(30), m_tEnd = t.AddSeconds(34) },   // shorter than 5 s
        });
        // The timeline counts as done only once every overlapping track has reported.
        Assert.False(section.IsDoneGetTimeline());
        section.SetTimeline(1, new List<RecordTime> { new RecordTime { m_tStart = t.AddSeconds(40), m_tEnd = t.AddSeconds(200) } });
        Assert.True(section.IsDoneGetTimeline());

        section.CalculateSubBackupSection(5);
        // Sub-sections come out ordered by start time, whichever track they came from.
        Assert.Equal(new[] { (t, t.AddSeconds(20), 2u), (t.AddSeconds(40), t.AddSeconds(100), 1u) },
            section.m_listSubBackupSection.Select(x => (x.m_tStartTime, x.m_tEndTime, x.m_nCameraTrackID)));

        Assert.True(section.SetNextSubBackupSection());
        // Failing one sub-section stops the backup from counting as continuing, and that
        // sub-section is reported as the failed one. Walking still moves on to the next
        // sub-section and reports false past the end.
        section.m_CurrentSubBackupSection.m_bBackupFail = true;
        Assert.False(section.IsContinueBackup());
        Assert.Same(section.m_listSubBackupSection[0], section.GetFailSubSection());
        Assert.True(section.SetNextSubBackupSection());
        Assert.False(section.SetNextSubBackupSection());
    }

    [Fact]
    public void AGapOverTheTryLimitIsLeftForTheNext()
    {
        uint uid = NewUID();
        DateTime now = Now();
        ARBInfo first = Gap(now.AddMinutes(-30), now.AddMinutes(-25));
        ARBInfo second = Gap(now.AddMinutes(-20), now.AddMinutes(-15));
        ARBCamera arbCam = Stored(uid, true, first, second);
        Center.NextARBSection(uid);

        // One try below the limit does not count as over. At the limit, moving on drops the first
        // gap and its row and takes the second.
        arbCam.m_CurrentARBSection.m_nTryCount = DEF_ARB.MAX_TRY_COUNT - 1;
        Assert.False(arbCam.m_CurrentARBSection.m_bIsOverTry);
        arbCam.m_CurrentARBSection.m_nTryCount = DEF_ARB.MAX_TRY_COUNT;
        arbCam.NextARBSection();

        Assert.Same(second, arbCam.m_CurrentARBSection.m_arbInfo);
        Assert.Equal(new[] { second.m_nID }, Rows(uid).Select(x => x.m_nID));
    }

    [Fact]
    public void AFinishedGapGoesOnToTheNextQueuedOne()
    {
        uint uid = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(uid, 1, now.AddHours(-1), now);
        Stored(uid, true, Gap(now.AddMinutes(-30), now.AddMinutes(-25)), Gap(now.AddMinutes(-20), now.AddMinutes(-15)));
        Center.NextARBSection(uid);

        Send(EVENT_TYPE.EV_RECORD_CHANGED, now, new RecordChanged { m_nUID = uid });
        WaitForEnd(uid);

        // Both queued gaps are backed up in turn, each copy starting 30 s before its gap. BEGIN
        // and END are each sent once, around the whole run.
        Assert.Equal(new[] { now.AddMinutes(-30).AddSeconds(-30), now.AddMinutes(-20).AddSeconds(-30) }, Copied(uid).Select(x => x.m_tStartTime));
        Assert.Equal(new[] { EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_BEGIN, EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_END }, Events(uid));
        Assert.Empty(Rows(uid));
    }

    [Fact]
    public void TheStandbyGapIsClosedByTheReconnection_AndSplitAtADSTChange()
    {
        Assert.True(TimeZoneInfo.Local.SupportsDaylightSavingTime, "run the tests with TZ=Europe/Berlin");
        uint uid = NewUID();
        DateTime spring = new DateTime(2026, 3, 29, 0, 30, 0, DateTimeKind.Utc);   // DST starts at 01:00 UTC
        DateTime autumn = new DateTime(2026, 10, 25, 0, 30, 0, DateTimeKind.Utc);  // DST ends at 01:00 UTC
        try
        {
            // In Berlin the spring gap starts at 00:30 UTC and is never closed, so its row keeps
            // Epoch. The autumn disconnect becomes the standby gap.
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, spring, Dev(), Cam(uid));
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, autumn, Dev(), Cam(uid));
            Assert.Same(Center.GetARBCamera(uid).m_StandbyARBSection, Center.GetARBCamera(uid).GetARBSection(autumn));

            // Reconnecting at 02:00 UTC closes only the standby gap. It is split at the 01:00 UTC
            // change: 00:30 to 00:59:59, then 01:00 to 02:00.
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT, autumn.AddMinutes(90), Dev(), Cam(uid));

            Assert.Null(Center.GetARBCamera(uid).m_StandbyARBSection);
            Assert.Equal(new[]
            {
                (spring, Epoch),
                (autumn, autumn.AddMinutes(30).AddSeconds(-1)),
                (autumn.AddMinutes(30), autumn.AddMinutes(90)),
            }, Rows(uid).Select(x => (x.m_tDisConnTime, x.m_tReConnTime)));

            // Only the camera whose gap crosses the change is split; the other in the event is not.
            uint next = NewUID(), plain = NewUID();
            // "next" disconnects at 00:30 UTC, before the spring change at 01:00, and is split
            // there. "plain" disconnects at 01:10, after the change, and stays one row.
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, spring, Dev(), Cam(next));
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, spring.AddMinutes(40), Dev(), Cam(plain));
            Send(EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT, spring.AddMinutes(90), Dev(), Cam(next), Cam(plain));
            Assert.Equal(new[] { (spring, spring.AddMinutes(30).AddSeconds(-1)), (spring.AddMinutes(30), spring.AddMinutes(90)) },
                Rows(next).Select(x => (x.m_tDisConnTime, x.m_tReConnTime)));
            Assert.Equal(new[] { (spring.AddMinutes(40), spring.AddMinutes(90)) }, Rows(plain).Select(x => (x.m_tDisConnTime, x.m_tReConnTime)));
            Delete(next);
            Delete(plain);
        }
        finally
        {
            Delete(uid);
        }
    }

    [Fact]
    public void AGapIsFoundByItsDisconnectionTimeToTheSecond()
    {
        DateTime t = Now();
        ARBSectionManager queue = new ARBSectionManager();
        // Lookup by disconnection time ignores fractions of a second. Times 100 ms and 900 ms past
        // t match, but one whole second past t does not.
        queue.EnqueueSection(new ARBSection(Gap(t.AddMilliseconds(900), t.AddMinutes(1))));

        Assert.NotNull(queue.GetARBSectionWithDisconnectTime(t.AddMilliseconds(100)));
        Assert.Null(queue.GetARBSectionWithDisconnectTime(t.AddSeconds(1)));
    }

    [Fact]
    public void ARefusedBackupFailsTheSubSection_AndTheGapIsRetriedFromItsStart()
    {
        DuringSlowBackup((uid, now, section) =>
        {
            // An error answer to the backup request fails the running sub-section. The gap is
            // retried while the row keeps its -10 min start, unlike a fail event with a last
            // record time, which moves it.
            RequestObj refused = new RequestObj { m_nCommand = REQ_TYPE.AUTO_RECOVERY_BACKUP, m_nResCode = RES_CODE.ERROR };
            refused.m_lstData.Add(Cam(uid));
            Core.SendResponse(refused);

            WaitUntil(() => section.m_nTryCount == 2);
            Assert.True(section.m_listSubBackupSection[0].m_bBackupFail);
            Assert.Equal(now.AddMinutes(-10), Rows(uid).Single().m_tDisConnTime);
        });
    }

    [Fact]
    public void AnUpdateResumesAStoppedGapOnlyWithARBOnAndTheCameraConnected()
    {
        uint uid = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(uid, 1, now.AddHours(-1), now);
        ARBCamera arbCam = Stored(uid, true, Gap(now.AddMinutes(-10), now.AddMinutes(-2)));
        Center.NextARBSection(uid);

        // With ARB on but the camera not connected, an update leaves the gap stopped. After
        // connecting, a modify that turns ARB off also leaves it stopped. Only an update with ARB
        // on and the camera connected resumes it, and one backup follows.
        Send(EVENT_TYPE.EV_OBJECT_UPDATE, now, Cam(uid, true));
        Assert.Equal(ARB_STATUS.STOP, arbCam.m_nProgressStatus);
        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT, now, Dev(), Cam(uid, true));
        Send(EVENT_TYPE.EV_DATA_MODIFY, now, Cam(uid, false));
        Assert.Equal(ARB_STATUS.STOP, arbCam.m_nProgressStatus);

        Send(EVENT_TYPE.EV_OBJECT_UPDATE, now, Cam(uid, true));
        WaitForEnd(uid);
        Assert.Single(Copied(uid));
    }
}
