using System;
using System.Collections.Generic;
using CommonLib.Units;

namespace DllAutoRecoveryBackupMan
{
    /// <summary>
    /// One camera's queue of gaps. The timers, the request threads and the events use it at once,
    /// so the queue is guarded.
    /// </summary>
    public class ARBSectionManager
    {
        /// <summary>
        /// The reconnection time of a gap whose reconnection is not known yet.
        /// </summary>
        private static readonly DateTime UNKNOWN_TIME = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        private List<ARBSection> m_lstSection = new List<ARBSection>();

        public ARBSection m_CurrentARBSection;
        public ARBSection m_StandbyARBSection;

        public void EnqueueSection(ARBSection arb)
        {
            lock (m_lstSection)
            {
                m_lstSection.Add(arb);
                if (arb.m_arbInfo.m_tReConnTime == UNKNOWN_TIME)
                {
                    m_StandbyARBSection = arb;
                }
            }
        }

        public ARBSection GetFirstSection()
        {
            lock (m_lstSection)
            {
                m_CurrentARBSection = m_lstSection.Count > 0 ? m_lstSection[0] : null;
                return m_CurrentARBSection;
            }
        }

        public bool IsLast(ARBSection arb)
        {
            lock (m_lstSection)
            {
                return m_lstSection.Count > 0 && m_lstSection[m_lstSection.Count - 1] == arb;
            }
        }

        /// <summary>
        /// Makes the gap after the current one current; with bRemove the old one is removed.
        /// </summary>
        public ARBSection GetNextSection(bool bRemove)
        {
            ARBSection old;
            lock (m_lstSection)
            {
                old = m_CurrentARBSection;
                int nNext = m_lstSection.IndexOf(old) + 1;
                m_CurrentARBSection = nNext < m_lstSection.Count ? m_lstSection[nNext] : null;
            }
            if (bRemove && old != null)
            {
                RemoveSection(old);
            }
            return m_CurrentARBSection;
        }

        public void RemoveSection(ARBSection arb)
        {
            lock (m_lstSection)
            {
                m_lstSection.Remove(arb);
                if (m_CurrentARBSection == arb)
                    m_CurrentARBSection = null;
                if (m_StandbyARBSection == arb)
                    m_StandbyARBSection = null;
            }
            ARBUtil.DeleteARBFromDB(arb.m_arbInfo);
        }

        public void RemoveAllSection(Camera camera)
        {
            lock (m_lstSection)
            {
                m_lstSection.Clear();
                m_CurrentARBSection = null;
                m_StandbyARBSection = null;
            }
            ARBUtil.DeleteARBAllFromDB(camera);
        }

        /// <summary>
        /// Closes the standby gap at tReConnTime and saves it; with bIsDSTOn the gap is marked DST
        /// on. There is no standby gap after.
        /// </summary>
        public void SetStandbySectionReConnTime(DateTime tReConnTime, bool bIsDSTOn = false)
        {
            ARBSection arb;
            lock (m_lstSection)
            {
                arb = m_StandbyARBSection;
                m_StandbyARBSection = null;
            }
            if (arb != null)
            {
                arb.m_arbInfo.m_tReConnTime = tReConnTime;
                if (bIsDSTOn)
                {
                    arb.m_arbInfo.m_bIsDSTOn = true;
                }
                ARBUtil.UpdateARBToDB(arb.m_arbInfo);
            }
        }

        public void SetCurrentSectionDisconnTime(DateTime tDisConnTime)
        {
            ARBSection arb = m_CurrentARBSection;
            if (arb != null)
            {
                arb.m_arbInfo.m_tDisConnTime = tDisConnTime;
            }
        }

        public void SetARBSectionTrackID(int nTrackID)
        {
            foreach (ARBSection arb in GetSections())
            {
                arb.m_arbInfo.m_nTrackID = nTrackID;
                ARBUtil.UpdateARBToDB(arb.m_arbInfo);
            }
        }

        /// <summary>
        /// Removes each closed gap that ended before the cutoff (UTC).
        /// </summary>
        public void CheckARBRetention(DateTime tCutoff)
        {
            foreach (ARBSection arb in GetSections())
            {
                if (arb.m_arbInfo.m_tReConnTime != UNKNOWN_TIME && arb.m_arbInfo.m_tReConnTime < tCutoff)
                {
                    RemoveSection(arb);
                }
            }
        }

        public ARBSection GetARBSectionWithDisconnectTime(DateTime tDisConnTime)
        {
            lock (m_lstSection)
            {
                return m_lstSection.Find(x => ARBUtil.IsSameTime(x.m_arbInfo.m_tDisConnTime, tDisConnTime));
            }
        }

        private List<ARBSection> GetSections()
        {
            lock (m_lstSection)
            {
                return new List<ARBSection>(m_lstSection);
            }
        }
    }
}
