/*
 * Shows a modal message dialog whose visible buttons depend on the chosen type. Yes and OK set
 * DialogResult to true, while No and the close button set it false, which closes a window opened
 * with ShowDialog. Afterwards the caller can read the do-not-show toggle as 1 or 0.
 */
using System.Windows;
using System.Windows.Input;

namespace WelmeTia.Dialogs
{
	/// <summary>
	/// Interaction logic for MsgBox.xaml
	/// </summary>
	public partial class MsgBox : Window
	{
		public enum MsgBoxType
		{
			OK,
			YesNo,
			YesNoDoNotShow
		};

		public MsgBox(string text, MsgBoxType type = MsgBoxType.OK)
		{
			InitializeComponent();

			lblText.Text = text;

			// The type only switches visibility, and Hidden still reserves layout space, unlike
			// Collapsed.
			switch (type)
			{
				case MsgBoxType.YesNo:
					this.cmdOK.Visibility = Visibility.Hidden;
					this.cmdYes.Visibility = Visibility.Visible;
					this.cmdNo.Visibility = Visibility.Visible;

					break;
				
				case MsgBoxType.YesNoDoNotShow:
					this.cmdOK.Visibility = Visibility.Hidden;
					this.cmdYes.Visibility = Visibility.Visible;
					this.cmdNo.Visibility = Visibility.Visible;
					this.cmdDontShow.Visibility = Visibility.Visible;
					this.lblDontShow.Visibility = Visibility.Visible;

					break;
				
				// Any type other than the two Yes/No types uses the OK-only layout.
				default:
					this.cmdYes.Visibility = Visibility.Hidden;
					this.cmdNo.Visibility = Visibility.Hidden;
					this.cmdOK.Visibility = Visibility.Visible;

					break;
			}
		}

		private void MovePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			// DragMove moves the window and must be called while the left mouse button is down.
			this.DragMove();
		}

		private void cmdOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void cmdWinClose_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		private void cmdYes_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void cmdNo_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		public int GetDoNotShowValue()
		{
			// A set toggle returns 1 and a cleared one returns 0.
			return cmdDontShow.Value ? 1 : 0;
		}

		private void lblDontShow_MouseDown(object sender, MouseButtonEventArgs e)
		{
			// Clicking the label flips the toggle, so the text works as part of the control.
			cmdDontShow.Value = !cmdDontShow.Value;
		}
	}
}
