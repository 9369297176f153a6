using System;
using System.Linq;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using DllAutoRecoveryBackupMan;
using DllDBMan;
using Xunit;
using static Plugin;

/// <summary>
/// One test for each thing the plug-in does, driven as the host drives it.
/// </summary>
public class JobTests
{
    /// <summary>
    /// The first two settings are taken as configured. The pre- and post-backup margins show the
    /// values used when an entry cannot be used. Later tests widen every gap by these same 30 s
    /// before and 10 s after.
    /// </summary>
    [Fact]
    public void Start_ReadsSettings_AcceptsOnlyTheCore_AndReloadsStoredGaps()
    {
        Assert.Equal(1, Center.nCameraSearchDelay);
        Assert.Equal(5, Center.nMinBackupTime);
        Assert.Equal(30, Center.nPreBackupTime);   // not a number
        Assert.Equal(10, Center.nPostBackupTime);  // missing

        // Only the core may connect; an input from any other manager, here VIDEOPANEL, is refused
        // with FAILED.
        IManInput other = new IManInput(Core, MAN_TYPE.VIDEOPANEL, MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN);
        Assert.Equal((int)RESULT.FAILED, Center.AcceptInput(other));

        uint uid = NewUID();
        DateTime now = Now();
        // A reconnection time of Epoch marks a gap that is still open. So one camera gets a closed
        // gap and an open one.
        ARBInfo closed = new ARBInfo { m_nUID = uid, m_tDisConnTime = now.AddMinutes(-20), m_tReConnTime = now.AddMinutes(-10) };
        ARBInfo standby = new ARBInfo { m_nUID = uid, m_tDisConnTime = now.AddMinutes(-5), m_tReConnTime = Epoch };
        DBManager.GetInstance().InsertARB(closed);
        DBManager.GetInstance().InsertARB(standby);

        // Starting the service reloads the stored rows. The open one becomes the camera's standby
        // section, and the closed one is found by its disconnection time with the row id it was
        // stored under.
        Assert.Equal((int)RESULT.SUCCESS, Center.StartService());
        ARBCamera arbCam = Center.GetARBCamera(uid);
        Assert.Same(arbCam.m_StandbyARBSection, arbCam.GetARBSection(standby.m_tDisConnTime));
        Assert.Equal(closed.m_nID, arbCam.GetARBSection(closed.m_tDisConnTime).m_arbInfo.m_nID);

        // The remaining service calls are only checked to report SUCCESS.
        Assert.Equal((int)RESULT.SUCCESS, Center.StopService());
        Assert.Equal((int)RESULT.SUCCESS, Center.PauseService());
        Assert.Equal((int)RESULT.SUCCESS, Center.ContinueService());
    }

    /// <summary>
    /// Camera "on" has footage on two tracks. "off" has its ARB switch off. "other" follows Dev(0)
    /// in the event. Only "on" must get a gap.
    /// </summary>
    [Fact]
    public void Disconnect_RecordsAGapForEachPluginCameraWithARBOn()
    {
        uint on = NewUID(), off = NewUID(), other = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(on, 1, now.AddHours(-1), now);
        Core.m_Recorder.AddFootage(on, 2, now.AddHours(-1), now);

        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, now, Dev(1), Cam(on), Cam(off, false), Dev(0), Cam(other));

        // The standby gap and its row exist as soon as Send returns, because a disconnect is
        // handled synchronously.
        ARBSection standby = Center.GetARBCamera(on).m_StandbyARBSection;
        Assert.Equal(now, standby.m_arbInfo.m_tDisConnTime);
        Assert.Equal(Rows(on).Single().m_nID, standby.m_arbInfo.m_nID);
        // The track id arrives later, with the Recorder's MEDIA_MAN answer. That answer carries
        // the number of tracks holding footage for the camera, which is 2 here, so the row's track
        // id becomes 2.
        WaitUntil(() => Rows(on).Single().m_nTrackID == 2);
        Assert.Equal(2, standby.m_arbInfo.m_nTrackID);

