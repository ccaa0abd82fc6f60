/*
 * Wraps an inner toggle, cmdOnOff, which holds the actual state, and passes Resolution, Value and
 * Disabled straight through to it. Its own job is to show one of two labels, lblOn or lblOff, to
 * match that state. Changes from the inner toggle are passed on through this control's
 * ValueChanged event. Setting Disabled switches to the Off label, and every label update runs on
 * the control's UI thread.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace WelmeTia.Controls
{
    /// <summary>
    /// Interaction logic for ToggleOnOff.xaml
    /// </summary>
    public partial class ToggleOnOff : UserControl, IWavesControlBool
    {
        public double Resolution
        {
            set
            {
                cmdOnOff.Resolution = value;
            }
            get
            {
                return cmdOnOff.Resolution;
            }
        }
        public bool Value
        {
            get
            {
                return cmdOnOff.Value;
            }
            set
            {
                cmdOnOff.Value = value;
                // While disabled, the new value still reaches cmdOnOff but the Off label stays; it
                // appears once Disabled is cleared.
                if(!Disabled)
                    SetValueText(value);
            }
        }
        public bool Disabled
        {
            get
            {
                return cmdOnOff.Disabled;
            }
            set
            {
                cmdOnOff.Disabled = value;
                // Example: with Value true, Disabled = true shows Off, and Disabled = false reads
                // cmdOnOff.Value back and shows On.
                if (value)
                {
                    SetValueText(false);
                }
                else
                {
                    SetValueText(cmdOnOff.Value);
                }
            }
        }

        public ToggleOnOff()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Updates the labels first, then raises ValueChanged with this control as the sender
        /// rather than the inner toggle.
        /// </summary>
        private void cmdOnOff_ValueChanged(IWavesControlBool sender, bool value)
        {
            SetValueText(value);
            if (ValueChanged != null)
                ValueChanged(this, value);
        }

        public event BoolValueChangedDelegate ValueChanged;

        void SetValueText(bool value)
        {

            // a call from another thread is handed to the control's own thread
            if (!Dispatcher.CheckAccess())
            {
                // Invoke blocks until the UI thread has run the update, so the labels are changed
                // before SetValueText returns.
                Dispatcher.Invoke(DispatcherPriority.Normal, new System.Action(() => {
                    SetValueTextDispatcher(value);
                }));
                return;
            }
            SetValueTextDispatcher(value);
        }
        void SetValueTextDispatcher(bool value)
        {
            // Hidden, unlike Collapsed, keeps each label's layout space, so switching labels does
            // not resize the control.
            if (value == true)
            {
                lblOff.Visibility = Visibility.Hidden;
                lblOn.Visibility = Visibility.Visible;
            }
            else
            {
                lblOn.Visibility = Visibility.Hidden;   
                lblOff.Visibility = Visibility.Visible;
            }
        }
    }
}
