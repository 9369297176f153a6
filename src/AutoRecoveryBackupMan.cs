using System;
using System.Linq;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Control;
using CommonLib.IManager;
using CommonLib.Units;

using DllDBMan;

namespace DllAutoRecoveryBackupMan
{
	/// <summary>
	/// ARB Media delivery interface
	/// </summary>
	public class IAutoRecoveryBackupInputSink : IManInputSink
	{
		public IAutoRecoveryBackupInputSink(BaseMan baseMan, MAN_TYPE nDestManType)
			: base()
		{
			// The source type is fixed to this module; only the destination varies per instance.
			m_nManType = MAN_TYPE.AUTO_RECOVERY_BACKUP;
			m_nDestManType = nDestManType;
			m_BaseMan = baseMan;
		}

		public override int Request(RequestObj ReqObj)
		{
			// Outgoing requests go straight to the owning BaseMan, whose return code is passed
			// back unchanged.
			return m_BaseMan.Request(ReqObj);
		}
	}

	/// <summary>
	/// ARB Media reception interface
	/// </summary>
	public class AutoRecoveryBackupInput : IManInput
	{
		public AutoRecoveryBackupInput(BaseMan baseMan, MAN_TYPE nDestManType)
			: base()
		{
			m_nManType = MAN_TYPE.AUTO_RECOVERY_BACKUP;
			m_nDestManType = nDestManType;
			m_BaseMan = baseMan;
		}

		/// <summary>
		/// Responses, events and media are all handed to the owning BaseMan; this class adds no
		/// handling of its own.
		/// </summary>
		override public int OnResponse(RequestObj ResObj)
		{
			return m_BaseMan.OnResponse(ResObj);
		}

		override public int OnEvent(EventObj EvtObj)
		{
			return m_BaseMan.OnEvent(EvtObj);
		}

		override public int OnMedia(MediaObj MedObj)
		{
			return m_BaseMan.OnMedia(MedObj);
		}
	}

	/// <summary>
	/// Internal status
	/// </summary>
	public enum ARB_STATUS
	{
		STOP,   // Backup not running
		START,  // Backup running
		WAIT    // Backup waiting (waiting for backup schedule)
	};

	/// <summary>
	/// Request function processing step
	/// </summary>
	public enum REQ_STEP
	{
		/// <summary>
		/// Authorization is taken first and released last, with track, timeline and backup requests
		/// in between.
		/// </summary>
		REQ_GET_AUTH,       // Get video authorization
		REQ_OVERLAP_TRACK,  // Get overlap track
		REQ_TIMELINE,       // Get timeline
		REQ_BACKUP,         // Request backup
		REQ_RELEASE_AUTH    // Release video authorization
	};

	/// <summary>
	/// Default DEFINE values used
	/// </summary>
	public class DEF_ARB
	{
		public const int DATA_RETENTION_PERIOD = 24; // Retention period from the backup time

		public const int MINIMUM_BACKUP_TIME = 2;    // Minimum time for backup file

		public const int CAMERA_SEARCH_DELAY = 30;   // Search time difference
		public const int CAMERA_SEARCH_MARGIN = 3;   // Margin of safety for search

		public const int DELAY_BEFORE_START = 5;     // ARB start interval
		public const int DELAY_BEFORE_RETRY = 60;    // ARB retry interval

		public const int MAX_TRY_COUNT = 5;          // Maximum number of tries

		/// <summary>
		/// Backup is widened by these margins: for an event at 10:00:00, it runs from 09:59:30 to
		/// 10:00:10.
		/// </summary>
		public const int PRE_BACKUP_TIME = 30;       // Backup start seconds ahead of time
		public const int POST_BACKUP_TIME = 10;      // Backup end seconds after time
	}

	public class SystemControl
	{
		private DBManager DBMan;

		public SystemControl()
		{
			DBMan = DBManager.GetInstance();
		}

		/// <summary>
		/// Indicates a service startup command.
		/// </summary>
		public RET_TYPE StartService()
		{
			// Nothing is started here, so the result is always success.
			return RET_TYPE.RET_SUCCESS;
		}

		/// <summary>
		/// Indicates a service stop command.
		/// </summary>
		public RET_TYPE StopService()
		{
			// Nothing is stopped here, so the result is always success.
			return RET_TYPE.RET_SUCCESS;
		}
	}

	public class ScheduleCenter
	{
		private List<ScheduleRecord> m_lstSchedule = new List<ScheduleRecord>();

		public ScheduleCenter()
		{
		}

		/// <summary>
		/// Indicates the addition of a schedule record
		/// </summary>
		public RET_TYPE AddSchedule(ScheduleRecord schedule)
		{
			// The result is always success, even when a null schedule is skipped and nothing is
			// added.
			RET_TYPE ret = RET_TYPE.RET_SUCCESS;

			// A null schedule is ignored; duplicates are not checked, so the same record can be
			// added twice.
			if (schedule != null)
			{
				m_lstSchedule.Add(schedule);
			}

			return ret;
		}
	}

	/// <summary>
	/// Indicates a common function class for the auto recovery backup.
	/// </summary>
	class ARBUtil
	{
		/// <summary>
		/// Indicates the date time equal operation.
		/// </summary>
		public static bool IsSameTime(DateTime time1, DateTime time2)
		{
			// Compares only whole fields down to the second, so sub-second ticks and DateTimeKind
			// are ignored: 12:00:00.900 and 12:00:00.100 count as the same time.
			if (time1.Year == time2.Year &&
				time1.Month == time2.Month &&
				time1.Day == time2.Day &&
				time1.Hour == time2.Hour &&
				time1.Minute == time2.Minute &&
				time1.Second == time2.Second)
			{
				return true;
			}

			return false;
		}

		/// <summary>
		/// Indicates the DB insert operation.
		/// </summary>
		public static RET_TYPE InsertARBToDB(ARBInfo arbInfo)
		{
			// These helpers forward to the AutoRecoveryBackupCenter singleton, so they act on
			// whatever instance GetInstance returns at call time.
			return AutoRecoveryBackupCenter.GetInstance().InsertARBToDB(arbInfo);
		}

		/// <summary>
		/// Indicates the DB update operation.
		/// </summary>
		public static RET_TYPE UpdateARBToDB(ARBInfo arbInfo)
		{
			return AutoRecoveryBackupCenter.GetInstance().UpdateARBToDB(arbInfo);
		}

		/// <summary>
		/// Indicates the DB delete operation.
		/// </summary>
		public static RET_TYPE DeleteARBFromDB(ARBInfo arbInfo)
		{
			return AutoRecoveryBackupCenter.GetInstance().DeleteARBFromDB(arbInfo);
		}

		/// <summary>
		/// Indicates the DB all delete operation.
		/// </summary>
		public static RET_TYPE DeleteARBAllFromDB(Camera camera)
		{
			return AutoRecoveryBackupCenter.GetInstance().DeleteARBAllFromDB(camera);
		}
	}
}
