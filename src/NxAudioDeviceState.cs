/*
 * Holds an integer control value that starts at -1, and its setter raises ValueChanged on every
 * assignment, even one that repeats the current value. Two seconds after construction, a one-shot
 * dispatcher timer loads the NxDisableState value through APIConnector and then clears the
 * just-initialized flag. IsAppJustInitialized therefore reads true until that load completes.
 */
using System;
using System.Windows.Threading;

namespace WelmeTia
{
    public class NxAudioDeviceState : IWavesControlInt
    {
        public event IntValueChangedDelegate ValueChanged;
        public double Resolution { get; set; }

        public Boolean IsAppJustInitialized
        {
            get { return m_bIsApplicationJustInitialized; }
        }

        private int m_Value = -1;
        public int Value
        {
            get { return m_Value; }
            set 
            {
                m_Value = value;
                if (ValueChanged != null)
                {
                    ValueChanged(this, value);
                }
            }
        }

        private Boolean m_bIsApplicationJustInitialized = true;
        private DispatcherTimer m_LoadedTimer;

        public NxAudioDeviceState()
        {
            StartLoadedTimer();
        }

        private void StartLoadedTimer()
        {
            if (m_LoadedTimer == null)
            {
                m_LoadedTimer = new DispatcherTimer();
                m_LoadedTimer.Tick += new EventHandler(LoadedTimer_Tick);
                m_LoadedTimer.Interval = new TimeSpan(0, 0, 0, 2, 0);
            }
            m_LoadedTimer.Start();
        }

        void LoadedTimer_Tick(object sender, EventArgs e)
        {
            try
            {
                // Stopping first makes the timer fire only once. If the load throws, the flag
                // stays true and no retry is scheduled.
                m_LoadedTimer.Stop();                
                APIConnector.LoadControlValueType(this, MaxxAudioPro.APIValueType.NxDisableState);
                m_bIsApplicationJustInitialized = false;
            }
            catch (System.Exception ex)
            {
                AppHelper.ErrorHandler(ex, true);
            }
        }
    }
}
