// Stand-in for the shared framework's CommonLib.IManager, which cannot be had here: the managers,
// their input/sink links and the objects they pass, with only the members that are called.
using System;
using System.Collections.Generic;
using System.Threading;

namespace CommonLib.IManager
{
    public class BaseObj
    {
        public BaseObj Clone()
        {
            return (BaseObj)MemberwiseClone();
        }
    }

    public class RequestObj
    {
        public REQ_TYPE m_nCommand;
        public SUB_REQ_TYPE m_nSubCommand;
        public RES_CODE m_nResCode;
        public int m_nSeqID;
        public int m_nParam;
        public int m_nParam2;
        public List<BaseObj> m_lstData = new List<BaseObj>();

        /// <summary>
        /// Names who asked, for routing the answer back; the core stand-in has one link to each
        /// manager and answers through it, so nothing needs to be kept here.
        /// </summary>
        public void PushRequestor(MAN_TYPE nManType, int nSeqID)
        {
        }
    }

    public class EventObj
    {
        public EVENT_TYPE m_nCommand;
        public int m_nParam;
        public uint m_nUID;
        public string m_strLogMsg;
        public DateTime m_tEvent;
        public List<BaseObj> m_lstData = new List<BaseObj>();

        public EventObj Copy()
        {
            EventObj Evt = (EventObj)MemberwiseClone();
            Evt.m_lstData = new List<BaseObj>(m_lstData);
            return Evt;
        }
    }

    public class MediaObj
    {
    }

    /// <summary>
    /// The receiving end of a link: what its sink passes on reaches the owning manager.
    /// </summary>
    public class IManInput
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        internal IManInputSink m_Sink;

        public IManInput()
        {
        }

        public IManInput(BaseMan baseMan, MAN_TYPE nManType, MAN_TYPE nDestManType)
        {
            m_BaseMan = baseMan;
            m_nManType = nManType;
            m_nDestManType = nDestManType;
        }

        public MAN_TYPE ManType { get { return m_nManType; } }
        internal MAN_TYPE DestManType { get { return m_nDestManType; } }

        public virtual int Request(RequestObj ReqObj)
        {
            return m_Sink == null ? (int)RESULT.FAILED : m_Sink.Request(ReqObj);
        }

        public virtual int OnResponse(RequestObj ResObj) { return m_BaseMan.OnResponse(ResObj); }
        public virtual int OnEvent(EventObj EvtObj) { return m_BaseMan.OnEvent(EvtObj); }
        public virtual int OnMedia(MediaObj MedObj) { return m_BaseMan.OnMedia(MedObj); }
    }

    /// <summary>
    /// The sending end of a link: requests that reach it go to the owning manager, and what the
    /// manager sends through it reaches the linked input.
    /// </summary>
    public class IManInputSink
    {
        protected MAN_TYPE m_nManType;
        protected MAN_TYPE m_nDestManType;
        protected BaseMan m_BaseMan;
        private IManInput m_Input;

        public IManInputSink()
        {
        }

        public IManInputSink(BaseMan baseMan, MAN_TYPE nManType, MAN_TYPE nDestManType)
        {
            m_BaseMan = baseMan;
            m_nManType = nManType;
            m_nDestManType = nDestManType;
        }

        internal MAN_TYPE DestManType { get { return m_nDestManType; } }

        public int AcceptInput(IManInput Input)
        {
            m_Input = Input;
            Input.m_Sink = this;
            return (int)RESULT.SUCCESS;
        }

        public virtual int Request(RequestObj ReqObj) { return m_BaseMan.Request(ReqObj); }
        public int OnResponse(RequestObj ResObj) { return m_Input.OnResponse(ResObj); }
        public int OnEvent(EventObj EvtObj) { return m_Input.OnEvent(EvtObj); }
        public int OnMedia(MediaObj MedObj) { return m_Input.OnMedia(MedObj); }
    }

    public abstract class BaseMan
    {
        protected MAN_TYPE m_nManType;
        protected List<IManInput> m_lstInput = new List<IManInput>();
        protected List<IManInputSink> m_lstInputSink = new List<IManInputSink>();
        private int m_nSeqID;

        /// <summary>
        /// A manager's one link is the core, so a type that it holds no input for is reached
        /// through its CORE_MAN input, and the core routes the request on.
        /// </summary>
        public IManInput GetInput(MAN_TYPE nDestManType)
        {
            return m_lstInput.Find(x => x.DestManType == nDestManType)
                ?? m_lstInput.Find(x => x.DestManType == MAN_TYPE.CORE_MAN);
        }

        public IManInputSink GetInputSink(MAN_TYPE nDestManType)
        {
            return m_lstInputSink.Find(x => x.DestManType == nDestManType);
        }

        public int GetNextSeqID()
        {
            return Interlocked.Increment(ref m_nSeqID);
        }

        public virtual int Request(RequestObj ReqObj)
        {
            return (int)RESULT.FAILED;
        }

        public abstract int StartService();
        public abstract int StopService();
        public abstract int PauseService();
        public abstract int ContinueService();
        public abstract int AcceptInput(IManInput Input);
        public abstract int OnResponse(RequestObj ReqObj);
        public abstract int OnEvent(EventObj EvtObj);
        public abstract int OnMedia(MediaObj MediaObject);
    }
}
