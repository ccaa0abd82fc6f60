/*
 * Switches a ProgressBar into and out of its indeterminate animation, and Stop leaves Value
 * untouched.
 */
using System.Windows.Controls;

namespace WelmeTia.Controls
{
    // a busy indicator
    public class ProcessingBar : ProgressBar
    {
        public void Start()
        {
            IsIndeterminate = true;
        }

        public void Stop()
        {
            IsIndeterminate = false;
        }
    }
}
