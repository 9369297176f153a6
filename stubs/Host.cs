// Stand-in for the host that loads the plug-in, which cannot be had here: the recorder service's
// core (CoreMan, MAN_TYPE.CORE_MAN) and the recorder that reads the cameras' own storage
// (Recorder). The core answers the DB requests at once from the DBManager stand-in; the recorder
// answers later, on another thread, as a device does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;
using DllDBMan;

namespace Host
{
    public class CoreMan : BaseMan
    {
        public Recorder m_Recorder;
        private readonly List<EventObj> m_lstEvent = new List<EventObj>();
        private readonly List<RequestObj> m_lstRequest = new List<RequestObj>();

        public CoreMan()
        {
            m_nManType = MAN_TYPE.CORE_MAN;
            m_lstInput.Add(new IManInput(this, MAN_TYPE.CORE_MAN, MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN));
            m_Recorder = new Recorder(this);
        }

        /// <summary>
        /// The events that the plug-in sent to the core, in order.
        /// </summary>
        public List<EventObj> GetEvents()
        {
            lock (m_lstEvent)
                return new List<EventObj>(m_lstEvent);
        }

        /// <summary>
        /// The requests that the plug-in sent to the core, in order.
        /// </summary>
        public List<RequestObj> GetRequests()
        {
            lock (m_lstRequest)
                return new List<RequestObj>(m_lstRequest);
        }

        /// <summary>
        /// Hands an event to the plug-in, as the core does.
        /// </summary>
        public int SendEvent(EventObj EvtObj)
        {
            return GetInputSink(MAN_TYPE.AUTO_RECOVERY_BACKUP).OnEvent(EvtObj);
        }

        public int SendResponse(RequestObj ResObj)
        {
            return GetInputSink(MAN_TYPE.AUTO_RECOVERY_BACKUP).OnResponse(ResObj);
        }

        public override int AcceptInput(IManInput Input)
        {
            IManInputSink sink = new IManInputSink(this, MAN_TYPE.CORE_MAN, Input.ManType);
            m_lstInputSink.Add(sink);
            return sink.AcceptInput(Input);
        }

