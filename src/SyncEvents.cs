using System.Threading;

namespace ZENVIRO
{
    /// <summary>
    /// Groups the events the read thread waits on.
    /// </summary>
    public class SyncEvents
    {
        private EventWaitHandle _wakeUpEvent;

        private EventWaitHandle _exitThreadEvent;

        private WaitHandle[] _eventArray;

        public SyncEvents()
        {
            _wakeUpEvent = new AutoResetEvent(false);
            _exitThreadEvent = new ManualResetEvent(false);
            _eventArray = new WaitHandle[2];
            // The exit event must stay at index 0: the read loop ends when WaitAny returns 0 and
            // keeps running for any other index.
            _eventArray[0] = _exitThreadEvent;
            _eventArray[1] = _wakeUpEvent;
        }

        /// <summary>
        /// Used to tell the worker thread to finish
        /// </summary>
        public EventWaitHandle ExitThreadEvent
        {
            get { return _exitThreadEvent; }
        }

        /// <summary>
        /// Signaled when data needs to be transferred
        /// </summary>
        public EventWaitHandle WakeUpEvent
        {
            get { return _wakeUpEvent; }
        }

        /// <summary>
        /// All events in single collection for easy waiting
        /// </summary>
        public WaitHandle[] EventArray
        {
            get { return _eventArray; }
        }
    }
}
