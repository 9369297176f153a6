/*
 * Runs the auto-recovery backup for one camera. It keeps a queue of ARBSections and moves the
 * current section through three steps in turn: overlap-track request, timeline request and result,
 * then backup. StartRequestThread starts a new thread for each step. Each thread function ends by
 * calling NextStep or NextARBSection, and those call StartRequestThread again, so control passes
 * from thread to thread. m_nProgressStatus is shared between the threads and guards against
 * starting a step twice. Every request is a RequestObj sent through the center's VIDEOPANEL input,
 * tagged with the center's next sequence ID.
 */
using System;
using System.Threading;

using CommonLib;
using CommonLib.Units;
using CommonLib.Control;
using CommonLib.IManager;
using DllDBMan;

namespace DllAutoRecoveryBackupMan
{
    /// <summary>
    /// Holds the per-camera state and decides which section and step run next. The camera copy,
    /// status flags and sleep time are written and read from several worker threads with no lock.
    /// </summary>
    public class ARBCamera
    {
        /// <summary>
        /// The basic timeout in seconds for a step that has no timeline left to search. It is kept
        /// at a minimum of 10 s.
        /// </summary>
        private const int BASIC_WAIT_SEC = 10;  // 검색할 타임라인이 없을 때, 다음 step을 진행할 때까지 기다릴 시간.	( DVR에서 벗어나기 위해 최소 10초 유지 )
        /// <summary>
        /// Milliseconds per second; every Thread.Sleep in this class multiplies a second count by
        /// it.
        /// </summary>
        private const int SECOND = 1000;

        // ---------------------------------------------

        public Camera m_camera = new Camera();
        public ARBSectionManager m_ARBSectionMan = new ARBSectionManager();

        private AutoRecoveryBackupCenter m_ARBcenter;
        /// <summary>
        /// Set from the camera's m_bAutoRecoveryBackupOn through Convert.ToBoolean, in the
        /// constructor and in UpdateCameraInfo.
        /// </summary>
        public bool m_bAutoRecoveryBackup;
        
        #region Property

        /// <summary>
        /// StartRequestThread refuses to start a step while this is false. This class only reads
        /// it.
        /// </summary>
        public bool m_bConnect;
        /// <summary>
        /// START means a step thread has been launched, and a second StartRequestThread call then
        /// returns without doing anything. NextARBSection sets it to WAIT before choosing a
        /// section, and to STOP when no section is left.
        /// </summary>
        public ARB_STATUS m_nProgressStatus;
        /// <summary>
        /// ThreadFuncBackup sends a new sub-section request only while this is false. After each
        /// request it is true, so the loop only sleeps until the flag is cleared or a stop is seen.
        /// </summary>
        public bool m_bBackupStart;
        public bool m_bBackupStop;
        
        /// <summary>
        /// Holds a reference only to the latest backup thread. The overlap-track and timeline
        /// threads are not kept.
        /// </summary>
        public Thread m_threadBackup;

        public ARBSection m_CurrentARBSection
        {
            get
            {
                return m_ARBSectionMan.m_CurrentARBSection;
            }
        }

        public ARBSection m_StandbyARBSection
        {
            get
            {
                return m_ARBSectionMan.m_StandbyARBSection;
            }
        }
        
        #endregion

        /// <summary>
        /// Starts signalled, so ThreadFuncBackup's stop wait returns at once unless the event was
        /// reset before it.
        /// </summary>
        public ManualResetEvent WaitBackupStop = new ManualResetEvent(true);

        /// <summary>
        /// Copies cam's data into this instance's own Camera object, so later changes to cam are
        /// not seen until UpdateCameraInfo is called. The center reference is kept for the
        /// requests, the delays and the begin/end notifications.
        /// </summary>
        public ARBCamera(Camera cam, ref AutoRecoveryBackupCenter center)
        {	
            m_ARBcenter = center;
            m_camera.CopyData(cam);
            m_bAutoRecoveryBackup = Convert.ToBoolean(cam.m_bAutoRecoveryBackupOn);
        }

        /// <summary>
        /// Refreshes the camera copy and the auto-backup switch. It does not touch the queued
        /// sections or any running step.
        /// </summary>
        public void UpdateCameraInfo(Camera cam)
        {
            m_camera.CopyData(cam);
            m_bAutoRecoveryBackup = Convert.ToBoolean(cam.m_bAutoRecoveryBackupOn);
        }

