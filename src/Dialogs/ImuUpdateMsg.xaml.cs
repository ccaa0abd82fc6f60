/*
 * A modal message box for the IMU update flow, whose set of buttons depends on the dialog type
 * passed in. The static ShowDialog builds one, parents it to the main window and returns true only
 * when the box closes with DialogResult true, which OK, Update Now and ImuUpdatePaired each
 * produce. ImuUpdateFailed instead closes without a result and raises a flag that
 * IsImuUpdateFailed reads back.
 */
using System.Windows;
using System.Windows.Input;
using System;
using System.Diagnostics;

namespace WelmeTia.Dialogs
{
	/// <summary>
	/// Interaction logic for ImuUpdateMsg.xaml
	/// </summary>
	public partial class ImuUpdateMsg : Window
	{
		public static bool ShowDialog(string Msg, ImuUpdateDlgType Type = ImuUpdateDlgType.Cancel)
		{

			ImuUpdateMsg iuMsg = new ImuUpdateMsg(Msg, Type);
			// Making the main window the owner keeps this box in front of it.
			iuMsg.Owner = App.Current.MainWindow;
			return iuMsg.ShowDialog() == true;
		}

		private bool m_imuUpdateFailed = false;

		public enum ImuUpdateDlgType
		{
			Update,

			OkCancel,

			OkHelp,
			
			Cancel
		};

		public ImuUpdateMsg() { }
		public ImuUpdateMsg(string text, ImuUpdateDlgType type = ImuUpdateDlgType.Cancel)
		{
			try
			{
				InitializeComponent();
			}
			catch (Exception e)
			{
				AppHelper.ErrorHandler(e, true);
			}

			lblText.Text = text;

			// Cancel, and any value not listed, fall to the default branch, which shows only the
			// OK button.
			switch (type)
			{
				case ImuUpdateDlgType.Update:
					this.cmdUpdateNow.Visibility = Visibility.Visible;
					this.cmdCancel.Visibility = Visibility.Visible;
					this.cmdOk.Visibility = Visibility.Collapsed;
					this.cmdHelp.Visibility = Visibility.Collapsed;
					break;

				case ImuUpdateDlgType.OkCancel:
					this.cmdUpdateNow.Visibility = Visibility.Collapsed;
					this.cmdCancel.Visibility = Visibility.Visible;
					this.cmdOk.Visibility = Visibility.Visible;
					this.cmdHelp.Visibility = Visibility.Collapsed;
					break;
				
				case ImuUpdateDlgType.OkHelp:
					this.cmdUpdateNow.Visibility = Visibility.Collapsed;
					this.cmdCancel.Visibility = Visibility.Collapsed;
					this.cmdOk.Visibility = Visibility.Visible;
					this.cmdHelp.Visibility = Visibility.Visible;
					break;
				
				default:
					this.cmdUpdateNow.Visibility = Visibility.Collapsed;
					this.cmdCancel.Visibility = Visibility.Collapsed;
					this.cmdOk.Visibility = Visibility.Visible;
					this.cmdHelp.Visibility = Visibility.Collapsed;
					break;
			}
		}

		private void cmdOK_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void cmdUpdateNow_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = true;
		}

		private void cmdWinClose_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		/// <summary>
		/// Hands a support web address to Process.Start. A failure is only logged, and the dialog
		/// stays open because no DialogResult is set.
		/// </summary>
		private void cmdHelp_Click(object sender, RoutedEventArgs e)
		{
			try
			{
				Process.Start("http://support.example/nx/support");
			}
			catch (Exception ex)
			{
				AppHelper.LogAppend(ex);
			}
		}

		private void cmdCancel_Click(object sender, RoutedEventArgs e)
		{
			this.DialogResult = false;
		}

		private void MovePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}

		/// <summary>
		/// Close without a DialogResult means ShowDialog does not return true. Callers that hold
		/// the instance check IsImuUpdateFailed to tell a failure apart from a cancel, since the
		/// static helper does not expose its instance.
		/// </summary>
		public void ImuUpdateFailed()
		{
			m_imuUpdateFailed = true;
			Close();
		}

		public void ImuUpdatePaired()
		{
			this.DialogResult = true;
		}
		public bool IsImuUpdateFailed()
		{
			return m_imuUpdateFailed;
		}
	}
}
