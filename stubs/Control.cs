// Stand-in for the shared framework's CommonLib.Control, which cannot be had here: the search
// requests and the recorder's answers to them, with only the fields that are used.
using System;
using System.Collections.Generic;
using CommonLib.IManager;

namespace CommonLib.Control
{
    public class RecordTime
    {
        public DateTime m_tStart;
        public DateTime m_tEnd;
    }

    /// <summary>
    /// Asks for the tracks recorded inside [m_tStart, m_tEnd]; the answer lists them.
    /// </summary>
    public class OverlapTrack : BaseObj
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public DateTime m_tStart;
        public DateTime m_tEnd;
        public List<UInt32> m_lstTrackID = new List<UInt32>();
    }

    /// <summary>
    /// Asks for one track's timeline inside [m_tStart, m_tEnd]; the answer lists its recorded
    /// periods.
    /// </summary>
    public class SearchTime : BaseObj
    {
        public uint m_nUID;
        public uint m_nParentUID;
        public DateTime m_tStart;
        public DateTime m_tEnd;
        public IV_EVENT_TYPE m_nIVEvtType;
        public STREAM_TYPE m_nMediaType;
        public RECORD_TYPE m_nRecType;
        public DRIVE_INDEX m_nExtDiskType;
        public int m_nTrackID;
        public bool m_bIsDSTOn;
        public List<RecordTime> m_lstRecordTime = new List<RecordTime>();
    }
}