        /// <summary>
        /// Hands the camera to the manager when it clears the queue, so the current and standby
        /// sections read from the manager change with it.
        /// </summary>
        public void RemoveARBSectionAll()
        {
            m_ARBSectionMan.RemoveAllSection(m_camera);
        }

        public void AddARBSection(ARBSection arb)
        {
            m_ARBSectionMan.EnqueueSection(arb);
        }

        /// <summary>
        /// Chooses what runs after a section attempt. When there is a current section, it is not
        /// over its try limit and bNext is false, the same section is retried from the
        /// overlap-track step after DEF_ARB.DELAY_BEFORE_RETRY seconds. When the section is over
        /// its limit or bNext is true, the next queued section is started; if it was the last one,
        /// it is removed and the queue restarts from the first section. With no current section,
        /// the first queued section is started. Whenever no section is found, the status becomes
        /// STOP.
        /// </summary>
        public void NextARBSection(bool bNext = false)
        {
            m_nProgressStatus = ARB_STATUS.WAIT;

            // Retry branch. The try count goes up before the sleep, so the retry log shows the
            // attempt about to run.
            if (m_CurrentARBSection != null &&
                m_CurrentARBSection.m_bIsOverTry == false &&
                bNext == false)
            {
                m_CurrentARBSection.SetStep(REQ_STEP.REQ_OVERLAP_TRACK);
                m_CurrentARBSection.m_nTryCount++;

                // Blocks the calling worker thread for the whole retry delay.
                Thread.Sleep(DEF_ARB.DELAY_BEFORE_RETRY * SECOND);

                // Checked again because the current section is read from the manager on each
                // access and may be gone after the sleep.
                if (m_CurrentARBSection != null)
                {
                    NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [-CURRENT ARB RETRY START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC] TryNum[{3}]",
                                                  m_camera.m_nUID,
                                                  m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                                  m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString(),
                                                  m_CurrentARBSection.m_nTryCount));

                    StartRequestThread();
                }
                else
                {
                    // With the retried section gone, the first queued section is started instead.
                    // An end event is sent and then a begin event, so listeners see the old run
                    // close before the new one opens.
                    ARBSection arbSection = m_ARBSectionMan.GetFirstSection();

                    if (arbSection != null)
                    {
                        m_ARBcenter.NotifyEventARBEnd(m_camera.m_nUID);
                        m_ARBcenter.NotifyEventARBBegin(m_camera.m_nUID);

                        m_CurrentARBSection.m_nTryCount += 1;
                        NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [-ARB START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC]",
                                                      m_camera.m_nUID,
                                                      m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                                      m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString()));