        // No ARBCamera is made for "other", and "off" has one but no standby gap; neither camera
        // gets a row.
        Assert.Null(Center.GetARBCamera(off).m_StandbyARBSection);
        Assert.Empty(Rows(off));
        Assert.Null(Center.GetARBCamera(other));
        Assert.Empty(Rows(other));
    }

    /// <summary>
    /// Track 1 holds footage for the last two hours, so the whole gap and its margins are covered.
    /// </summary>
    [Fact]
    public void Reconnect_BacksTheGapUpWidenedByTheMargins()
    {
        uint uid = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(uid, 1, now.AddHours(-2), now);

        Outage(uid, now.AddMinutes(-10), now.AddMinutes(-2));
        WaitForEnd(uid);

        Assert.Equal(new[] { EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_BEGIN, EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_END }, Events(uid));
        AutoRecoveryBackup copied = Copied(uid).Single();
        Assert.Equal(1u, copied.m_nCameraTrackID);
        // The copied range is the gap widened by the margins. The start is -10 min minus 30 s,
        // which gives -10:30. The end is -2 min plus 10 s, which gives -1:50.
        Assert.Equal(now.AddMinutes(-10).AddSeconds(-30), copied.m_tStartTime);
        Assert.Equal(now.AddMinutes(-2).AddSeconds(10), copied.m_tEndTime);
        // A successful backup deletes the gap's row.
        Assert.Empty(Rows(uid));

        // A late answer, once the camera has no gap left, is dropped.
        RequestObj late = new RequestObj { m_nCommand = REQ_TYPE.GET_OVERLAP_TRACK, m_nResCode = RES_CODE.ERROR };
        // An error answer like this one raises a fail event while a search is pending (see
        // ErrorAnswer_SendsAFailEvent_AndMovesOn). Here no fail event may appear.
        late.m_lstData.Add(new OverlapTrack { m_nUID = uid });
        Core.SendResponse(late);
        Assert.DoesNotContain(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL, Events(uid));
    }

    [Fact]
    public void NoBackupData_DropsTheGapWithAFailEvent()
    {
        uint uid = NewUID();
        DateTime now = Now();
        // Footage ends at -30 min. The widened gap runs from -20:30 to -9:50, so the Recorder
        // finds no recorded period inside the asked range and sends a fail event.
        Core.m_Recorder.AddFootage(uid, 1, now.AddMinutes(-60), now.AddMinutes(-30));

        Outage(uid, now.AddMinutes(-20), now.AddMinutes(-10));
        WaitForEnd(uid);

        // Exactly one fail event must come. It carries the no-data code in m_nParam, and the gap
        // is dropped: nothing is copied and the row is gone.
        EventObj fail = Core.GetEvents().Single(x => x.m_nUID == uid && x.m_nCommand == EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL);
        Assert.Equal((int)AUTO_RECOVERY_BACKUP_FAIL_CODE.AUTO_RECOVERY_FAILED_NO_BACKUP_DATA, fail.m_nParam);
        Assert.Empty(Copied(uid));
        Assert.Empty(Rows(uid));
    }

    [Fact]
    public void BackupFailure_MovesTheGapStartToTheLastRecord_AndRetries()
    {
        DuringSlowBackup((uid, now, section) =>
        {
            // A fail event carrying a last record time of -8 min moves the row's start from -10 to
            // -8 min. The gap then starts over from the overlap-track search as its second try,
            // with the camera waiting.
            Send(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL, now, new RecordChanged { m_nUID = uid, m_tLastRecordTime = TimeT(now.AddMinutes(-8)) });

            WaitUntil(() => section.m_nTryCount == 2);
            Assert.Equal(REQ_STEP.REQ_OVERLAP_TRACK, section.m_nReqStep);
            Assert.Equal(ARB_STATUS.WAIT, Center.GetARBCamera(uid).m_nProgressStatus);
            Assert.Equal(now.AddMinutes(-8), Rows(uid).Single().m_tDisConnTime);
        });
    }

    [Theory]
    [InlineData(REQ_TYPE.GET_OVERLAP_TRACK)]
    [InlineData(REQ_TYPE.GET_TIMELINE_EXT)]
    public void ErrorAnswer_SendsAFailEvent_AndMovesOn(REQ_TYPE nCommand)
    {
        uint uid = NewUID();
        DateTime now = Now();
        Outage(uid, now.AddMinutes(-10), now.AddMinutes(-2));
        // This camera has no footage, so the Recorder never answers it. The only answer the
        // pending search gets is the error sent below, and waiting for the request makes sure a
        // search is in flight when it arrives.
        WaitUntil(() => Core.GetRequests().Any(x => x.m_nCommand == REQ_TYPE.TRACK_REQUEST && ((OverlapTrack)x.m_lstData[0]).m_nUID == uid));

        RequestObj res = new RequestObj { m_nCommand = nCommand, m_nResCode = RES_CODE.ERROR };
        res.m_lstData.Add(nCommand == REQ_TYPE.GET_OVERLAP_TRACK ? new OverlapTrack { m_nUID = uid } : new SearchTime { m_nUID = uid });
        // Sent from another thread, as the Recorder's answers are.
        Task.Run(() => Core.SendResponse(res));

        try
        {
            WaitUntil(() => Events(uid).Contains(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL));
            EventObj fail = Core.GetEvents().Single(x => x.m_nUID == uid && x.m_nCommand == EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL);
            // An error answer fails with AUTO_RECOVERY_NONE, unlike the no-data code, and the gap
            // is retried as its second try.
            Assert.Equal((int)AUTO_RECOVERY_BACKUP_FAIL_CODE.AUTO_RECOVERY_NONE, fail.m_nParam);
            WaitUntil(() => Center.GetARBCamera(uid).m_CurrentARBSection.m_nTryCount == 2);
        }
        finally
        {
            // The camera is deleted even when an assertion fails, so its still-open gap leaves the
            // shared plug-in.
            Delete(uid);
        }
    }

    [Fact]
    public void Timeouts_StopALongBackupOnce_AndRetryAnUnansweredSearch()
    {
        DuringSlowBackup((uid, now, section) =>
        {
            // Moving the request time an hour back makes the plug-in's periodic check treat the
            // running backup as overdue.
            section.m_dtReqTime = DateTime.UtcNow.AddHours(-1);

            WaitUntil(() => section.m_nTryCount == 2);
            // The check runs repeatedly, but exactly one stop request may be sent for this camera
            // before the gap is retried.
            Assert.Single(Core.GetRequests(), x => x.m_nCommand == REQ_TYPE.AUTO_RECOVERY_BACKUP_STOP && ((Camera)x.m_lstData[0]).m_nUID == uid);
            Assert.Equal(now.AddMinutes(-2), Rows(uid).Single().m_tDisConnTime);
        });

        // This retry holds the check's timer thread for its 60 s wait, so it comes last.
        uint silent = NewUID();
        try
        {
            // Camera "silent" has no footage, so its overlap-track search is never answered. Once
            // the search has waited out, it is sent again from the same step, with the camera
            // waiting.
            Outage(silent, Now().AddMinutes(-10), Now().AddMinutes(-2));
            ARBSection search = Center.GetARBCamera(silent).m_CurrentARBSection;
            WaitUntil(() => search.m_nTryCount == 2, 30);
            Assert.Equal(REQ_STEP.REQ_OVERLAP_TRACK, search.m_nReqStep);
            Assert.Equal(ARB_STATUS.WAIT, Center.GetARBCamera(silent).m_nProgressStatus);
        }
        finally
        {
            Delete(silent);
        }
    }

    [Fact]
    public void BackupStop_StopsTheCamera_MovesTheGapStartForward_AndReleasesTheWait()
    {
        DuringSlowBackup((uid, now, section) =>
        {
            ARBCamera arbCam = Center.GetARBCamera(uid);
            // The wait handle is cleared first, so the non-blocking WaitOne(0) below succeeds only
            // if the stop event sets it.
            arbCam.WaitBackupStop.Reset();
            // This start matches the running backup: the gap start of -10 min less the 30 s
            // margin.
            long tStart = TimeT(now.AddMinutes(-10).AddSeconds(-30));

            // An older last record time keeps the gap's start; a later one moves it.
            Send(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_STOP, now, new RecordChanged { m_nUID = uid, m_tStartRecordTime = tStart, m_tLastRecordTime = TimeT(now.AddMinutes(-11)) });
            // -11 min lies before the gap's start of -10 min, so the row keeps -10.
            Assert.Equal(now.AddMinutes(-10), Rows(uid).Single().m_tDisConnTime);
            Send(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_STOP, now, new RecordChanged { m_nUID = uid, m_tStartRecordTime = tStart, m_tLastRecordTime = TimeT(now.AddMinutes(-7)) });

            // The second stop event, with -7 min, stops the camera, moves the row's start to -7
            // min and releases the wait.
            Assert.Equal(ARB_STATUS.STOP, arbCam.m_nProgressStatus);
            Assert.Equal(now.AddMinutes(-7), Rows(uid).Single().m_tDisConnTime);
            Assert.True(arbCam.WaitBackupStop.WaitOne(0));
        });
    }

    [Fact]
    public void Retention_DropsClosedGapsOlderThanThePeriod()
    {
        uint uid = NewUID();
        DateTime now = Now();
        // One gap closed two hours ago and one closed 20 minutes ago. The third has been open for
        // five hours, with Epoch as its reconnection time.
        ARBInfo old = Gap(now.AddHours(-3), now.AddHours(-2));
        ARBInfo recent = Gap(now.AddMinutes(-30), now.AddMinutes(-20));
        ARBInfo standby = Gap(now.AddHours(-5), Epoch);
        ARBCamera arbCam = Stored(uid, true, old, recent, standby);

        // Retention runs on its own timer, hence the longer wait. Only the closed gap from two
        // hours ago goes. The open one stays, though it is older, so the retention period lies
        // between 20 minutes and two hours.
        WaitUntil(() => Rows(uid).Count == 2, 75);
        Assert.Null(arbCam.GetARBSection(old.m_tDisConnTime));
        Assert.NotNull(arbCam.GetARBSection(recent.m_tDisConnTime));
        Assert.Same(arbCam.m_StandbyARBSection, arbCam.GetARBSection(standby.m_tDisConnTime));
        // The remaining rows keep their stored order.
        Assert.Equal(new[] { recent.m_nID, standby.m_nID }, Rows(uid).Select(x => x.m_nID));
    }

    [Fact]
    public void CameraUpdate_SetsTheARBSwitch_AndRecordChangedResumesAStoppedGap()
    {
        uint uid = NewUID();
        DateTime now = Now();
        Core.m_Recorder.AddFootage(uid, 1, now.AddHours(-1), now);
        // The gap is stored with the camera's ARB switch off, so asking for the next gap leaves
        // the camera stopped.
        ARBCamera arbCam = Stored(uid, false, Gap(now.AddMinutes(-10), now.AddMinutes(-2)));
        Assert.False(arbCam.m_bAutoRecoveryBackup);

        Center.NextARBSection(uid);
        Assert.Equal(ARB_STATUS.STOP, arbCam.m_nProgressStatus);
        // A modify event turns the switch on but does not by itself resume the stopped gap.
        Send(EVENT_TYPE.EV_DATA_MODIFY, now, Cam(uid, true));
        Assert.True(arbCam.m_bAutoRecoveryBackup);
        Assert.Equal(ARB_STATUS.STOP, arbCam.m_nProgressStatus);

        // A record-changed event marks the camera connected and resumes the gap. It is then backed
        // up once and its row deleted.
        Send(EVENT_TYPE.EV_RECORD_CHANGED, now, new RecordChanged { m_nUID = uid });
        Assert.True(arbCam.m_bConnect);
        WaitForEnd(uid);
        Assert.Single(Copied(uid));
        Assert.Empty(Rows(uid));
    }

    [Fact]
    public void CameraDelete_RemovesTheCameraAndAllItsRows()
    {
        uint uid = NewUID();
        DateTime now = Now();
        // Two disconnects with no connect in between leave two rows for the camera.
        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, now.AddMinutes(-20), Dev(), Cam(uid));
        Send(EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT, now.AddMinutes(-10), Dev(), Cam(uid));
        Assert.Equal(2, Rows(uid).Count);

        Delete(uid);

        Assert.Null(Center.GetARBCamera(uid));
        Assert.Empty(Rows(uid));
    }

    [Fact]
    public void StepControl_ActsOnTheCamerasQueue()
    {
        uint uid = NewUID();
        DateTime now = Now();
        ARBInfo first = Gap(now.AddMinutes(-30), now.AddMinutes(-25));
        ARBInfo second = Gap(now.AddMinutes(-20), now.AddMinutes(-15));
        // Three gaps are queued. Taking the next one makes the first the current gap and sends
        // BEGIN once.
        ARBCamera arbCam = Stored(uid, true, first, second, Gap(now.AddMinutes(-10), now.AddMinutes(-5)));

        Center.NextARBSection(uid);
        Assert.Same(first, arbCam.m_CurrentARBSection.m_arbInfo);
        Assert.Equal(new[] { EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_BEGIN }, Events(uid));

        // Passing true drops the current gap together with its row and moves on to the second, so
        // three rows become two.
        Center.NextARBSection(uid, true);
        Assert.Same(second, arbCam.m_CurrentARBSection.m_arbInfo);
        Assert.Equal(2, Rows(uid).Count);

        Center.SetStep(arbCam, REQ_STEP.REQ_TIMELINE);
        Assert.Equal(REQ_STEP.REQ_TIMELINE, arbCam.m_CurrentARBSection.m_nReqStep);

        // Clearing the queue leaves no current gap and deletes every remaining row; removing the
        // camera then leaves nothing behind for its id.
        arbCam.RemoveARBSectionAll();
        Assert.Null(arbCam.m_CurrentARBSection);
        Assert.Empty(Rows(uid));

        Center.RemoveARBCamera(uid);
        Assert.Null(Center.GetARBCamera(uid));
    }

    [Fact]
    public void Schedules_AreKept_AndANullOneIsSkipped()
    {
        ScheduleCenter schedules = new ScheduleCenter();
        Assert.Equal(RET_TYPE.RET_SUCCESS, schedules.AddSchedule(new ScheduleRecord()));
        // A null schedule is passed over and still reported as RET_SUCCESS.
        Assert.Equal(RET_TYPE.RET_SUCCESS, schedules.AddSchedule(null));
    }
}