        public override int Request(RequestObj ReqObj)
        {
            lock (m_lstRequest)
                m_lstRequest.Add(ReqObj);

            DBManager db = DBManager.GetInstance();
            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.DB_GET:
                    ReqObj.m_lstData.AddRange(db.GetARBList());
                    break;
                case REQ_TYPE.DB_SET:
                    db.InsertARB((ARBInfo)ReqObj.m_lstData[0]);
                    break;
                case REQ_TYPE.DB_UPDATE:
                    db.UpdateARB((ARBInfo)ReqObj.m_lstData[0]);
                    break;
                case REQ_TYPE.DB_DELETE:
                    if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.DB_ARB_DELETE_ALL)
                        db.DeleteARBAll((ARBInfo)ReqObj.m_lstData[0]);
                    else
                        db.DeleteARB((ARBInfo)ReqObj.m_lstData[0]);
                    break;
                default:
                    return m_Recorder.Request(ReqObj);
            }
            return (int)RESULT.SUCCESS;
        }

        public override int OnEvent(EventObj EvtObj)
        {
            lock (m_lstEvent)
                m_lstEvent.Add(EvtObj);
            return (int)RESULT.SUCCESS;
        }

        public override int OnResponse(RequestObj ReqObj) { return (int)RESULT.SUCCESS; }
        public override int OnMedia(MediaObj MediaObject) { return (int)RESULT.SUCCESS; }
        public override int StartService() { return (int)RESULT.SUCCESS; }
        public override int StopService() { return (int)RESULT.SUCCESS; }
        public override int PauseService() { return (int)RESULT.SUCCESS; }
        public override int ContinueService() { return (int)RESULT.SUCCESS; }
    }

    /// <summary>
    /// Holds each camera's recorded periods per track (the camera's own storage) and answers the
    /// plug-in's searches and backups from them. A camera that it holds nothing for gets no answer,
    /// as an unreachable camera would.
    /// </summary>
    public class Recorder
    {
        /// <summary>
        /// Milliseconds before an answer, and that a backup takes.
        /// </summary>
        private const int LATENCY = 50;
        public int m_nBackupTime = 0;

        private readonly CoreMan m_Core;
        private readonly Dictionary<uint, Dictionary<uint, List<RecordTime>>> m_dicFootage = new Dictionary<uint, Dictionary<uint, List<RecordTime>>>();
        private readonly Dictionary<uint, Camera> m_dicBackup = new Dictionary<uint, Camera>();
        private readonly List<Camera> m_lstCopied = new List<Camera>();

        public Recorder(CoreMan core)
        {
            m_Core = core;
        }

        public void AddFootage(uint nUID, uint nTrackID, DateTime tStart, DateTime tEnd)
        {
            lock (m_dicFootage)
            {
                if (!m_dicFootage.ContainsKey(nUID))
                    m_dicFootage[nUID] = new Dictionary<uint, List<RecordTime>>();
                if (!m_dicFootage[nUID].ContainsKey(nTrackID))
                    m_dicFootage[nUID][nTrackID] = new List<RecordTime>();
                m_dicFootage[nUID][nTrackID].Add(new RecordTime { m_tStart = tStart, m_tEnd = tEnd });
            }
        }

        /// <summary>
        /// The backups done, each a copy of the camera that was asked, its track and its range in
        /// m_AutoRecoveryBackup.
        /// </summary>
        public List<Camera> GetCopied()
        {
            lock (m_lstCopied)
                return new List<Camera>(m_lstCopied);
        }

        public int Request(RequestObj ReqObj)
        {
            Unit unit = ReqObj.m_lstData[0] as Unit;
            OverlapTrack track = ReqObj.m_lstData[0] as OverlapTrack;
            SearchTime search = ReqObj.m_lstData[0] as SearchTime;
            uint nUID = unit != null ? unit.m_nUID : track != null ? track.m_nUID : search.m_nUID;

            Dictionary<uint, List<RecordTime>> storage;
            lock (m_dicFootage)
            {
                if (!m_dicFootage.TryGetValue(nUID, out storage))
                    return (int)RESULT.SUCCESS;
                storage = storage.ToDictionary(x => x.Key, x => new List<RecordTime>(x.Value));
            }

            Camera camera = new Camera();
            if (unit is Camera)
                camera.CopyData((Camera)unit);

            switch (ReqObj.m_nCommand)
            {
                case REQ_TYPE.MEDIA_MAN:
                    Answer(LATENCY, () => m_Core.SendResponse(Response(REQ_TYPE.MEDIA_MAN, camera, storage.Count)));
                    break;

                case REQ_TYPE.TRACK_REQUEST:
                    OverlapTrack overlap = new OverlapTrack { m_nUID = nUID };
                    overlap.m_lstTrackID = storage.Where(x => Inside(x.Value, track.m_tStart, track.m_tEnd).Count > 0).Select(x => x.Key).ToList();
                    Answer(LATENCY, () => m_Core.SendResponse(Response(REQ_TYPE.GET_OVERLAP_TRACK, overlap, 0)));
                    break;

                case REQ_TYPE.SEARCH_TIME:
                    SearchTime timeline = new SearchTime { m_nUID = nUID, m_nTrackID = search.m_nTrackID };
                    List<RecordTime> periods;
                    if (storage.TryGetValue((uint)search.m_nTrackID, out periods))
                        timeline.m_lstRecordTime = Inside(periods, search.m_tStart, search.m_tEnd);
                    Answer(LATENCY, () => m_Core.SendResponse(Response(REQ_TYPE.GET_TIMELINE_EXT, timeline, 0)));
                    break;

                case REQ_TYPE.AUTO_RECOVERY_BACKUP:
                    lock (m_dicBackup)
                        m_dicBackup[nUID] = camera;
                    Answer(LATENCY, () => m_Core.SendResponse(Response(REQ_TYPE.AUTO_RECOVERY_BACKUP, camera, 0)));
                    Answer(2 * LATENCY + m_nBackupTime, () => Backup(camera, storage));
                    break;

                case REQ_TYPE.AUTO_RECOVERY_BACKUP_STOP:
                    Camera last;
                    lock (m_dicBackup)
                    {
                        m_dicBackup.TryGetValue(nUID, out last);
                        m_dicBackup.Remove(nUID);
                    }
                    RecordChanged stopped = new RecordChanged { m_nUID = nUID };
                    if (last != null)
                        stopped.m_tStartRecordTime = ToTimeT(last.m_AutoRecoveryBackup.m_tStartTime);
                    Answer(LATENCY, () => m_Core.SendEvent(Event(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_STOP, nUID, stopped)));
                    break;
            }
            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Copies the asked range where the track has footage in it; a backup that was stopped in
        /// the meantime is dropped.
        /// </summary>
        private void Backup(Camera camera, Dictionary<uint, List<RecordTime>> storage)
        {
            AutoRecoveryBackup arb = camera.m_AutoRecoveryBackup;
            lock (m_dicBackup)
            {
                Camera pending;
                if (!m_dicBackup.TryGetValue(camera.m_nUID, out pending) || pending != camera)
                    return;
                m_dicBackup.Remove(camera.m_nUID);
            }

            List<RecordTime> periods;
            if (storage.TryGetValue(arb.m_nCameraTrackID, out periods) && Inside(periods, arb.m_tStartTime, arb.m_tEndTime).Count > 0)
            {
                lock (m_lstCopied)
                    m_lstCopied.Add(camera);
                m_Core.SendEvent(Event(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_SUCCESS, camera.m_nUID, camera));
            }
            else
            {
                m_Core.SendEvent(Event(EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL, camera.m_nUID, new RecordChanged { m_nUID = camera.m_nUID }));
            }
        }

        private static List<RecordTime> Inside(List<RecordTime> periods, DateTime tStart, DateTime tEnd)
        {
            return periods.Where(x => x.m_tStart < tEnd && x.m_tEnd > tStart)
                .Select(x => new RecordTime { m_tStart = x.m_tStart > tStart ? x.m_tStart : tStart, m_tEnd = x.m_tEnd < tEnd ? x.m_tEnd : tEnd })
                .ToList();
        }

        private static long ToTimeT(DateTime dt)
        {
            return (long)(dt.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
        }

        private static RequestObj Response(REQ_TYPE nCommand, BaseObj data, int nParam2)
        {
            RequestObj res = new RequestObj { m_nCommand = nCommand, m_nResCode = RES_CODE.NOERROR, m_nParam2 = nParam2 };
            if (nCommand == REQ_TYPE.MEDIA_MAN)
                res.m_nSubCommand = SUB_REQ_TYPE.GET_MAX_OVERLAP_TRACKNUM;
            res.m_lstData.Add(data);
            return res;
        }

        private static EventObj Event(EVENT_TYPE nCommand, uint nUID, BaseObj data)
        {
            EventObj evt = new EventObj { m_nCommand = nCommand, m_nUID = nUID, m_tEvent = DateTime.Now };
            evt.m_lstData.Add(data);
            return evt;
        }

        private static void Answer(int nDelay, Action answer)
        {
            Task.Run(async () =>
            {
                await Task.Delay(nDelay);
                try
                {
                    answer();
                }
                catch (Exception ex)
                {
                    NVRUtil.OutputDebugString("[Recorder] answer failed: " + ex);
                }
            });
        }
    }
}
