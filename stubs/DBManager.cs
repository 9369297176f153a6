// Stand-in for the database manager (DllDBMan), which cannot be had here: the ARB table, kept in
// memory. It stores copies of the rows, so a caller's object is never shared with the table.
using System.Collections.Generic;
using CommonLib.Units;

namespace DllDBMan
{
    public class DBManager
    {
        private static readonly DBManager m_DBManager = new DBManager();
        private readonly List<ARBInfo> m_lstARB = new List<ARBInfo>();
        private int m_nLastID;

        public static DBManager GetInstance()
        {
            return m_DBManager;
        }

        /// <summary>
        /// Stores the row under the next ID, which is written back into the caller's ARBInfo.
        /// </summary>
        public void InsertARB(ARBInfo arbInfo)
        {
            lock (m_lstARB)
            {
                arbInfo.m_nID = ++m_nLastID;
                m_lstARB.Add((ARBInfo)arbInfo.Clone());
            }
        }

        public void UpdateARB(ARBInfo arbInfo)
        {
            lock (m_lstARB)
            {
                int nIndex = m_lstARB.FindIndex(x => x.m_nID == arbInfo.m_nID);
                if (nIndex >= 0)
                    m_lstARB[nIndex] = (ARBInfo)arbInfo.Clone();
            }
        }

        public void DeleteARB(ARBInfo arbInfo)
        {
            lock (m_lstARB)
                m_lstARB.RemoveAll(x => x.m_nID == arbInfo.m_nID);
        }

        /// <summary>
        /// Deletes every row of the camera with arbInfo's m_nUID.
        /// </summary>
        public void DeleteARBAll(ARBInfo arbInfo)
        {
            lock (m_lstARB)
                m_lstARB.RemoveAll(x => x.m_nUID == arbInfo.m_nUID);
        }

        public List<ARBInfo> GetARBList()
        {
            lock (m_lstARB)
                return m_lstARB.ConvertAll(x => (ARBInfo)x.Clone());
        }
    }
}
