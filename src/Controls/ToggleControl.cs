/*
 * Wraps a ToggleButton as an IWavesControlBool, so it can be passed where that interface is
 * expected, as MainWindow does with tglPower. Value maps to IsChecked, and Disabled maps to the
 * inverse of IsEnabled.
 */
using System.Windows.Controls.Primitives;

namespace WelmeTia.Controls
{
    // a user's click flips Value and raises ValueChanged; setting Value in code raises nothing
    public class ToggleControl : ToggleButton, IWavesControlBool
    {
        public event BoolValueChangedDelegate ValueChanged;

        public double Resolution { get; set; }

        public bool Value
        {
            // An indeterminate IsChecked of null reads as false.
            get { return IsChecked == true; }
            set { IsChecked = value; }
        }

        public bool Disabled
        {
            get { return !IsEnabled; }
            set { IsEnabled = !value; }
        }

        protected override void OnToggle()
        {
            // base.OnToggle flips IsChecked first, so the event carries the new state.
            base.OnToggle();
            if (ValueChanged != null)
            {
                ValueChanged(this, Value);
            }
        }
    }
}
