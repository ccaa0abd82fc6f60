/*
 * A modal progress window for an IMU update with two panels: an in-progress panel shown at start,
 * and a result panel swapped in once updateProgress reports a state. Numeric progress is mirrored
 * onto two progress bars and label text onto two text blocks, so whichever panel is visible stays
 * current. m_isRunning turns true on any progress report and false when the window is dismissed by
 * cancel or OK.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace WelmeTia.Dialogs
{
	/// <summary>
	/// Interaction logic for ImuUpdateProgress.xaml
	/// </summary>
	public partial class ImuUpdateProgress : Window
	{
		public enum UpdateProgressState
		{
			FirstStepCompleted = 0,
			Completed = 100,
			Failed = -1
		}
		private bool m_isRunning = false;

		public ImuUpdateProgress()
		{
			InitializeComponent();

			lblText.Text = AppHelper.GetResource("IMU_UPDATE_InProgress");
			pnlUpdateProgress.Visibility = Visibility.Visible;
			pnlUpdateResult.Visibility = Visibility.Hidden;

		}

		/// <summary>
		/// lblTxt must not be null, since Equals is called on it. The equality checks skip
		/// assignments that would change nothing.
		/// </summary>
		public void SetLabel(String lblTxt)
		{
			if (!lblTxt.Equals(lblText.Text))
			{
				lblText.Text = lblTxt;
			}
			if (!lblTxt.Equals(lblResultText.Text))
			{
				lblResultText.Text = lblTxt;
			}

		}
		public void updateProgress(UpdateProgressState progress)
		{
			if (progress == UpdateProgressState.Failed)
			{
				lblResultText.Text = AppHelper.GetResource("IMU_UPDATE_Fail");
				pnlUpdateProgress.Visibility = Visibility.Hidden;
				pnlUpdateResult.Visibility = Visibility.Visible;
				cmdOk.Visibility = Visibility.Visible;
				cmdSecondStepCancel.Visibility = Visibility.Hidden;
			}
			else if (progress == UpdateProgressState.FirstStepCompleted)
			{
				// The float literal selects the numeric overload, which fills both bars to 100
				// before the result panel appears.
				updateProgress(100f);
				lblResultText.Text = AppHelper.GetResource("IMU_UPDATE_First_Step_Completed");
				pnlUpdateProgress.Visibility = Visibility.Hidden;
				pnlUpdateResult.Visibility = Visibility.Visible;
				cmdOk.Visibility = Visibility.Hidden;
				cmdSecondStepCancel.Visibility = Visibility.Visible;
			}
			else if (progress == UpdateProgressState.Completed)
			{
				lblResultText.Text = AppHelper.GetResource("IMU_UPDATE_Successful");
				updateProgress(100f);
				pnlUpdateProgress.Visibility = Visibility.Hidden;
				pnlUpdateResult.Visibility = Visibility.Visible;

				cmdOk.Visibility = Visibility.Visible;
				cmdSecondStepCancel.Visibility = Visibility.Hidden;

			}
			// This is set after every state, Failed included, so IsRunning stays true until Cancel
			// or OK resets it.
			m_isRunning = true;
		}
		public void updateProgress(float progress)
		{
			m_isRunning = true;
			progressOTAU.Value = progress;
			progressResultOTAU.Value = progress;
		}

		public bool IsRunning()
		{
			return m_isRunning;
		}
		/// <summary>
		/// Setting DialogResult closes the window and is only valid while it is open through
		/// ShowDialog; WPF throws otherwise.
		/// </summary>
		public void Cancel()
		{
			m_isRunning = false;
			DialogResult = false;
		}
		private void cmdWinClose_Click(object sender, RoutedEventArgs e)
		{
			Cancel();
		}

		private void cmdCancel_Click(object sender, RoutedEventArgs e)
		{
			Cancel();
		}


		/// <summary>
		/// Setting DialogResult closes the modal window, so the Bluetooth settings call runs while
		/// the window is still open.
		/// </summary>
		private void cmdOK_Click(object sender, RoutedEventArgs e)
		{
			AppHelper.DisplayBluetoothSettings();
			m_isRunning = false;
			DialogResult = true;
		}

		private void MovePanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
		{
			this.DragMove();
		}
	}
}
