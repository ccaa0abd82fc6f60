/*
 * Derives from Button and adds no members, so it behaves exactly like a Button.
 */
using System.Windows.Controls;

namespace WelmeTia.Controls
{
    public class ButtonControl : Button
    {
    }
}
