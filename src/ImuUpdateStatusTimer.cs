/*
 * Polls the IMU firmware update status on a dispatcher timer every 550 ms. It raises
 * ImuUpdateStatusChanged when the polled status differs from the last one raised, or whenever its
 * state is 17. Each tick runs QueryUpdateStatus and then TimeOutIfStatusNotReceived, and both
 * share m_ImuUpdateStatus and the time of the last raised event. If five minutes pass with nothing
 * raised, the cached state is set to 999 and raised, and IsInvalidState then reports true. Start
 * must be called to begin polling, and each Start restarts the five-minute window.
 */
using System;
using System.Windows.Threading;

namespace WelmeTia
{
    public class ImuUpdateStatusTimer
    {
        public delegate void ImuUpdateStatusChangedDelegate(ImuUpdateStatusTimer sender, NxIMUDevice.ImuUpdateStatus otauStatus);
        public event ImuUpdateStatusChangedDelegate ImuUpdateStatusChanged;
        /// <summary>
        /// Counted in minutes, because the timeout check passes it to TimeSpan.FromMinutes.
        /// </summary>
        private const int MAX_TIME_TO_WAIT_FOR_STATUS = 5; // five minutes
        private readonly uint NO_STATUS_RECEIVED_AFTER_MAX_WAIT = 999;
        protected Boolean m_IsRunning;
        private DispatcherTimer m_ImuUpdateStatusTimer;
        private NxIMUDevice.ImuUpdateStatus m_ImuUpdateStatus;
        public ImuUpdateStatusTimer()
        {
            CreateImuUpdateStatusTimer();
        }

        void CreateImuUpdateStatusTimer()
        {
            try
            {
                // Background priority lets higher-priority dispatcher work run before each tick.
                m_ImuUpdateStatusTimer = new DispatcherTimer(DispatcherPriority.Background);
                m_ImuUpdateStatusTimer.Tick += new EventHandler(NxImuUpdateStatusTimer_Tick);
                m_ImuUpdateStatusTimer.Interval = new TimeSpan(0, 0, 0, 0, 550);
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        public Boolean IsRunning()
        {
            return m_IsRunning;
        }

        public void Start()
        {
            // Resetting here makes the timeout count from this start rather than from
            // construction.
            m_LastImuUpdateStatusSent = DateTime.Now;
            m_ImuUpdateStatusTimer.Start();
            m_IsRunning = true;
        }

        public void Stop()
        {
            m_IsRunning = false;
            m_ImuUpdateStatusTimer.Stop();
        }

        private DateTime m_LastImuUpdateStatusSent = DateTime.Now;

        private void NxImuUpdateStatusTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                HandleUpdateStatusTimerTick();                
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        private void HandleUpdateStatusTimerTick()
        {
            QueryUpdateStatus();
            TimeOutIfStatusNotReceived();
        }

        private void QueryUpdateStatus()
        {
            var status = NxIMUDevice.GetImuUpdateStatus();            
            // State 17 is raised on every poll even when nothing changed. Any other status is
            // raised only on a change in state or percentage, so 40% then 41% raises, but a
            // repeated 41% does not.
            if (status.m_nState == 17 || ((status.m_nState != m_ImuUpdateStatus.m_nState) || (status.m_fPercentCompleted != m_ImuUpdateStatus.m_fPercentCompleted)))
            {
                m_ImuUpdateStatus = status;
                ImuUpdateStatusChanged.Invoke(this, status);
                m_LastImuUpdateStatusSent = DateTime.Now;
            }
        }

        private void TimeOutIfStatusNotReceived()
        {
            if (DateTime.Now - m_LastImuUpdateStatusSent > TimeSpan.FromMinutes(MAX_TIME_TO_WAIT_FOR_STATUS))
            {
                // Because the cached state becomes 999, the next poll that returns any other state
                // counts as a change, which raises it and resets the last-sent time. Until that
                // happens, this event repeats on every tick.
                m_ImuUpdateStatus.m_nState = NO_STATUS_RECEIVED_AFTER_MAX_WAIT;
                m_ImuUpdateStatus.m_fPercentCompleted = 0;
                ImuUpdateStatusChanged.Invoke(this, m_ImuUpdateStatus);
            }
        }

        public Boolean IsInvalidState()
        {
            return (m_ImuUpdateStatus.m_nState == NO_STATUS_RECEIVED_AFTER_MAX_WAIT);
        }        
    }
}
