/*
 * Tracks recording gaps per camera for a single shared manager instance, stores them through
 * CORE_MAN database requests, and drives each camera's request thread to recover the missing
 * recording. Device connect and disconnect events for plugin-type devices open and close gap
 * sections. Closing a section splits it in two when a daylight-saving change falls inside it.
 * Responses and backup events go through OnResponse and OnEvent to the matching ARBCamera in
 * m_lstARBCamera. A one-second timer watches for steps that wait too long, and a one-minute timer
 * hands a retention cutoff to each camera. StartService reloads saved gaps from the database, and
 * the camera list is read both by timer threads and by event and response callbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using CommonLib;
using CommonLib.IManager;
using CommonLib.Units;
using System.Threading;
using System.Timers;
using CommonLib.Control;
using MSLib;

namespace DllAutoRecoveryBackupMan
{
    public partial class AutoRecoveryBackupCenter : CommonLib.IManager.BaseMan
    {
        #region Object

        //const-----------------------------------------------
        private const int SECOND = 1000;


        //static-----------------------------------------------
        private static AutoRecoveryBackupCenter m_AutoRecoveryBackupCenter;
        /// <summary>
        /// Static, but created by the private constructor that the static constructor runs.
        /// StartService and StopService pass through to it.
        /// </summary>
        private static SystemControl m_sysCtrl;

        #endregion

        //private-----------------------------------------------
        private CommonLib.IManager.IManInputSink m_AutoRecoveryBackupManInputSink;
        /// <summary>
        /// Added to the base input list in the constructor. The database and media requests below
        /// fetch the CORE_MAN input through base.GetInput rather than this field.
        /// </summary>
        private CommonLib.IManager.IManInput m_AutoRecoveryBackupManInput;

        /// <summary>
        /// Read-only views of settings that GetIniData loads. The retention period has no accessor
        /// and is read only inside this class.
        /// </summary>
        public int nCameraSearchDelay { get { return m_nCameraSearchDelay; } }
        public int nMinBackupTime { get { return m_nMinBackupTime; } }
        public int nPreBackupTime { get { return m_nPreBackupTime; } }
        public int nPostBackupTime { get { return m_nPostBackupTime; } }
        /// <summary>
        /// These start at the DEF_ARB defaults and are overwritten by GetIniData in the
        /// constructor. As this class uses them, the retention period is in hours and the camera
        /// search delay and pre-backup time are in seconds.
        /// </summary>
        private int m_nMinBackupTime = DEF_ARB.MINIMUM_BACKUP_TIME;
        private int m_nCameraSearchDelay = DEF_ARB.CAMERA_SEARCH_DELAY;
        private int m_nDataRetentionPeriod = DEF_ARB.DATA_RETENTION_PERIOD;
        private int m_nPreBackupTime = DEF_ARB.PRE_BACKUP_TIME;
        private int m_nPostBackupTime = DEF_ARB.POST_BACKUP_TIME;
        /// <summary>
        /// Guard flag for OnOverWaitCheck: 0 means idle and 1 means a pass is running. It is
        /// claimed with Interlocked.Exchange and released with a plain write.
        /// </summary>
        private int m_nCheckOverwrite = 0;
        /// <summary>
        /// Ticks every SECOND milliseconds, so once a second, and runs OnOverWaitCheck on a
        /// thread-pool thread.
        /// </summary>
        private System.Timers.Timer m_OverWaitCheckTimer;
        /// <summary>
        /// Ticks every 60 seconds and runs OnARBRetentionCheck. Unlike the one-second check, it has
        /// no guard flag.
        /// </summary>
        private System.Timers.Timer m_ARBRetentionCheckTimer;
        /// <summary>
        /// Holds one entry per camera UID, because every path that adds an entry first calls
        /// GetARBCamera and adds only when that returns null.
        /// </summary>
        private List<ARBCamera> m_lstARBCamera = new List<ARBCamera>();

        //------------------------------------------------------------
        static AutoRecoveryBackupCenter()
        {
            // The static constructor runs once, before the first use of the class. If building the
            // instance throws, the error is only logged and GetInstance returns null from then on.
            try
            {
                NVRUtil.OutputDebugString("9-[Constructor] AutoRecoveryBackupCenter");
                m_AutoRecoveryBackupCenter = new AutoRecoveryBackupCenter();
            }
            catch (Exception e)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, null, String.Format("### DllAutoRecoveryBackupMan::AutoRecoveryBackupCenter [{0}] ###\n", e.Message));
            }
        }
        /// <summary>
        /// Builds the manager. Both timers start at the end of this constructor, so they tick
        /// before StartService; until cameras are added the list is empty and each tick does
        /// nothing.
        /// </summary>
        private AutoRecoveryBackupCenter()
        {
            m_nManType = MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN;

            //create Control
            m_sysCtrl = new SystemControl();

            //create input/output

            m_AutoRecoveryBackupManInput = new AutoRecoveryBackupInput(this, MAN_TYPE.CORE_MAN);

            // The CORE_MAN input must be in the base list before StartService, because
            // AddARBfromDB and the DB helpers fetch it from there.
            m_lstInput.Add(m_AutoRecoveryBackupManInput);
            // Settings are read before the timers start, so the first retention tick already uses
            // the configured period.
            GetIniData();
            m_OverWaitCheckTimer = new System.Timers.Timer(SECOND);
            m_OverWaitCheckTimer.Elapsed += OnOverWaitCheck;
            m_OverWaitCheckTimer.Enabled = true;
            
            m_ARBRetentionCheckTimer = new System.Timers.Timer(SECOND * 60);
            m_ARBRetentionCheckTimer.Elapsed += OnARBRetentionCheck;
            m_ARBRetentionCheckTimer.Enabled = true;
        }

        //------------------------------------------------------------
        public static AutoRecoveryBackupCenter GetInstance()
        {
            // Returns the instance made by the static constructor, or null if its construction
            // failed.
            return m_AutoRecoveryBackupCenter;
        }
        public void Release()
        {

        }

        /// <summary>
        /// Starts SystemControl first, then rebuilds the camera list and its sections from the rows
        /// saved in the database.
        /// </summary>
        public override int StartService()
        {
            NVRUtil.OutputDebugString("9-[Start Service] AutoRecoveryBackupCenter");

            // SystemControl is static and shared, and is started before any saved gap is loaded.
            m_sysCtrl.StartService();

            // Runs a database request through the CORE_MAN input, which is registered in the
            // constructor.
            AddARBfromDB();    
            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Stops only SystemControl; the timers and the camera list are left as they are.
        /// </summary>
        public override int StopService()
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.INFO, this, String.Format("[Stop Service - Start]"));

            m_sysCtrl.StopService();

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.INFO, this, String.Format("[Stop Service - End]"));

            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Pause does nothing and always reports success.
        /// </summary>
        public override int PauseService()
        {
            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Continue does nothing and always reports success.
        /// </summary>
        public override int ContinueService()
        {
            return (int)RESULT.SUCCESS;
        }


        /// <summary>
        /// Reads five integer settings from the common section of the ini store. Each one keeps its
        /// DEF_ARB default when the value is missing or does not parse.
        /// </summary>
        private void GetIniData()
        {
            string str;

            str = MSInfo.MSInfoManager.IniReadValue(MSInfo.MSInfoManager.CommonSession, "ARBRetentionPeriod");
            // TryParse writes 0 to the field when it fails, so the default has to be assigned
            // again. For example, ARBRetentionPeriod set to "abc" would otherwise leave a
            // retention of 0 hours. A value that parses, even a negative one, is kept as read.
            if (false == Int32.TryParse(str, out m_nDataRetentionPeriod))
                m_nDataRetentionPeriod = DEF_ARB.DATA_RETENTION_PERIOD;            

            str = MSInfo.MSInfoManager.IniReadValue(MSInfo.MSInfoManager.CommonSession, "ARBMinimumBackup");
            if (false == Int32.TryParse(str, out m_nMinBackupTime))
                m_nMinBackupTime = DEF_ARB.MINIMUM_BACKUP_TIME;

            str = MSInfo.MSInfoManager.IniReadValue(MSInfo.MSInfoManager.CommonSession, "ARBCameraSearchDelay");
            if (false == Int32.TryParse(str, out m_nCameraSearchDelay))
                m_nCameraSearchDelay = DEF_ARB.CAMERA_SEARCH_DELAY;

            str = MSInfo.MSInfoManager.IniReadValue(MSInfo.MSInfoManager.CommonSession, "ARBPreBackup");
            if (false == Int32.TryParse(str, out m_nPreBackupTime))
                m_nPreBackupTime = DEF_ARB.PRE_BACKUP_TIME;

            str = MSInfo.MSInfoManager.IniReadValue(MSInfo.MSInfoManager.CommonSession, "ARBPostBackup");
            if (false == Int32.TryParse(str, out m_nPostBackupTime))
                m_nPostBackupTime = DEF_ARB.POST_BACKUP_TIME;
        }

        /// <summary>
        /// Runs on a thread-pool thread. m_nCheckOverwrite, tested and set in one step, skips a tick
        /// while the previous one is still running, so a slow pass is never entered twice.
        /// </summary>
        private void OnOverWaitCheck(object source, ElapsedEventArgs e)
        {
            if (Interlocked.Exchange(ref m_nCheckOverwrite, 1) == 0)
            {
                try
                {
                    // Count is read on every pass of the loop, so the bound follows the list if it
                    // shrinks or grows during the pass.
                    for (int i = 0; i < m_lstARBCamera.Count; i++)
                    {
                        ARBCamera arbCam = m_lstARBCamera[i];
                        // Only connected cameras that have a current section and are in START
                        // status are checked. GetARBCameraOfResponse sets STOP for steps other
                        // than backup, which takes those cameras out of this watch.
                        if (arbCam.m_bConnect == false ||
                            arbCam.m_CurrentARBSection == null ||
                            arbCam.m_nProgressStatus != ARB_STATUS.START)
                            continue;

                        // The three step checks are separate ifs, not else-ifs. After
                        // NextARBSection moves on, the following check reads the step of whatever
                        // section is now current.
                        if (arbCam.m_CurrentARBSection.m_nReqStep == REQ_STEP.REQ_OVERLAP_TRACK)
                        {
                            // When the camera reports that its overlap-track wait has run over, it
                            // moves on to its next section.
                            if (arbCam.isOverWaitTimeOverlapTrack())
                            {
                                //next ARB Camera
                                arbCam.NextARBSection();
                            }
                        }
                        if (arbCam.m_CurrentARBSection.m_nReqStep == REQ_STEP.REQ_TIMELINE)
                        {
                            // Same handling for the timeline step: an overrun wait moves the
                            // camera to its next section.
                            if (arbCam.isOverWaitTimeTimeline())
                            {
                                //next ARB Camera
                                arbCam.NextARBSection();
                            }
                        }
                        if (arbCam.m_CurrentARBSection.m_nReqStep == REQ_STEP.REQ_BACKUP)
                        {
                            // An overrun backup is not skipped. A stop request is sent once, and
                            // m_bBackupStop keeps later ticks from sending it again.
                            if (arbCam.isOverWaitTimeBackup())
                            {
                                if (false == arbCam.m_bBackupStop)
                                {
                                    //send backup stop
                                    arbCam.ReqBackupStop();
                                    arbCam.m_bBackupStop = true;
                                    // The handle is reset after the stop request, so anything
                                    // waiting on it blocks until EventBackupStop sets it when the
                                    // stop event arrives with record data.
                                    arbCam.WaitBackupStop.Reset();
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // An exception ends the pass for the remaining cameras. The next tick starts
                    // over from the first camera.
                    NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, this, "-----[ARB] [OnOverWaitCheck] EXCEPTION - " + ex.ToString());
                }

                // This runs after the catch, so the guard is released even when the pass throws. A
                // plain write is enough, because only the tick that won the exchange gets here.
                m_nCheckOverwrite = 0;
            }
        }

        /// <summary>
        /// Every minute, works out the oldest time to keep and passes it, in UTC, to each camera's
        /// section manager.
        /// </summary>
        private void OnARBRetentionCheck(object source, ElapsedEventArgs e)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this, "-----[ARB] [OnARBRetentionCheck] Check Start");
            try
            {
                // Cutoff = local now minus the retention hours minus the search-delay seconds. For
                // example, with 24 hours and 60 seconds at 10:00:00 local, it is 09:59:00 local
                // the day before, then converted to UTC. GetStTime uses the same formula.
                DateTime dt = DateTime.Now.AddHours(-m_nDataRetentionPeriod);
                dt = dt.AddSeconds(-m_nCameraSearchDelay);
                DateTime dtCutoff = dt.ToUniversalTime();

                // A foreach over the list throws if the list changes during the loop. The catch
                // below then ends this check until the next minute.
                foreach (ARBCamera cam in m_lstARBCamera)
                {
                    cam.m_ARBSectionMan.CheckARBRetention(dtCutoff);
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, this, "-----[ARB] [OnARBRetentionCheck] EXCEPTION - " + ex.ToString());
            }
        }
        /// <summary>
        /// Only a CORE_MAN input is accepted. Each such call creates a new sink, adds it to the
        /// base sink list, replaces the field, and then hands the input to the sink. Any other type
        /// returns FAILED and registers nothing.
        /// </summary>
        public override int AcceptInput(CommonLib.IManager.IManInput Input)
        {
            MAN_TYPE manType = Input.ManType;
            switch (manType)
            {
                case MAN_TYPE.CORE_MAN:
                    m_AutoRecoveryBackupManInputSink = new IAutoRecoveryBackupInputSink(this, Input.ManType);
                    m_lstInputSink.Add(m_AutoRecoveryBackupManInputSink);
                    m_AutoRecoveryBackupManInputSink.AcceptInput(Input);
                    break;
                default:
                    return (int)RESULT.FAILED;
            }
            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Reports to CORE_MAN that recovery has begun for a camera. EventDeviceConnect calls it
        /// just before the first section's request thread starts.
        /// </summary>
        public void NotifyEventARBBegin(uint nUID)
        {
            EventObj Evt = new EventObj();
            Evt.m_nCommand = EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_BEGIN;                        
            Evt.m_nUID = nUID;
            // The "ARB_MAN" tag marks events this manager sends. OnEvent checks it on failure
            // events coming back in.
            Evt.m_strLogMsg = "ARB_MAN";

            IManInputSink pInput = base.GetInputSink(MAN_TYPE.CORE_MAN);
            pInput.OnEvent(Evt);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] [ALL_AUTO_RECOVERY_BACKUP_BEGIN] CAMERA UID [{0}] ", nUID.ToString()));
        }

        /// <summary>
        /// Counterpart of NotifyEventARBBegin, sent through the same CORE_MAN sink with the end
        /// command.
        /// </summary>
        public void NotifyEventARBEnd(uint nUID)
        {
            EventObj Evt = new EventObj();
            Evt.m_nCommand = EVENT_TYPE.EV_NOTIFY_AUTO_RECOVERY_BACKUP_END;
            Evt.m_nUID = nUID;
            Evt.m_strLogMsg = "ARB_MAN";

            IManInputSink pInput = base.GetInputSink(MAN_TYPE.CORE_MAN);
            pInput.OnEvent(Evt);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] [ALL_AUTO_RECOVERY_BACKUP_END] CAMERA UID [{0}] ", nUID.ToString()));

        }
        /// <summary>
        /// Sends a failure event with code AUTO_RECOVERY_NONE. ErrorEx calls it before advancing to
        /// the next section.
        /// </summary>
        public void NotifyEventBackupFail(uint nUID)
        {
            EventObj Evt = new EventObj();
            Evt.m_nCommand = EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL;
            Evt.m_nParam = (int)AUTO_RECOVERY_BACKUP_FAIL_CODE.AUTO_RECOVERY_NONE;
            Evt.m_nUID = nUID;            
            Evt.m_strLogMsg = "ARB_MAN";

            IManInputSink pInput = base.GetInputSink(MAN_TYPE.CORE_MAN);
            pInput.OnEvent(Evt);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] [AUTO_RECOVERY_BACKUP_FAIL] [AUTO_RECOVERY_NONE] CAMERA UID [{0}] ",
                nUID.ToString()));
        }
        /// <summary>
        /// Same failure event as NotifyEventBackupFail, but with code
        /// AUTO_RECOVERY_FAILED_NO_BACKUP_DATA in m_nParam.
        /// </summary>
        public void NotifyEventNoBackupData(uint nUID)
        {
            EventObj Evt = new EventObj();
            Evt.m_nCommand = EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL;
            Evt.m_nParam = (int)AUTO_RECOVERY_BACKUP_FAIL_CODE.AUTO_RECOVERY_FAILED_NO_BACKUP_DATA;
            Evt.m_nUID = nUID;
            Evt.m_strLogMsg = "ARB_MAN";

            IManInputSink pInput = base.GetInputSink(MAN_TYPE.CORE_MAN);
            pInput.OnEvent(Evt);

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] [AUTO_RECOVERY_BACKUP_FAIL] [AUTO_RECOVERY_FAILED_NO_BACKUP_DATA] CAMERA UID [{0}] ",
                nUID.ToString()));
        }

        /// <summary>
        /// Loads every saved gap with a DB_GET request and groups the rows by camera UID. The first
        /// row for a UID creates an ARBCamera from a Camera built out of that row, and every row,
        /// the first included, becomes a section on that camera. If the request fails, no rows are
        /// read and the list stays as it was.
        /// </summary>
        private void AddARBfromDB()
        {
            List<ARBInfo> lstInfo = new List<ARBInfo>();
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.DB_GET;
            reqObj.m_nSeqID = base.GetNextSeqID();


            // The request is answered synchronously: the rows are read from reqObj.m_lstData right
            // after Request returns success.
            if ((int)RESULT.SUCCESS == Input.Request(reqObj))
            {
                for (int i = 0; i < reqObj.m_lstData.Count; i++)
                {
                    // A direct cast, so a returned item that is not an ARBInfo throws. There is no
                    // catch here, so the exception reaches StartService.
                    ARBInfo arbInfo = (ARBInfo)reqObj.m_lstData[i];                   
                    lstInfo.Add(arbInfo);
                }
               
            }
            for (int i = 0; i < lstInfo.Count; i++)
            {
                uint uid = lstInfo[i].m_nUID;
                // Rows for a UID already in the list, from an earlier row or an earlier event,
                // reuse that camera instead of creating a second one.
                ARBCamera arbCam = GetARBCamera(uid);
                if (arbCam == null)
                {
                    // Only the first row for a UID fills this Camera. Its disconnect time becomes
                    // the start time and its reconnect time the end time, and the other fields are
                    // copied as they are named.
                    Camera cam = new Camera();                    
                    cam.m_nUID = lstInfo[i].m_nUID;
                    cam.m_nParentPID = lstInfo[i].m_nOID;
                    cam.m_AutoRecoveryBackup.m_tEndTime = lstInfo[i].m_tReConnTime;
                    cam.m_AutoRecoveryBackup.m_tStartTime = lstInfo[i].m_tDisConnTime;
                    cam.m_AutoRecoveryBackup.m_nUID = lstInfo[i].m_nUID;
                    cam.m_AutoRecoveryBackup.m_nTryTimelineCount = lstInfo[i].m_nCameraStatus;
                    cam.m_AutoRecoveryBackup.m_nESBVideoSourceUID = lstInfo[i].m_nVideoSourceUID;
                    cam.m_AutoRecoveryBackup.m_nTrackID = lstInfo[i].m_nTrackID;
                    // The singleton field is passed by reference so the camera can call back into
                    // this manager.
                    arbCam = new ARBCamera(cam, ref m_AutoRecoveryBackupCenter);
                    m_lstARBCamera.Add(arbCam);
                }
                // Every row becomes a section, added in the order the database returned the rows.
                arbCam.AddARBSection(new ARBSection(lstInfo[i]));
            }
                
        }
        /// <summary>
        /// Saves a new gap row with DB_SET and maps the request result to RET_TYPE.
        /// EventDeviceDisConnect copies arbInfo.m_nID into the standby section right after this
        /// call, whatever the result.
        /// </summary>
        public RET_TYPE InsertARBToDB(ARBInfo arbInfo)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this, "-----[ARB] [InsertDisconnectToDB]");
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.DB_SET;
            reqObj.m_nSeqID = base.GetNextSeqID();
            // The same ARBInfo object is sent, not a copy made here, so changes the request makes
            // to it are seen by the caller.
            reqObj.m_lstData.Add(arbInfo);

            if ((int)RESULT.SUCCESS != Input.Request(reqObj))
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this, "-----[ARB] [InsertDisconnectToDB] [FAILED]");
                return RET_TYPE.RET_FAIL;
            }
            return RET_TYPE.RET_SUCCESS;
        }
        /// <summary>
        /// Writes changed section fields, such as a moved disconnect time from EventBackupStop,
        /// with DB_UPDATE. Failure is logged and returned as RET_FAIL.
        /// </summary>
        public RET_TYPE UpdateARBToDB(ARBInfo arbInfo)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this, "-----[ARB] [UpdateConnectToDB]");
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.DB_UPDATE;
            reqObj.m_nSeqID = base.GetNextSeqID();
            reqObj.m_lstData.Add(arbInfo);

            if ((int)RESULT.SUCCESS != Input.Request(reqObj))
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this, "-----[ARB] [UpdateConnectToDB] [FAILED]");
                return RET_TYPE.RET_FAIL;
            }
            return RET_TYPE.RET_SUCCESS;
        }
        /// <summary>
        /// Deletes one gap row with DB_DELETE and sub-command DB_ARB_DELETE. Unlike insert and
        /// update, it writes no log.
        /// </summary>
        public RET_TYPE DeleteARBFromDB(ARBInfo arbInfo)
        {
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.DB_DELETE;
            reqObj.m_nSubCommand = SUB_REQ_TYPE.DB_ARB_DELETE;
            reqObj.m_nSeqID = base.GetNextSeqID();
            reqObj.m_lstData.Add(arbInfo);

            if ((int)RESULT.SUCCESS != Input.Request(reqObj))
            {
                return RET_TYPE.RET_FAIL;
            }
            return RET_TYPE.RET_SUCCESS;
        }
        /// <summary>
        /// Deletes every saved gap of a camera. The request carries an ARBInfo with only the camera
        /// UID set, and sub-command DB_ARB_DELETE_ALL selects all rows.
        /// </summary>
        public RET_TYPE DeleteARBAllFromDB(Camera camera)
        {
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nCommand = REQ_TYPE.DB_DELETE;
            reqObj.m_nSubCommand = SUB_REQ_TYPE.DB_ARB_DELETE_ALL;
            reqObj.m_nSeqID = base.GetNextSeqID();

            ARBInfo arbInfo = new ARBInfo();
            arbInfo.m_nUID = camera.m_nUID;
            reqObj.m_lstData.Add(arbInfo);

            if ((int)RESULT.SUCCESS != Input.Request(reqObj))
            {
                return RET_TYPE.RET_FAIL;
            }
            return RET_TYPE.RET_SUCCESS;
        }

        // -------------------------------------------------------------
        // Lists Controller

        public ARBCamera GetARBCamera(uint UID)
        {
            // Linear search by UID that first removes null entries from the list, so a lookup also
            // changes the list. It returns the first match, or null when nothing matches or an
            // exception is caught.
            try
            {
                m_lstARBCamera.RemoveAll(x => x == null);
                for (int i = 0; i < m_lstARBCamera.Count; i++)
                {
                    ARBCamera arbCam = m_lstARBCamera[i];
                    if (arbCam.m_camera.m_nUID == UID)
                    {
                        return arbCam;
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, this, "-----[ARB] [GetARBCamera] EXCEPTION - " + ex.ToString());
            }
            return null;
        }

        /// <summary>
        /// Removes only the first entry with this UID and stops. An unknown UID leaves the list
        /// unchanged and raises nothing.
        /// </summary>
        public void RemoveARBCamera(uint UID)
        {
            try
            {
                for (int i = 0; i < m_lstARBCamera.Count; i++)
                {
                    ARBCamera arbCam = m_lstARBCamera[i];
                    if (arbCam.m_camera.m_nUID == UID)
                    {
                        m_lstARBCamera.RemoveAt(i);
                        break;
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, this, "-----[ARB] [RemoveARBCamera] EXCEPTION - " + ex.ToString());
            }
        }


        // -------------------------------------------------------------
        public void SetStep(ARBCamera arbCam, REQ_STEP step)
        {
            // Does nothing when the camera has no current section. Otherwise it sets the step and
            // then starts the request thread again, so the new step is acted on.
            if (arbCam.m_CurrentARBSection != null)
            {
                arbCam.m_CurrentARBSection.SetStep(step);
                arbCam.StartRequestThread();
            }
        }
        private void NextStep(ARBCamera arbCam)
        {
            if (arbCam.m_CurrentARBSection != null)
            {
                arbCam.m_CurrentARBSection.SetNextStep();
                arbCam.StartRequestThread();
            }
        }
        /// <summary>
        /// Looks the camera up by UID and tells it to move to its next section. bRemove is passed
        /// through, and an unknown UID is ignored.
        /// </summary>
        public void NextARBSection(uint UID, bool bRemove = false)
        {
           ARBCamera arbCam = GetARBCamera(UID);
            if (arbCam != null)
            {
                arbCam.NextARBSection(bRemove);
            }
        }
        /// <summary>
        /// Starts the request thread again with a delay of nSleepTime, but only for a known camera
        /// that still has a current section.
        /// </summary>
        public void RetryStep(uint UID, int nSleepTime)
        {
            ARBCamera arbCam = GetARBCamera(UID);
            if (arbCam != null)
            {
                if (arbCam.m_CurrentARBSection != null)
                {
                    arbCam.StartRequestThread(nSleepTime);
                }
            }
        }
        

        // -------------------------------------------------------------
        // responses
        private ARBCamera GetARBCameraOfResponse(UInt32 UID)
        {
            // Finds the camera a response belongs to. For a step other than backup, it also sets
            // the status to STOP before the caller has checked the result code.
            ARBCamera arbCam = GetARBCamera(UID);
            // A camera with no current gap has nothing that the response answers, so it is dropped.
            if (arbCam != null && arbCam.m_CurrentARBSection == null)
            {
                arbCam = null;
            }

            if (arbCam != null)
            {
                // A response during the overlap-track or timeline step ends that request round, so
                // STOP lets EventDeviceUpdate or EventRecordChanged start the thread again. During
                // backup the status stays START, so the one-second check keeps watching the backup
                // time.
                if (arbCam.m_CurrentARBSection.m_nReqStep != REQ_STEP.REQ_BACKUP)
                {
                    arbCam.m_nProgressStatus = ARB_STATUS.STOP;
                }
            }
            else
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                               string.Format("-----[ARB] [RESPONSE] CAMERA UID [{0}] - No ARB Camera", UID.ToString()));                
            }
            return arbCam;
        }
        /// <summary>
        /// Only logs a successful backup response. The arbCam argument is replaced by a fresh
        /// lookup of the UID in the first data item, and no camera state changes here.
        /// </summary>
        private void ResponseBackup(ARBCamera arbCam, RequestObj reqObj)
        {
            Camera camera = null;
            if (reqObj.m_lstData.Count > 0)
            {
                camera = (Camera)reqObj.m_lstData[0];
            }
            if (camera != null)
            {
                arbCam = GetARBCamera(camera.m_nUID);
                if (arbCam != null)
                {
                    NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                       string.Format("-----[ARB] [RESPONSE] [AUTO_RECOVERY_BACKUP] CAMERA UID [{0}] NOERR ", camera.m_nUID.ToString()));
                }
            }
        }

        /// <summary>
        /// Handles the reply to ReqMaxOverlapTrack. The first data item must be exactly a Camera,
        /// because GetType is compared and a subclass is rejected. The track ID comes from
        /// m_nParam2.
        /// </summary>
        private void ResponseGetMaxOverlapTrack(RequestObj reqObj)
        {
            if (reqObj.m_lstData.Count == 0 || reqObj.m_lstData[0].GetType() != typeof(Camera))
            {
                return;
            }
            try
            {
                foreach (ARBCamera cam in m_lstARBCamera)
                {
                    if (cam.m_camera.m_nUID == ((Camera)reqObj.m_lstData[0]).m_nUID)
                    {
                        // The track ID is stored only while the camera has recovery enabled.
                        // Because UIDs are unique in the list, at most one camera is updated.
                        if (cam.m_bAutoRecoveryBackup)
                        {
                            int nOverlapTrackID = reqObj.m_nParam2;
                            cam.m_ARBSectionMan.SetARBSectionTrackID(nOverlapTrackID);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.ERROR, this, "-----[ARB] [ResponseGetMaxOverlapTrack] EXCEPTION - " + ex.ToString());
            }
        }

        /// <summary>
        /// Reports the failure first and then moves on. The failure event comes back through
        /// OnEvent tagged "ARB_MAN" and is not handled a second time.
        /// </summary>
        private void ErrorEx(uint UID, bool bRemove = false)
        {
            NotifyEventBackupFail(UID);
            NextARBSection(UID, bRemove);
        }

        /// <summary>
        /// Sends each response to its handler by command and always returns success. A null
        /// response, or one with no first data item, is ignored.
        /// </summary>
        public override int OnResponse(RequestObj ReqObj)
        {
            if (null != ReqObj)
            {
                if (ReqObj.m_lstData.Count < 1 || ReqObj.m_lstData[0] == null)
                {
                    return (int)RET_TYPE.RET_SUCCESS;
                }

                ARBCamera arbCam = null;

                switch (ReqObj.m_nCommand)
                {
                    case REQ_TYPE.GET_OVERLAP_TRACK:

                        // Each case checks the first data item's type with as and ignores
                        // responses of an unexpected type.
                        OverlapTrack track = ReqObj.m_lstData[0] as OverlapTrack;
                        if (track == null)
                        {
                            break;
                        }

                        // A UID with no camera, or a camera without a current section, makes the
                        // response count as handled with no further effect.
                        arbCam = GetARBCameraOfResponse(track.m_nUID);
                        if (arbCam == null)
                        {
                            return (int)RET_TYPE.RET_SUCCESS;
                        }

                        if (ReqObj.m_nResCode == RES_CODE.NOERROR)
                        {
                            ResponseOverlapTrack(arbCam, ReqObj);
                        }
                        else
                        {
                            // A failed overlap-track request reports the failure and moves the
                            // camera to its next section, without removing it.
                            ErrorEx(arbCam.m_camera.m_nUID);
                        }

                        break;

                    case REQ_TYPE.AUTO_RECOVERY_BACKUP:
                        
                        // A failed backup does not move to the next section. It only clears
                        // m_bBackupStart and marks the current sub-backup section as failed.
                        Camera camera = ReqObj.m_lstData[0] as Camera;
                        if (camera == null)
                        {
                            break;
                        }

                        arbCam = GetARBCameraOfResponse(camera.m_nUID);
                        if (arbCam == null)
                        {
                            return (int)RET_TYPE.RET_SUCCESS;
                        }

                        if (ReqObj.m_nResCode == RES_CODE.NOERROR)
                        {
                            ResponseBackup(arbCam, ReqObj);
                        }
                        else
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [RESPONSE] [AUTO_RECOVERY_BACKUP] [{0}][{1}]  CAMERA UID [{2}]", 
                                ReqObj.m_nResCode,
                                (AUTO_RECOVERY_BACKUP_RES_ERR_CODE)ReqObj.m_nParam,                                
                                camera.m_nUID));
                            arbCam.m_bBackupStart = false;
                            // m_CurrentARBSection is not null here, because GetARBCameraOfResponse
                            // drops cameras without a current section.
                            arbCam.m_CurrentARBSection.m_CurrentSubBackupSection.m_bBackupFail = true;
                        }
                        break;

                    case REQ_TYPE.GET_TIMELINE_EXT:

                        CommonLib.Control.SearchTime tList = ReqObj.m_lstData[0] as CommonLib.Control.SearchTime;
                        if (tList == null)
                        {
                            break;
                        }

                        arbCam = GetARBCameraOfResponse(tList.m_nUID);
                        if (arbCam == null)
                        {
                            return (int)RET_TYPE.RET_SUCCESS;
                        }
                        
                        if (ReqObj.m_nResCode == RES_CODE.NOERROR)
                        {
                            ResponseTimeline(arbCam, ReqObj);
                        }
                        else
                        {
                            // A failed timeline request is handled like a failed overlap-track
                            // request: a failure event, then the next section.
                            ErrorEx(arbCam.m_camera.m_nUID);
                        }

                        break;
                    // The reply to ReqMaxOverlapTrack does not go through GetARBCameraOfResponse,
                    // so no camera's progress status changes. Other media sub-commands are
                    // ignored.
                    case REQ_TYPE.MEDIA_MAN:
                        if (ReqObj.m_nSubCommand == SUB_REQ_TYPE.GET_MAX_OVERLAP_TRACKNUM)
                        {
                            if (ReqObj.m_nResCode == RES_CODE.NOERROR)
                            {
                                ResponseGetMaxOverlapTrack(ReqObj);
                            }
                            else
                            {
                                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                                       string.Format("-----[ARB] [RESPONSE] [GET_MAX_OVERLAP_TRACKNUM] [FAIL]"));
                            }
                        }
                        break;

                    // The stop response is only logged. The state changes for a stop happen in
                    // EventBackupStop when the stop event arrives.
                    case REQ_TYPE.AUTO_RECOVERY_BACKUP_STOP:
                        NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                            string.Format("-----[ARB] [RESPONSE] [BACKUP STOP] "));

                        break;

                    default:
                        break;
                }
            }

            return (int)RET_TYPE.RET_SUCCESS;
        }

        /// <summary>
        /// Sends each event to its handler by command and always returns success. Object update and
        /// data modify events share EventDeviceUpdate.
        /// </summary>
        public override int OnEvent(EventObj EvtObj)
        {
            if (null != EvtObj)
            {
                switch (EvtObj.m_nCommand)
                {
                    case EVENT_TYPE.EV_OBJECT_UPDATE:
                        // The bStartThread argument is passed but not read; EventDeviceUpdate
                        // decides about the thread from the camera's state.
                        EventDeviceUpdate(EvtObj, true);
                        break;

                    case EVENT_TYPE.EV_DATA_MODIFY:
                        EventDeviceUpdate(EvtObj, true);
                        break;

                    case EVENT_TYPE.EV_DATA_DELETE:
                        EventDeviceDelete(EvtObj);
                        break;

                    case EVENT_TYPE.EV_NOTIFY_DEVICE_CONNECT:
                        EventDeviceConnect(EvtObj);
                        break;
                    case EVENT_TYPE.EV_NOTIFY_DEVICE_DISCONNECT:
                        EventDeviceDisConnect(EvtObj);
                        break;

                    case EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_START:
                        EventBackupStart(EvtObj);
                        break;
                    case EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_FAIL:
                        // Failure events tagged "ARB_MAN" were sent by this manager
                        // (NotifyEventBackupFail and others) and come back here. They are skipped
                        // so they are not handled again as camera failures.
                        if (EvtObj.m_strLogMsg != "ARB_MAN")
                        {
                            EventBackupFail(EvtObj);
                        }
                        break;
                    case EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_SUCCESS:
                        EventBackupSuccess(EvtObj);
                        break;
                    case EVENT_TYPE.EV_AUTO_RECOVERY_BACKUP_STOP:
                        EventBackupStop(EvtObj);
                        break;

                    case EVENT_TYPE.EV_RECORD_CHANGED:                       
                        EventRecordChanged(EvtObj, true);
                        break;
                    case EVENT_TYPE.EV_RECORD_STOP:
                        EventRecordStop(EvtObj);
                        break;                        
                    default:
                        break;
                }
            }
            return (int)RESULT.SUCCESS;
        }

        /// <summary>
        /// Opens a gap for each plugin-type camera in the event. The disconnect time is taken in
        /// UTC, and its DST state is found by converting that UTC time to local time.
        /// </summary>
        private void EventDeviceDisConnect(EventObj EvtObj)
        {
            DateTime dt = EvtObj.m_tEvent.ToUniversalTime();
            UInt32 nDeviceProtocolType = 0;
            bool DST = TimeZoneInfo.Local.IsDaylightSavingTime(dt);
            
            // Order in the unit list matters. A DEVICE unit sets the protocol type for the CAMERA
            // units that follow it, so a camera listed before any device sees 0 and is skipped. A
            // later device with another type turns its cameras off again.
            for (int i = 0; i < EvtObj.m_lstData.Count; i++)
            {
                Unit unit = (Unit)EvtObj.m_lstData[i];
                if (unit == null)
                {
                    continue;
                }

                if (unit.m_nType == UNIT_TYPE.DEVICE)
                {
                    Device device = unit as Device;
                    if (device == null)
                    {
                        continue;
                    }
                    nDeviceProtocolType = device.m_nDeviceProtocolType;
                }

                if (unit.m_nType == UNIT_TYPE.CAMERA)
                {
                    if (nDeviceProtocolType == 1) //plugin type
                    {
                        Camera cam = unit as Camera;
                        if (cam != null)
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] [DEVICE_DISCONNECT] CAMERA UID [{0}] DisConnTime=[{1}/UTC]",
                                cam.m_nUID.ToString(), dt.ToUniversalTime().ToString()));

                            // Cameras seen for the first time are added. Known ones get their info
                            // refreshed before the flags below are set.
                            ARBCamera arbCam = GetARBCamera(cam.m_nUID);
                            if (arbCam == null)
                            {
                                arbCam = new ARBCamera(cam, ref m_AutoRecoveryBackupCenter);
                                m_lstARBCamera.Add(arbCam);
                            }
                            else
                            {
                                arbCam.UpdateCameraInfo(cam);
                            }

                            // The camera is marked disconnected even when recovery is off for it.
                            // Only the section and database work below depend on
                            // m_bAutoRecoveryBackup.
                            arbCam.m_bConnect = false;

                            if (arbCam.m_bAutoRecoveryBackup)
                            {
                                ARBInfo arb = new ARBInfo();
                                arb.m_nUID = cam.m_nUID;
                                arb.m_nOID = cam.m_nParentPID;
                                arb.m_tDisConnTime = dt;
                                // The reconnect time starts at the Unix epoch in UTC.
                                // EventDeviceConnect later sets the real time through
                                // SetStandbySectionReConnTime.
                                arb.m_tReConnTime = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
                                arb.m_nCameraStatus = 0;
                                arb.m_nProcStatus = 0;
                                arb.m_nExcepStatus = 0;
                                arb.m_nVideoSourceUID = cam.m_nRecordVideoSourceUID;
                                arb.m_nReConnT = 0;
                                arb.m_nTrackID = 0;
                                arb.m_bIsDSTOn = DST;

                                // The section is added before the database insert. The row ID the
                                // insert leaves on arb is then copied into the camera's standby
                                // section info.
                                arbCam.AddARBSection(new ARBSection(arb));

                                InsertARBToDB(arb);
                                arbCam.m_StandbyARBSection.m_arbInfo.m_nID = arb.m_nID;
                                // Asks the media manager for the camera's maximum overlap track.
                                // ResponseGetMaxOverlapTrack stores the answer through the section
                                // manager.
                                ReqMaxOverlapTrack(arbCam.m_camera);
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Marks plugin-type cameras as connected and closes any open standby gap at the reconnect
        /// time, splitting it when it crosses a DST change. It then starts recovery if the camera
        /// is idle. It finds the protocol type in the same order-sensitive way as
        /// EventDeviceDisConnect.
        /// </summary>
        private void EventDeviceConnect(EventObj EvtObj)
        {
            DateTime dt = EvtObj.m_tEvent.ToUniversalTime();
            UInt32 nDeviceProtocolType = 0;
            
            for (int i = 0; i < EvtObj.m_lstData.Count; i++)
            {
                Unit unit = (Unit)EvtObj.m_lstData[i];
                if (unit == null)
                    continue;
                if (unit.m_nType == UNIT_TYPE.DEVICE)
                {
                    Device device = unit as Device;
                    if (device == null)
                    {
                        continue;
                    }
                    nDeviceProtocolType = device.m_nDeviceProtocolType;
                }
                if (unit.m_nType == UNIT_TYPE.CAMERA)
                {
                    if (nDeviceProtocolType == 1) //plugin type
                    {
                        Camera cam = unit as Camera;
                        if (cam != null)
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] [DEVICE_CONNECT] CAMERA UID [{0}] ConnTime=[{1}/UTC]", 
                                cam.m_nUID.ToString(), dt.ToUniversalTime().ToString()));

                            ARBCamera arbCam = GetARBCamera(cam.m_nUID);
                            if (arbCam == null)
                            {
                                arbCam = new ARBCamera(cam, ref m_AutoRecoveryBackupCenter);
                                m_lstARBCamera.Add(arbCam);
                            }
                            else
                            {
                                arbCam.UpdateCameraInfo(cam);
                            }

                            // The camera counts as connected even when recovery is off. Closing
                            // the standby gap also depends on m_bAutoRecoveryBackup.
                            arbCam.m_bConnect = true;

                            //reconnect standby
                            if (arbCam.m_ARBSectionMan.m_StandbyARBSection != null)
                            {
                                // DST start, end and delta are taken for the year of the reconnect
                                // time. They are local times and are converted to UTC below.
                                DaylightTime daylight = TimeZone.CurrentTimeZone.GetDaylightChanges(dt.Year);
                                DateTime dtDisconn = arbCam.m_ARBSectionMan.m_StandbyARBSection.m_arbInfo.m_tDisConnTime;
                                DateTime dtReconn = dt;

                                // The runtime may give the DST end as its last millisecond
                                // (02:59:59.999, not 03:00); it is rounded up to the whole second,
                                // or the split below falls just inside DST and recurses endlessly.
                                DateTime dstEnd = daylight.End.AddTicks((TimeSpan.TicksPerSecond - daylight.End.Ticks % TimeSpan.TicksPerSecond) % TimeSpan.TicksPerSecond);
                                DateTime utcDST_Start = daylight.Start.ToUniversalTime();
                                DateTime utcDST_End = dstEnd.ToUniversalTime();
                                // For example, with a UTC end of 01:00 and a delta of 1 h, this is
                                // 00:00, and the value on the next line is 23:00 the previous day.
                                DateTime utcDST_End_MinusDelta = utcDST_End.Subtract(daylight.Delta);
                                // Beginning of a window two deltas long that ends at the UTC end
                                // of DST. In the example above it runs from 23:00 the day before
                                // to 01:00.
                                DateTime utcDST_End_MinusTwoDeltas = utcDST_End_MinusDelta.Subtract(daylight.Delta);
                                
                                bool bDisconDST = TimeZoneInfo.Local.IsDaylightSavingTime(dtDisconn);
                                bool bReconnDST = TimeZoneInfo.Local.IsDaylightSavingTime(dtReconn);

                                if (arbCam.m_bAutoRecoveryBackup)
                                {
                                    //Check DST
                                    if (bDisconDST == bReconnDST)
                                    {
                                        // Both ends are on the same side of DST. If either one
                                        // falls in that window, the reconnect time is set with the
                                        // extra flag true. For example, a reconnect at 00:30 UTC
                                        // in the example window takes the first branch, and one at
                                        // 02:00 takes the second.
                                        if ((utcDST_End_MinusTwoDeltas <= dtReconn && dtReconn < utcDST_End) ||
                                                (utcDST_End_MinusTwoDeltas <= dtDisconn && dtDisconn < utcDST_End))
                                        {
                                            arbCam.m_ARBSectionMan.SetStandbySectionReConnTime(dtReconn, true);
                                        }
                                        else
                                        {
                                            arbCam.m_ARBSectionMan.SetStandbySectionReConnTime(dtReconn);
                                        }
                                    }
                                    else if (bDisconDST == true)
                                    {
                                        //DST change(On->Off)
                                        arbCam.m_ARBSectionMan.SetStandbySectionReConnTime(utcDST_End_MinusDelta.AddSeconds(-1), true);
                                    }
                                    else
                                    {
                                        //DST change(Off->On)
                                        arbCam.m_ARBSectionMan.SetStandbySectionReConnTime(utcDST_Start.AddSeconds(-1));
                                    }

                                    // The recursive disconnect opens a new standby section at the
                                    // transition point, and the recursive connect closes it at the
                                    // real reconnection time. Both copies keep only this camera of
                                    // the unit list, so the other cameras get no extra gap.
                                    if (bDisconDST != bReconnDST)
                                    {
                                        // The copy keeps the device units, so the recursive calls
                                        // find the plugin protocol type again. Removing them too
                                        // would make the recursive calls skip the camera.
                                        EventObj EvtCam = EvtObj.Copy();
                                        // Cameras are compared by reference, so only the exact
                                        // Camera object handled in this loop stays in the copy.
                                        EvtCam.m_lstData.RemoveAll(x => x is Camera && x != cam);
                                        if (bDisconDST == true)
                                        {
                                            EventObj Evt = EvtCam.Copy();
                                            Evt.m_tEvent = utcDST_End_MinusDelta;
                                            EventDeviceDisConnect(Evt);

                                            EventObj Evt2 = EvtCam.Copy();
                                            Evt2.m_tEvent = dtReconn;
                                            EventDeviceConnect(Evt2);
                                        }
                                        else
                                        {
                                            EventObj Evt = EvtCam.Copy();
                                            Evt.m_tEvent = utcDST_Start;
                                            EventDeviceDisConnect(Evt);

                                            EventObj Evt2 = EvtCam.Copy();
                                            Evt2.m_tEvent = dtReconn;
                                            EventDeviceConnect(Evt2);
                                        }
                                    }
                                }
                            }
                            
                            // Recovery starts only when the camera is idle and has no current
                            // section, and only if the section manager returns a first section.
                            // Otherwise the section waits for a later start.
                            if (arbCam.m_nProgressStatus == ARB_STATUS.STOP && arbCam.m_CurrentARBSection == null)
                            {
                                ARBSection arbSection = arbCam.m_ARBSectionMan.GetFirstSection();
                                if (arbSection != null)
                                {
                                    NotifyEventARBBegin(arbCam.m_camera.m_nUID);
                                    
                                    // The try count is incremented on m_CurrentARBSection, not on
                                    // the returned arbSection, right before the first request
                                    // thread starts.
                                    arbCam.m_CurrentARBSection.m_nTryCount++;
                                    NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                        string.Format("-----[ARB] [-ARB START-] CAMERA UID [{0}] StartTime[{1}/UTC] EndTime[{2}/UTC]",
                                        arbCam.m_camera.m_nUID, arbCam.m_CurrentARBSection.m_arbInfo.m_tDisConnTime.ToString(),
                                        arbCam.m_CurrentARBSection.m_arbInfo.m_tReConnTime.ToString()));

                                    arbCam.StartRequestThread();
                                }
                            }
                        }
                    }
                }
            }

        }

        /// <summary>
        /// Refreshes or adds every camera unit in the event. Unlike the connect and disconnect
        /// handlers, it does not check the device protocol type. When recovery is switched on for a
        /// connected, idle camera that has a current section, the request thread starts again.
        /// </summary>
        public void EventDeviceUpdate(EventObj EvtObj, bool bStartThread = false)
        {
            if (null == EvtObj)
            {
                return;
            }

            for (int i = 0; i < EvtObj.m_lstData.Count; i++)
            {
                Unit unit = (Unit)EvtObj.m_lstData[i];
                if (unit == null)
                    continue;

                if (unit.m_nType == UNIT_TYPE.CAMERA)
                {
                    Camera cam = unit as Camera;
                    if(cam!=null)
                    {
                        ARBCamera arbCam = GetARBCamera(cam.m_nUID);
                        if (arbCam == null)
                        {
                            arbCam = new ARBCamera(cam, ref m_AutoRecoveryBackupCenter);
                            m_lstARBCamera.Add(arbCam);
                        }
                        else
                        {
                            arbCam.UpdateCameraInfo(cam);                            
                        }
                        // Recovery is treated as on only when the value is exactly 1. Turning it
                        // off only logs and does not stop a running thread.
                        if (1 == cam.m_bAutoRecoveryBackupOn)
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] [UPDATE_STATUS] [ESB ON] CAMERA UID [{0}]", cam.m_nUID.ToString()));

                            if (arbCam.m_bConnect)
                            {
                                if (arbCam.m_CurrentARBSection != null && arbCam.m_nProgressStatus == ARB_STATUS.STOP)
                                {
                                    arbCam.StartRequestThread();
                                }
                            }
                        }
                        else
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] [UPDATE_STATUS] [ESB OFF] CAMERA UID [{0}]", cam.m_nUID.ToString()));
                        }
                    }                    
                }
            }
        }

        /// <summary>
        /// Uses the event's own UID, not its data list. A record change marks the camera as
        /// connected and starts an idle camera that has a current section again. An unknown UID is
        /// ignored and no camera is created.
        /// </summary>
        public void EventRecordChanged(EventObj EvtObj, bool bStartThread = false)
        {
            if (null == EvtObj)
            {
                return;
            }
            ARBCamera arbCam = GetARBCamera(EvtObj.m_nUID);
            if (arbCam != null)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                    string.Format("-----[ARB] [EVENT] [RECORD_CHANGED] [ESB ON] CAMERA UID [{0}]", EvtObj.m_nUID.ToString()));

                arbCam.m_bConnect = true;
                if (arbCam.m_CurrentARBSection != null && arbCam.m_nProgressStatus == ARB_STATUS.STOP)
                {                    
                    arbCam.StartRequestThread();
                }                
            }
        }

        /// <summary>
        /// For each known camera in the event, sets it to disconnected and STOP, removes it from
        /// the list and deletes all its saved gaps. Unknown cameras are ignored.
        /// </summary>
        public void EventDeviceDelete(EventObj EvtObj)
        {
            if (null == EvtObj)
            {
                return;
            }

            for (int i = 0; i < EvtObj.m_lstData.Count; i++)
            {
                Unit unit = (Unit)EvtObj.m_lstData[i];
                if (unit == null)
                    continue;

                if (unit.m_nType == UNIT_TYPE.CAMERA)
                {
                    Camera cam = unit as Camera;
                    if (cam != null)
                    {
                        ARBCamera arbCam = GetARBCamera(cam.m_nUID);
                        if (arbCam != null)
                        {
                            arbCam.m_bConnect = false;
                            arbCam.m_nProgressStatus = ARB_STATUS.STOP;

                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] [DELETE_OBJECT] CAMERA UID [{0}]", cam.m_nUID.ToString()));

                            // The local reference outlives the removal, so the database delete on
                            // the next line can still read the camera from it.
                            RemoveARBCamera(cam.m_nUID);
                            DeleteARBAllFromDB(arbCam.m_camera);
                            
                        }
                    }

                }
            }
        }


        /// <summary>
        /// Only logs the start event; no state changes.
        /// </summary>
        private void EventBackupStart(EventObj EvtObj)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_START CAMERA UID [{0}]",
                EvtObj.m_nUID.ToString()));
        }
        /// <summary>
        /// Handles failure events from other managers, because OnEvent drops those tagged
        /// "ARB_MAN". It marks the current sub-backup section as failed and does not move to the
        /// next section.
        /// </summary>
        private void EventBackupFail(EventObj EvtObj)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_FAIL CAMERA UID[{0}] Param[{1}]",
                EvtObj.m_nUID.ToString(), EvtObj.m_nParam));

            ARBCamera arbCam = GetARBCamera(EvtObj.m_nUID);
            RecordChanged recChanged = null;
            if(EvtObj.m_lstData.Count>0)
            {
                recChanged = EvtObj.m_lstData[0] as RecordChanged;
            }

            if (arbCam != null && arbCam.m_CurrentARBSection != null)
            {
                // A last record time of 0 means none was given, and the section keeps its
                // disconnect time. Otherwise the current section's disconnect time and the
                // sub-backup fail stop time both move to the last recorded moment.
                if (recChanged != null && recChanged.m_tLastRecordTime != 0)
                {
                    DateTime setDisconnectTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tLastRecordTime, DateTimeKind.Utc);

                    arbCam.m_ARBSectionMan.SetCurrentSectionDisconnTime(setDisconnectTime);
                    arbCam.m_CurrentARBSection.m_CurrentSubBackupSection.m_tFailStopTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tLastRecordTime, DateTimeKind.Utc);

                    NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                        string.Format("-----[ARB] AUTO_RECOVERY_BACKUP_FAIL CAMERA UID [{0}] LastRecordTime [{1}/UTC]",
                        EvtObj.m_nUID.ToString(), recChanged.m_tLastRecordTime));
                }
                arbCam.m_bBackupStart = false;
                arbCam.m_CurrentARBSection.m_CurrentSubBackupSection.m_bBackupFail = true;
            }
        }

        /// <summary>
        /// Sets the camera to STOP, corrects the disconnect time of the section that the stopped
        /// recording falls in, and then releases WaitBackupStop.
        /// </summary>
        private void EventBackupStop(EventObj EvtObj)
        {
            ARBCamera arbCam = GetARBCamera(EvtObj.m_nUID);
            if (arbCam == null)
            {
                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                    string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID [{0}] Not Found.",
                    EvtObj.m_nUID.ToString()));
                return;
            }

            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID [{0}]",
                EvtObj.m_nUID.ToString()));

            arbCam.m_nProgressStatus = ARB_STATUS.STOP;

            RecordChanged recChanged = null;
            if (EvtObj.m_lstData.Count > 0)
            {
                recChanged = EvtObj.m_lstData[0] as RecordChanged;
                if (recChanged != null)
                {
                    if(recChanged.m_tLastRecordTime == 0)
                    {
                        DateTime StartRecordTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tStartRecordTime, DateTimeKind.Utc);
                        // The lookup time is the recording start plus the pre-backup seconds. For
                        // example, a start of 1000 seconds after the epoch and a pre-backup of 5
                        // gives 1005.
                        DateTime nextStartRecTime = StartRecordTime.AddSeconds(m_nPreBackupTime);
                        ARBSection arbSection = arbCam.GetARBSection(nextStartRecTime);
                        if (arbSection != null)
                        {
                            DateTime oldValue = arbSection.m_arbInfo.m_tDisConnTime;
                            // With no last record time, the disconnect time is always replaced by
                            // the sub-backup section's end time and saved.
                            arbSection.m_arbInfo.m_tDisConnTime = arbSection.m_CurrentSubBackupSection.m_tEndTime;
                            UpdateARBToDB(arbSection.m_arbInfo);
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID[{0}] RecordStartTime[{1}/UTC] LastRecordTime[{2}/UTC] Update DisconnectTime[{3} -> {4}/UTC]",
                                EvtObj.m_nUID, nextStartRecTime, 
                                recChanged.m_tLastRecordTime, oldValue.ToString(), 
                                arbSection.m_arbInfo.m_tDisConnTime.ToString()));
                        }
                        else
                        {
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID[{0}] RecordStartTime[{1}/UTC] LastRecordTime[{2}/UTC] Not Found ARB SECTION",
                                EvtObj.m_nUID, nextStartRecTime, recChanged.m_tLastRecordTime));
                        }
                    }
                    else
                    {
                        DateTime StartRecordTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tStartRecordTime, DateTimeKind.Utc);
                        DateTime nextStartRecTime = StartRecordTime.AddSeconds(m_nPreBackupTime);
                        ARBSection arbSection = arbCam.GetARBSection(nextStartRecTime);
                        if (arbSection != null)
                        {
                            DateTime oldValue = arbSection.m_arbInfo.m_tDisConnTime;                            
                            DateTime lastRecTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tLastRecordTime, DateTimeKind.Utc);

                            // The disconnect time only moves forward. With 10:00:00 stored, a last
                            // record at 10:05:00 updates it, while one at 09:58:00 keeps 10:00:00.
                            if (System.DateTime.Compare(oldValue, lastRecTime) < 0)
                            {
                                arbSection.m_arbInfo.m_tDisConnTime = DateTime.SpecifyKind(lastRecTime, DateTimeKind.Utc);
                                UpdateARBToDB(arbSection.m_arbInfo);
                                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                    string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID[{0}] RecordStartTime[{1}/UTC] LastRecordTime[{2}/UTC] Update DisconnectTime[{3} -> {4}/UTC]",
                                    EvtObj.m_nUID, nextStartRecTime, 
                                    recChanged.m_tLastRecordTime, oldValue.ToString(), 
                                    arbSection.m_arbInfo.m_tDisConnTime.ToString()));
                            }
                            else
                            {
                                NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                    string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID[{0}] RecordStartTime[{1}/UTC] LastRecordTime[{2}({3})/UTC] Keep DisconnectTime[{4}/UTC]",
                                    EvtObj.m_nUID, nextStartRecTime,
                                    recChanged.m_tLastRecordTime, lastRecTime.ToString(),
                                    arbSection.m_arbInfo.m_tDisConnTime.ToString()));
                            }
                        }
                        else
                        {
                            DateTime lastRecTime = NVRUtil.ConvertTimeTToDateTime(recChanged.m_tLastRecordTime, DateTimeKind.Utc);                            
                            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                                    string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_STOP CAMERA UID[{0}] RecordStartTime[{1}/UTC] LastRecordTime[{2}({3})/UTC] Not Found ARB SECTION",
                                    EvtObj.m_nUID, nextStartRecTime, 
                                    recChanged.m_tLastRecordTime, lastRecTime.ToString()));
                        }
                    }
                    //wait thread                    
                    arbCam.WaitBackupStop.Set();
                }                
            }
        }

        /// <summary>
        /// Marks the current sub-backup section complete and clears m_bBackupStart. Nothing changes
        /// when the camera is unknown or has no current section.
        /// </summary>
        private void EventBackupSuccess(EventObj EvtObj)
        {
            NVRUtil.OutputDebugString((int)DEBUG_LEVEL.DETAIL, this,
                string.Format("-----[ARB] [EVENT] AUTO_RECOVERY_BACKUP_SUCCESS CAMERA UID [{0}]",
                EvtObj.m_nUID.ToString()));

            ARBCamera arbCam = GetARBCamera(EvtObj.m_nUID);
            if (arbCam != null && arbCam.m_CurrentARBSection != null)
            {
                arbCam.m_bBackupStart = false;
                arbCam.m_CurrentARBSection.m_CurrentSubBackupSection.m_bBackupComplete = true;
            }
        }
        /// <summary>
        /// Record stop events are accepted and ignored.
        /// </summary>
        private void EventRecordStop(EventObj EvtObj)
        {
        }

        #region ReqQuery
        /// <summary>
        /// Sends a GET_MAX_OVERLAP_TRACKNUM request to the media manager. m_nParam carries the
        /// AUTO_RECOVERY_BACKUP request type, and this manager is pushed as requestor with the
        /// sequence ID. The reply arrives in OnResponse under MEDIA_MAN.
        /// </summary>
        public void ReqMaxOverlapTrack(Camera camera)
        {
            IManInput Input = base.GetInput(MAN_TYPE.CORE_MAN);
            RequestObj reqObj = new RequestObj();
            reqObj.m_nSeqID = base.GetNextSeqID();
            reqObj.m_nCommand = REQ_TYPE.MEDIA_MAN;
            reqObj.m_nSubCommand = SUB_REQ_TYPE.GET_MAX_OVERLAP_TRACKNUM;
            reqObj.m_nParam = (int)REQ_TYPE.AUTO_RECOVERY_BACKUP;
            reqObj.m_lstData.Add(camera);

            reqObj.PushRequestor(MAN_TYPE.AUTO_RECOVERY_BACKUP_MAN, reqObj.m_nSeqID);
            Input.Request(reqObj);
        }


        #endregion

        /// <summary>
        /// Media objects are not used by this manager.
        /// </summary>
        public override int OnMedia(MediaObj MediaObject)
        {
            return (int)RET_TYPE.RET_SUCCESS;
        }
        public DateTime GetStTime()
        {
            // UTC now minus the retention hours minus the search-delay seconds. For example, with
            // 72 hours and 30 seconds, it is 72 hours and 30 seconds ago.
            DateTime st = DateTime.Now.ToUniversalTime().AddHours(-m_nDataRetentionPeriod);
            return st.AddSeconds(-m_nCameraSearchDelay);
        }

        public DateTime GetEdTime()
        {            
            // A fixed three hours after the current UTC time.
            return DateTime.Now.ToUniversalTime().AddHours(3);
        }        
    }
}
