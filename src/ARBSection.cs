using System;
using System.Collections.Generic;
using System.Linq;
using CommonLib.Control;
using CommonLib.Units;

namespace DllAutoRecoveryBackupMan
{
    /// <summary>
    /// One part of a gap that the camera really recorded, backed up on its own from its track.
    /// </summary>
    public class SubBackupSection
    {
        public DateTime m_tStartTime;
        public DateTime m_tEndTime;
        public UInt32 m_nCameraTrackID;
        public bool m_bBackupComplete;
        public bool m_bBackupFail;
        /// <summary>
        /// Stays at the Unix epoch until a failure reports where the backup stopped.
        /// </summary>
        public DateTime m_tFailStopTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// One gap (disconnection to reconnection) and the state of its requests. The timeline answers
    /// arrive on the response thread while the result thread polls them, so they are guarded.
    /// </summary>
    public class ARBSection
    {
        public ARBInfo m_arbInfo;
        public REQ_STEP m_nReqStep = REQ_STEP.REQ_OVERLAP_TRACK;
        public int m_nTryCount;
        public int m_nSleepTime;
        public DateTime m_dtReqTime;

        public List<UInt32> m_lstOverlapTrack = new List<UInt32>();
        public List<SubBackupSection> m_listSubBackupSection = new List<SubBackupSection>();
        public SubBackupSection m_CurrentSubBackupSection;

        private Dictionary<UInt32, List<RecordTime>> m_dicTimeline = new Dictionary<UInt32, List<RecordTime>>();

        public ARBSection(ARBInfo arbInfo)
        {
            m_arbInfo = arbInfo;
        }

        public bool m_bIsOverTry
        {
            get
            {
                return m_nTryCount >= DEF_ARB.MAX_TRY_COUNT;
            }
        }

        public void SetStep(REQ_STEP step)
        {
            m_nReqStep = step;
        }

        public void SetNextStep()
        {
            if (m_nReqStep != REQ_STEP.REQ_RELEASE_AUTH)
            {
                m_nReqStep++;
            }
        }

        /// <summary>
        /// Time since the current step's request was sent (m_dtReqTime, UTC).
        /// </summary>
        public TimeSpan GetWaitGapTime()
        {
            return DateTime.Now.ToUniversalTime().Subtract(m_dtReqTime);
        }

        public void InitializeTimelineInfo()
        {
            lock (m_dicTimeline)
            {
                m_dicTimeline.Clear();
            }
        }

        /// <summary>
        /// Keeps one track's answered timeline: the periods it recorded.
        /// </summary>
        public void SetTimeline(UInt32 nTrackID, List<RecordTime> lstRecordTime)
        {
            lock (m_dicTimeline)
            {
                m_dicTimeline[nTrackID] = lstRecordTime;
            }
        }

        public bool IsDoneGetTimeline()
        {
            lock (m_dicTimeline)
            {
                return m_lstOverlapTrack.All(x => m_dicTimeline.ContainsKey(x));
            }
        }

        /// <summary>
        /// Cuts the gap into the recorded periods that fall in it: each answered period is clipped to
        /// [m_tDisConnTime, m_tReConnTime] and kept where it is at least nMinBackupTime seconds long,
        /// in time order.
        /// </summary>
        public void CalculateSubBackupSection(int nMinBackupTime)
        {
            List<SubBackupSection> lstSub = new List<SubBackupSection>();
            lock (m_dicTimeline)
            {
                foreach (KeyValuePair<UInt32, List<RecordTime>> timeline in m_dicTimeline)
                {
                    foreach (RecordTime rec in timeline.Value)
                    {
                        DateTime tStart = rec.m_tStart > m_arbInfo.m_tDisConnTime ? rec.m_tStart : m_arbInfo.m_tDisConnTime;
                        DateTime tEnd = rec.m_tEnd < m_arbInfo.m_tReConnTime ? rec.m_tEnd : m_arbInfo.m_tReConnTime;
                        if (tStart < tEnd && tEnd.Subtract(tStart).TotalSeconds >= nMinBackupTime)
                        {
                            lstSub.Add(new SubBackupSection { m_tStartTime = tStart, m_tEndTime = tEnd, m_nCameraTrackID = timeline.Key });
                        }
                    }
                }
            }
            m_listSubBackupSection = lstSub.OrderBy(x => x.m_tStartTime).ToList();
            m_CurrentSubBackupSection = null;
        }

        /// <summary>
        /// Moves to the next sub-section; false when none is left.
        /// </summary>
        public bool SetNextSubBackupSection()
        {
            int nNext = m_listSubBackupSection.IndexOf(m_CurrentSubBackupSection) + 1;
            if (nNext >= m_listSubBackupSection.Count)
            {
                return false;
            }
            m_CurrentSubBackupSection = m_listSubBackupSection[nNext];
            return true;
        }

        public bool IsContinueBackup()
        {
            return GetFailSubSection() == null;
        }

        public SubBackupSection GetFailSubSection()
        {
            return m_listSubBackupSection.Find(x => x.m_bBackupFail);
        }
    }
}