                        StartRequestThread();
                    }
                    else
                        m_nProgressStatus = ARB_STATUS.STOP;
                }

                return;
            }
            else if (m_CurrentARBSection != null &&
                (m_CurrentARBSection.m_bIsOverTry == true || bNext == true))
            {
                // A section that is not last moves on to the following one with
                // GetNextSection(true). A last section is removed and the queue starts again at
                // its first entry.
                if (m_ARBSectionMan.IsLast(m_CurrentARBSection) == false)
                {
                    ARBSection arbSection = m_ARBSectionMan.GetNextSection(true);

                    if (arbSection != null)
                    {
                        m_CurrentARBSection.m_nTryCount++;

                        NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [-NEXT ARB START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC]",
                                                      m_camera.m_nUID,
                                                      m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                                      m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString()));

                        StartRequestThread();
                    }
                    else
                        m_nProgressStatus = ARB_STATUS.STOP;

                    return;
                }
                else
                {
                    // The finished section is removed and the end event is sent before the
                    // DEF_ARB.DELAY_BEFORE_START pause. After the pause, the begin event goes out
                    // only if another section exists.
                    m_ARBSectionMan.RemoveSection(m_CurrentARBSection);
                    m_ARBcenter.NotifyEventARBEnd(m_camera.m_nUID);

                    Thread.Sleep(DEF_ARB.DELAY_BEFORE_START * SECOND);

                    ARBSection arbSection = m_ARBSectionMan.GetFirstSection();
                    
                    if (arbSection != null)
                    {
                        m_ARBcenter.NotifyEventARBBegin(m_camera.m_nUID);

                        m_CurrentARBSection.m_nTryCount += 1;
                        NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [-ARB START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC]",
                                                      m_camera.m_nUID,
                                                      m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                                      m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString()));
                        
                        StartRequestThread();
                    }
                    else
                        m_nProgressStatus = ARB_STATUS.STOP;

                    return;
                }
            }

            // Reached only when there is no current section. The first queued section, if any,
            // starts with a begin event and no end event.
            ARBSection arbSectionFirst = m_ARBSectionMan.GetFirstSection();
            
                if (arbSectionFirst != null)
                    {
                    m_ARBcenter.NotifyEventARBBegin(m_camera.m_nUID);

                    m_CurrentARBSection.m_nTryCount += 1;
                    NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [-ARB START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC]",
                                                  m_camera.m_nUID,
                                                  m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                                  m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString()));

                        StartRequestThread();
                }
            else
                m_nProgressStatus = ARB_STATUS.STOP;
        }

        /// <summary>
        /// Advances the current section to its next step and launches it. Nothing happens when
        /// there is no current section.
        /// </summary>
        public void NextStep()
        {
            if (m_CurrentARBSection != null)
            {
                m_CurrentARBSection.SetNextStep();
                StartRequestThread();
            }
        }



        
        /// <summary>
        /// Waits until the camera has been reconnected for at least the center's nCameraSearchDelay
        /// seconds, then sends the overlap-track request.
        /// </summary>
        public void ThreadFuncOverlapTrack()
        {
            // ARB 재검색에 의해 딜레이 조정
            DateTime currentTime = DateTime.Now;
            // Seconds since reconnection, from UTC now minus the reconnect time. Example: with a
            // delay of 30 and a reconnect 12 s ago this is 12, so the thread sleeps 18 s. A
            // reconnect time at or after now gives 0 or less, and the full 30 s is slept.
            int nSearchDelay = Convert.ToInt32(currentTime.ToUniversalTime().Subtract(m_CurrentARBSection.m_arbInfo.m_tReConnTime).TotalSeconds);
            
            if( nSearchDelay < m_ARBcenter.nCameraSearchDelay )
            {
                if (nSearchDelay <= 0)
                {
                    Thread.Sleep(m_ARBcenter.nCameraSearchDelay * SECOND);
                }
                else
                {
                    Thread.Sleep((m_ARBcenter.nCameraSearchDelay - nSearchDelay) * SECOND);
                }
            }

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [OVERLAP_TRACK] CAMERA UID [{0}]", m_camera.m_nUID));
            ReqOverlapTrack(m_CurrentARBSection);

        }

        /// <summary>
        /// Sleeps the time StartRequestThread stored on the section, then sends one timeline search
        /// per overlap track. It runs at the same time as ThreadFuncTimelineResult, which waits for
        /// the answers.
        /// </summary>
        public void ThreadFuncTimelineRequest()
        {
            // ARB 재검색에 의해 딜레이 조정
            if (m_CurrentARBSection.m_nSleepTime > 0)
            {
                Thread.Sleep(m_CurrentARBSection.m_nSleepTime * SECOND);
            }
            
            // Cleared after use, so the stored sleep time is consumed only once.
            m_CurrentARBSection.m_nSleepTime = 0;

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [TIMELINE_REQUEST] CAMERA UID [{0}]", m_camera.m_nUID));

            // Finds the largest track ID, starting from 0 and using >=. An empty track list leaves
            // it at 0 and sends no timeline request.
            UInt32 maxTrackID = 0;
            // 최장 시간 트랙 ID 검색
            foreach (UInt32 trackID in m_CurrentARBSection.m_lstOverlapTrack)
            {
                if (trackID >= maxTrackID)
                {
                    maxTrackID = trackID;
                }
            }

            foreach (UInt32 trackID in m_CurrentARBSection.m_lstOverlapTrack)
            {
                ReqTimeLine(m_CurrentARBSection, trackID, maxTrackID);
            }
        }

        /// <summary>
        /// Polls once a second until every timeline answer for the current section is in. This loop
        /// has no timeout of its own and ends only when the section reports done or is no longer
        /// current.
        /// </summary>
        public void ThreadFuncTimelineResult()
        {
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [TIMELINE_RESULT] CAMERA UID [{0}]", m_camera.m_nUID));
            while (m_CurrentARBSection != null && m_CurrentARBSection.IsDoneGetTimeline() == false)
            {
                Thread.Sleep(SECOND);
            }

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [TIMELINE_RESULT] DONE TO GET ALL TIMELINE DATA - CAMERA UID [{0}]", m_camera.m_nUID));

            if (m_CurrentARBSection != null)
            {
                // Builds the sub-backup sections from the returned timelines, using the center's
                // minimum backup length.
                m_CurrentARBSection.CalculateSubBackupSection(m_ARBcenter.nMinBackupTime);
                
                // No usable sub-section means there is nothing to back up. The record is deleted
                // from the DB, a no-data event is sent, and NextARBSection(true) moves on without
                // a retry.
                if (m_CurrentARBSection.m_listSubBackupSection == null || m_CurrentARBSection.m_listSubBackupSection.Count == 0)
                {
                    NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] CAMERA UID [{0}] COUNT [{1}] S[{2}/UTC] E[{3}/UTC] 적중된 타임라인이 없다.",
                                                  new object[] { m_camera.m_nUID.ToString(), 0, m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(), m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString() }));
                    
                    // DB에 있는 arb를 지운다.
                    m_ARBcenter.DeleteARBFromDB(m_CurrentARBSection.m_arbInfo);
                    m_ARBcenter.NotifyEventNoBackupData(m_camera.m_nUID);

                    NextARBSection(true);
                }
                else
                {
                    // Goes on to the backup step for this section.
                    NextStep();
                }
            }
            else
            {
                // The current section is gone here, so NextStep returns without starting anything.
                NextStep();
            }
        }

        /// <summary>
        /// Sends one backup request per sub-section, one at a time, until a stop is seen, the
        /// section says to stop, or no sub-section is left. It then retries or advances the section
        /// depending on how the backup ended.
        /// </summary>
        public void ThreadFuncBackup()
        {
            if (m_CurrentARBSection.m_nSleepTime > 0)
            {
                Thread.Sleep(m_CurrentARBSection.m_nSleepTime * SECOND);
            }
            m_CurrentARBSection.m_nSleepTime = 0;

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [ARB] CAMERA UID [{0}]", m_camera.m_nUID));
            // Both flags are reset here, so a stop set before this thread started is discarded.
            m_bBackupStart = false;
            m_bBackupStop = false;

            // Checked once a second. A new request goes out only after m_bBackupStart has been
            // cleared again.
            while (m_bBackupStop == false && m_CurrentARBSection != null && m_CurrentARBSection.IsContinueBackup())
            {
                if (m_bBackupStart == false)
                {
                    // False means every sub-section has been handed out, which ends the loop
                    // normally.
                    if (m_CurrentARBSection.SetNextSubBackupSection() == false)
                    {
                        break;
                    }

                    m_bBackupStart = true;
                    ReqBackup(m_CurrentARBSection);
                }
                Thread.Sleep(SECOND);
            }

            // On a stop, waits at most 10 s for WaitBackupStop, then retries the same section with
            // NextARBSection(false).
            if (m_bBackupStop == true)
            {
                WaitBackupStop.WaitOne(10000);
                m_bBackupStop = false;
                NextARBSection(bNext: false);
            }
            else if (m_CurrentARBSection != null)
            {
                SubBackupSection failSubSection = null;
                
                // No failed sub-section means the whole section was backed up, so it is skipped
                // with bNext true.
                if ((failSubSection = m_CurrentARBSection.GetFailSubSection()) == null)
                {
                    NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [ARB] DONE TO BACKUP ALL SUB_BACKUP_SECTION - CAMERA UID [{0}]", m_camera.m_nUID));
                    NextARBSection(true);
                }
                else
                {
                    NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [ARB] BACKUP FAIL - CAMERA UID [{0}], FailStopTime[{1}/UTC], ", m_camera.m_nUID, failSubSection.m_tFailStopTime.ToString()));
                    
                    // 1970-01-01 UTC is treated as no stop time recorded. Otherwise the record's
                    // disconnect time is moved to the point where the backup stopped and saved to
                    // the DB before the retry.
                    if (failSubSection.m_tFailStopTime.CompareTo(new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)) != 0)
                    {
                        // 그래서 장애복구에 의해 종료된 마지막 데이터를 DB에 업데이트를 해준다.
                        m_CurrentARBSection.m_arbInfo.m_tDisConnTime = failSubSection.m_tFailStopTime;
                        ARBUtil.UpdateARBToDB(m_CurrentARBSection.m_arbInfo);
                    }
                    
                    // A failed backup retries the section, or advances to the next one once the
                    // section is over its try limit.
                    NextARBSection(false);
                }
            }
            else
            {
                NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] THREAD [ARB] ACTIVE ARB SECTION Not Found - CAMERA UID [{0}]", m_camera.m_nUID));
                // Without a current section, NextARBSection(false) goes to its last branch and
                // restarts from the first queued section.
                NextARBSection(false);
            }
        }

        /// <summary>
        /// Launches the thread for the current section's step. The checks run in a fixed order: no
        /// section gives STOP, a step already running returns with no change, and a disconnected
        /// camera gives STOP. Only after these checks is the status set to START.
        /// </summary>
        public void StartRequestThread(int nSleepTime = 0)
        {
            NVRUtil.OutputDebugString(D_LEVEL.D_LOG, this, String.Format("-----[ARB] StartRequestThread Start"));
            if (m_CurrentARBSection == null)
            {
                m_nProgressStatus = ARB_STATUS.STOP;
                NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] STOP - CAMERA UID [{0}] - this camera has no ARB Section", m_camera.m_nUID.ToString()));
                return;
            }
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] START STEP - CAMERA UID [{0}] STEP [{1}]", m_camera.m_nUID.ToString(), m_CurrentARBSection.m_nReqStep.ToString()));

            // Leaves the status at START, so the running step keeps ownership.
            if (m_nProgressStatus == ARB_STATUS.START)
            {
                NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] STOP - CAMERA UID [{0}] STEP [{1}] - this step already started.", m_camera.m_nUID.ToString(), m_CurrentARBSection.m_nReqStep.ToString()));
                return;
            }

            if (!m_bConnect)
            {
                m_nProgressStatus = ARB_STATUS.STOP;
                NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] STOP - CAMERA UID [{0}] STEP [{1}] - this camera is disconnected.", m_camera.m_nUID.ToString(), m_CurrentARBSection.m_nReqStep.ToString()));
                return;
            }

            // The request time is stamped in UTC. nSleepTime is read by the timeline-request and
            // backup threads, but not by the overlap-track thread.
            m_nProgressStatus = ARB_STATUS.START;
            m_CurrentARBSection.m_dtReqTime = DateTime.Now.ToUniversalTime();
            m_CurrentARBSection.m_nSleepTime = nSleepTime;

            switch (m_CurrentARBSection.m_nReqStep)
            {
                case REQ_STEP.REQ_OVERLAP_TRACK:
                    Thread thOverLapTrack = new Thread(ThreadFuncOverlapTrack);
                    thOverLapTrack.Start();
                    break;
                // The timeline step starts two threads at once: one sends the searches and one
                // waits for their results.
                case REQ_STEP.REQ_TIMELINE:
                    Thread thTimelineRequest = new Thread(ThreadFuncTimelineRequest);
                    thTimelineRequest.Start();

                    Thread thTimelineResult = new Thread(ThreadFuncTimelineResult);
                    thTimelineResult.Start();

                    break;
                case REQ_STEP.REQ_BACKUP:
                    m_threadBackup = new Thread(ThreadFuncBackup);
                    m_threadBackup.Start();
                    break;
            }
        }

        #region Request


        /// <summary>
        /// Sends a server time-sync request. The data item may be replaced by the answer, and the
        /// resulting camera is then saved with the current sub-section's backup window.
        /// </summary>
        private void ReqTimeSync(ARBSection arb)
        {
            if (m_ARBcenter == null)
                return;

            RequestObj reqSyncTime = new RequestObj();
            IManInput input = m_ARBcenter.GetInput(MAN_TYPE.VIDEOPANEL);
			reqSyncTime.m_nCommand = REQ_TYPE.RES;
            reqSyncTime.m_nSubCommand = SUB_REQ_TYPE.RES_SVR_SYNCTIME;
            reqSyncTime.m_nSeqID = m_ARBcenter.GetNextSeqID();
            // The request needs at least one data object even if it is not used.
            reqSyncTime.m_lstData.Add(m_camera); // 더미 데이타라도 하나 있어야됨

            reqSyncTime.PushRequestor(MAN_TYPE.LOCAL, reqSyncTime.m_nSeqID);
            input.Request(reqSyncTime);

            // Uses the camera left in the request after Request returns, or this instance's copy
            // if that entry is not a Camera. In the fallback case, the edits below change m_camera
            // itself.
            Camera camera = reqSyncTime.m_lstData[0] as Camera;
            if (camera == null)
                camera = m_camera;

            // ARB 재검색에 의해 오버랩 트랙 missing으로 인해 CameraTrackID를 변경해서 사용한다.
            SetAutoRecoveryBackupData(ref camera, arb.m_arbInfo, arb.m_CurrentSubBackupSection);

            // The save request is built and sent only after the backup fields have been filled in
            // on the chosen camera.
            RequestObj reqSave = new RequestObj();

            reqSave.m_lstData.Add(camera);
            reqSave.m_nCommand = REQ_TYPE.SAVE_CAMERA;
            reqSave.m_nSeqID = m_ARBcenter.GetNextSeqID();

            reqSave.PushRequestor(MAN_TYPE.LOCAL, reqSave.m_nSeqID);
            input.Request(reqSave);
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [REQUEST] [TIME SYNC] CAMERA UID [{0}]", m_camera.m_nUID.ToString()));
        }

		/// <summary>
		/// Asks for the tracks recorded over the center's search window. The current section's
		/// timeline state is reset only after the request has been sent.
		/// </summary>
		private void ReqOverlapTrack(ARBSection arb)
		{
			if (m_ARBcenter == null)
				return;

			RequestObj reqOverlapTrack = new RequestObj();
			IManInput input = m_ARBcenter.GetInput(MAN_TYPE.VIDEOPANEL);
			OverlapTrack overlapTrack = new OverlapTrack();
			overlapTrack.m_nUID = m_camera.m_nUID;
			overlapTrack.m_nParentUID = m_camera.m_nParentPID;
			// The overlap-track and timeline requests both take their window from GetStTime and
			// GetEdTime on the center, not from this section's disconnect and reconnect times.
			overlapTrack.m_tStart = m_ARBcenter.GetStTime();
			overlapTrack.m_tEnd = m_ARBcenter.GetEdTime();
			reqOverlapTrack.m_lstData.Add(overlapTrack);

			reqOverlapTrack.m_nCommand = REQ_TYPE.TRACK_REQUEST;
			reqOverlapTrack.m_nSeqID = m_ARBcenter.GetNextSeqID();

			reqOverlapTrack.PushRequestor(MAN_TYPE.LOCAL, reqOverlapTrack.m_nSeqID);

			input.Request(reqOverlapTrack);

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [REQUEST] [OVERLAP_TRACK] CAMERA UID [{0}], START TIME [{1}/UTC], END TIME [{2}/UTC]",
                                          m_camera.m_nUID,
                                          overlapTrack.m_tStart.ToString(),
                                          overlapTrack.m_tEnd.ToString()));

			// 기존 검색이 존재하는지 확인하고 리셋해준다.
			m_CurrentARBSection.InitializeTimelineInfo();
		}

        /// <summary>
        /// Sends one timeline search for one track. It covers all event and record types on the
        /// recorded stream of the local drive, and takes the DST flag from the section's record.
        /// </summary>
        private void ReqTimeLine(ARBSection arb, UInt32 trackID, UInt32 maxTrackID)
        {
			if (m_ARBcenter == null)
				return;

			RequestObj reqTimeLine = new RequestObj();
			IManInput input = m_ARBcenter.GetInput(MAN_TYPE.VIDEOPANEL);
			SearchTime searchTime = new SearchTime();
			searchTime.m_nUID = m_camera.m_nUID;
			searchTime.m_nParentUID = m_camera.m_nParentPID;
			searchTime.m_tStart = m_ARBcenter.GetStTime();
			searchTime.m_tEnd = m_ARBcenter.GetEdTime();
			// The filters are set to ALL, so that only the time window and the track limit the
			// search.
			searchTime.m_nIVEvtType = IV_EVENT_TYPE.ALL;
			searchTime.m_nMediaType = STREAM_TYPE.REC;
			searchTime.m_nRecType = RECORD_TYPE.ALL;
			searchTime.m_nExtDiskType = DRIVE_INDEX.LOCAL;
            searchTime.m_nTrackID = (int)trackID;
            searchTime.m_bIsDSTOn = arb.m_arbInfo.m_bIsDSTOn;

			reqTimeLine.m_lstData.Add(searchTime);

			reqTimeLine.m_nCommand = REQ_TYPE.SEARCH_TIME;
			reqTimeLine.m_nSeqID = m_ARBcenter.GetNextSeqID();

			reqTimeLine.PushRequestor(MAN_TYPE.LOCAL, reqTimeLine.m_nSeqID);

			input.Request(reqTimeLine);

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [REQUEST] [TIMELINE_REQUEST] CAMERA UID [{0}], START TIME [{1}/UTC], END TIME [{2}/UTC], TRACK ID [{3}]",
                                          m_camera.m_nUID,
                                          searchTime.m_tStart.ToString(),
                                          searchTime.m_tEnd.ToString(),
                                          searchTime.m_nTrackID));
        }

        /// <summary>
        /// Writes the current sub-section's padded window into the shared m_camera before sending
        /// it. ReqBackupStop later sends that same object.
        /// </summary>
        private void ReqBackup(ARBSection arb)
        {
            if (m_ARBcenter == null)
                return;

            IManInput input = m_ARBcenter.GetInput(MAN_TYPE.VIDEOPANEL);

            // After this call m_camera keeps this window until the next ReqBackup or ReqTimeSync
            // writes it.
            SetAutoRecoveryBackupData(ref m_camera, arb.m_arbInfo, arb.m_CurrentSubBackupSection);

            RequestObj reqSave = new RequestObj();
            reqSave.m_lstData.Add(m_camera);
            reqSave.m_nCommand = REQ_TYPE.AUTO_RECOVERY_BACKUP;
            reqSave.m_nSeqID = m_ARBcenter.GetNextSeqID();

            reqSave.PushRequestor(MAN_TYPE.LOCAL, reqSave.m_nSeqID);
            input.Request(reqSave);

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [REQUEST] [ARB] CAMERA UID [{0}], TRACK ID[{1}], START TIME[{2}/UTC], END TIME[{3}/UTC]  ORG START[{4}] ORG END[{5}]",
                                          new object[] { 
                                          m_camera.m_nUID, 
                                          m_camera.m_AutoRecoveryBackup.m_nCameraTrackID,
                                          m_camera.m_AutoRecoveryBackup.m_tStartTime.ToString(),
                                          m_camera.m_AutoRecoveryBackup.m_tEndTime.ToString(),
                                          arb.m_CurrentSubBackupSection.m_tStartTime.ToString(),
                                          arb.m_CurrentSubBackupSection.m_tEndTime.ToString()
                                          }));
        }

        /// <summary>
        /// Sends a stop for the backup last described in m_camera. It does not change any flag or
        /// the section state.
        /// </summary>
        public void ReqBackupStop()
        {
            if (m_ARBcenter == null)
                return;

            IManInput input = m_ARBcenter.GetInput(MAN_TYPE.VIDEOPANEL);

            RequestObj reqSave = new RequestObj();
            reqSave.m_lstData.Add(m_camera);
            reqSave.m_nCommand = REQ_TYPE.AUTO_RECOVERY_BACKUP_STOP;
            reqSave.m_nSeqID = m_ARBcenter.GetNextSeqID();

            reqSave.PushRequestor(MAN_TYPE.LOCAL, reqSave.m_nSeqID);
            input.Request(reqSave);

            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] [REQUEST] [BACKUP STOP] CAMERA UID [{0}], TRACK ID[{1}], START TIME[{2}/UTC], END TIME[{3}/UTC] ORG START TIME[START TIME + 30sec] ORG END TIME[END TIME - 10sec]",
                                          new object[] { 
                                          m_camera.m_nUID, 
                                          m_camera.m_AutoRecoveryBackup.m_nCameraTrackID,
                                          m_camera.m_AutoRecoveryBackup.m_tStartTime.ToString(),
                                          m_camera.m_AutoRecoveryBackup.m_tEndTime.ToString()
                                          }));
        }



        #endregion

        /// <summary>
        /// 에러로 인해 기다리는 시간이 중요하지 않은 케이스입니다.
        /// 또한, overlapTrack이 존재하더라도 각 카메라의 타임라인이 정상 검색되지 않아 오류로 남을수 있으며, 그엣지 케이스 하나를 해결하기 위해 여러 케이스의 기다리는 시간이
        /// 증가하면 안되기 때문에 아래와 같이 독립시킵니다.
        /// </summary>
        /// <returns></returns>
        public bool isOverWaitTimeOverlapTrack()
        {
            TimeSpan DiffTime = m_CurrentARBSection.GetWaitGapTime();
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] isOverWaitTimeOverlapTrack() - CAMERA UID [{0}] WAIT_TIME [{1}]sec", m_camera.m_nUID, DiffTime.TotalSeconds));
            // The limit is the base wait plus the camera search delay. Example: with a delay of
            // 20, a wait of 31 s returns true and a wait of 30 s returns false.
            if (DiffTime.TotalSeconds > BASIC_WAIT_SEC + m_ARBcenter.nCameraSearchDelay)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// overlapTrack이 정상 검색되었지만, 타임라인을 정상 검색하지 못할 케이스가 있습니다. 
        /// </summary>
        /// <returns></returns>
        public bool isOverWaitTimeTimeline()
        {
            TimeSpan DiffTime = m_CurrentARBSection.GetWaitGapTime();
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] isOverWaitTimeTimeline() - CAMERA UID [{0}] WAIT_TIME [{1}]sec", m_camera.m_nUID, DiffTime.TotalSeconds));
            // The limit is the base wait alone, so any wait over 10 s returns true.
            if (DiffTime.TotalSeconds > BASIC_WAIT_SEC)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// 타임라인 검색이 완료후 Backup을 진행하기 때문에, 로칼엔진이 증가한 시간이 백업 시간보다 더 오래 기다릴 수 없이 만들기 때문에 독립시킵니다.
        /// </summary>
        /// <returns></returns>
        public bool isOverWaitTimeBackup()
        {
            TimeSpan DiffTime = m_CurrentARBSection.GetWaitGapTime();

            // The section's length, from the reconnect time minus the disconnect time.
            TimeSpan BackupTime = m_CurrentARBSection.m_arbInfo.m_tReConnTime.Subtract(m_CurrentARBSection.m_arbInfo.m_tDisConnTime);
            NVRUtil.OutputDebugString(D_LEVEL.D_ARB, this, String.Format("-----[ARB] isOverWaitTimeBackup() - CAMERA UID [{0}] WAIT_TIME [{1}]sec / BACKUP_TIME [{2}]sec", m_camera.m_nUID, DiffTime.TotalSeconds, BackupTime.TotalSeconds));
            // The limit is the section length plus the base wait plus the pre and post margins.
            // Example: a 300 s section with 5 s margins each gives 320 s.
            if (DiffTime.TotalSeconds > BackupTime.TotalSeconds + BASIC_WAIT_SEC + m_ARBcenter.nPreBackupTime + m_ARBcenter.nPostBackupTime)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Fills the camera's backup fields from the section's record and the chosen sub-section.
        /// The start is padded back by nPreBackupTime and the end forward by nPostBackupTime, and a
        /// margin is dropped where it would cross a DST boundary against the record's DST flag.
        /// </summary>
        private void SetAutoRecoveryBackupData(ref Camera camera, ARBInfo arbInfo, SubBackupSection subSection)
        {
            camera.m_AutoRecoveryBackup.m_nUID = arbInfo.m_nUID; 
            // The start is moved back by the pre-backup margin, unless the search ran with DST off
            // while that earlier moment falls in local DST. In that case the unshifted start is
            // sent.
            if (!arbInfo.m_bIsDSTOn && TimeZoneInfo.Local.IsDaylightSavingTime(subSection.m_tStartTime.AddSeconds(-1 * m_ARBcenter.nPreBackupTime)))
            { 
                // before and after DSST  DST off 로 검색했지만, 검색하는 시간은 dst가 적용되어있어 시간 보정
                camera.m_AutoRecoveryBackup.m_tStartTime = subSection.m_tStartTime; 
            }
            else
            {
                camera.m_AutoRecoveryBackup.m_tStartTime = subSection.m_tStartTime.AddSeconds(-1 * m_ARBcenter.nPreBackupTime); 
            }

            // Mirror of the start rule. When the search ran with DST on but the padded end falls
            // outside local DST, the end is sent without the post margin.
            if (arbInfo.m_bIsDSTOn && !TimeZoneInfo.Local.IsDaylightSavingTime(subSection.m_tEndTime.AddSeconds(m_ARBcenter.nPostBackupTime)))
            {
                camera.m_AutoRecoveryBackup.m_tEndTime = subSection.m_tEndTime;
            }
            else
            {
                camera.m_AutoRecoveryBackup.m_tEndTime = subSection.m_tEndTime.AddSeconds(m_ARBcenter.nPostBackupTime);
            }
            // 2014.11.10 modifyed by send eSB video source UID
            camera.m_AutoRecoveryBackup.m_nESBVideoSourceUID = arbInfo.m_nVideoSourceUID;
            // The try-timeline count field is given the record's m_nCameraStatus value.
            camera.m_AutoRecoveryBackup.m_nTryTimelineCount = arbInfo.m_nCameraStatus; 
            camera.m_AutoRecoveryBackup.m_nTrackID = arbInfo.m_nTrackID;
            // The record's track ID and the sub-section's camera track ID are sent as two separate
            // fields.
            camera.m_AutoRecoveryBackup.m_nCameraTrackID = subSection.m_nCameraTrackID; 
            camera.m_AutoRecoveryBackup.m_bIsDSTOn = arbInfo.m_bIsDSTOn;
        }


        /// <summary>
        /// Looks up the queued section whose disconnect time matches the given recording start. The
        /// matching rule is the manager's.
        /// </summary>
        public ARBSection GetARBSection(DateTime recordStartTime)
        {
            return m_ARBSectionMan.GetARBSectionWithDisconnectTime(recordStartTime);
        }
    }
}
