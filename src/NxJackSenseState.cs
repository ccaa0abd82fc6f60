/*
 * Registers itself with APIConnector as the NxJackSenseState value and starts a one-shot
 * four-second DispatcherTimer. Until that timer ticks, values written to Value are stored but
 * ValueChanged is not raised. After the tick, every write publishes the new value. Resolution is
 * not supported.
 */
using MaxxAudioPro;
using System;
using System.Windows.Threading;

namespace WelmeTia
{
    public class NxJackSenseState : IWavesControlInt
    {
        /// <summary>
        /// Returned by Value until the first write.
        /// </summary>
        int m_Value = 1;
        bool m_IsLoaded = false;
        DispatcherTimer m_LoadedTimer;

        // event published when the value is changed
        public event IntValueChangedDelegate ValueChanged;

        public NxJackSenseState()
        {
            APIConnector.LoadControlValueType(this, APIValueType.NxJackSenseState);
            StartLoadedTimer();
        }

        private void StartLoadedTimer()
        {
            if (m_LoadedTimer == null)
            {
                m_LoadedTimer = new DispatcherTimer();
                m_LoadedTimer.Tick += LoadedTimer_Tick;
                // TimeSpan(days, hours, minutes, seconds, milliseconds), so this is a four-second
                // delay.
                m_LoadedTimer.Interval = new TimeSpan(0, 0, 0, 4, 0);
            }
            m_LoadedTimer.Start();
        }

        void LoadedTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping first makes the tick fire once; m_IsLoaded is never set back to false
                // afterwards.
                m_LoadedTimer.Stop();
                m_IsLoaded = true;
            }
            catch (Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }

        /// <summary>
        /// Any read or write of Resolution throws, so callers must not use it for this control.
        /// </summary>
        public double Resolution { 
            get
            {
                throw new NotSupportedException();
            }
            set
            {
                throw new NotSupportedException();
            }
        }
        public int Value
        {
            get 
            {
                return m_Value;
            }
            set 
            {
                // The value is kept even while the change is not yet published.
                m_Value = value;

                // the change is published only once loading has finished
                if (ValueChanged != null && m_IsLoaded)
                {
                    ValueChanged(this, value);
                }
            }
        }
    }
}
