/*
 * Takes the recorder's answers for a camera's current gap: the overlap-track answer sets which
 * tracks the gap waits on and moves the step on, and each timeline answer fills in one of those
 * tracks' recorded periods.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;

namespace DllAutoRecoveryBackupMan
{
    public partial class AutoRecoveryBackupCenter
    {
        /// <summary>
        /// The answered tracks become the current gap's overlap tracks, and the timeline step starts.
        /// </summary>
        private void ResponseOverlapTrack(ARBCamera arbCam, RequestObj reqObj)
        {
            OverlapTrack track = (OverlapTrack)reqObj.m_lstData[0];
            // A new list is made from the answer's IDs; IsDoneGetTimeline counts the timeline as
            // done only once every ID here has an answered timeline.
            arbCam.m_CurrentARBSection.m_lstOverlapTrack = new List<UInt32>(track.m_lstTrackID);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [RESPONSE] [OVERLAP_TRACK] CAMERA UID [{0}] TRACK COUNT [{1}]",
                track.m_nUID.ToString(), track.m_lstTrackID.Count));

            NextStep(arbCam);
        }

        /// <summary>
        /// Keeps the answered track's recorded periods on the current gap.
        /// </summary>
        private void ResponseTimeline(ARBCamera arbCam, RequestObj reqObj)
        {
            SearchTime tList = (SearchTime)reqObj.m_lstData[0];
            // The step is not changed here, because the gap may still be waiting on other tracks;
            // the answer's int track ID is cast to the UInt32 key.
            arbCam.m_CurrentARBSection.SetTimeline((UInt32)tList.m_nTrackID, tList.m_lstRecordTime);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [RESPONSE] [TIMELINE] CAMERA UID [{0}] TRACK ID [{1}] COUNT [{2}]",
                tList.m_nUID.ToString(), tList.m_nTrackID, tList.m_lstRecordTime.Count));
        }
    }
}
