using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for CancelUserControl.xaml
    /// </summary>
    public partial class CancelUserControl : UserControlBase
    {
        /// <summary>
        /// Starts signalled so progress callbacks pass straight through until the cancel page is
        /// shown; only Reset blocks them.
        /// </summary>
        private static readonly ManualResetEvent s_resetCancelHoldProgressEvent = new ManualResetEvent(true);

        /// <summary>
        /// Holds the Controls created for user selection
        /// </summary>
        public CancelUserControl()
        {
            InitializeComponent();

            // These engine callbacks run off the UI thread, so each one can block in
            // WaitForCancelPageSelection without freezing this page.
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.Progress
                += this.BootstrapperApplication_Progress;
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.ExecuteProgress
                += this.BootstrapperApplication_ExecuteProgress;
            WixInstallBA.WixInstallBA.SetupModel.BootstrapperApplication.ExecuteMsiMessage
                += this.BootstrapperApplication_ExecuteMsiMessage;
        }

        /// <summary>
        /// IsVisibile call back for Cancel Page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CancelPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                // Showing the page closes the gate so engine progress halts while the user
                // decides; hiding it reopens the gate for both Cancel and Continue.
                if ((Boolean)e.NewValue)
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitCancelStart for User to select Cancel Option");

                    // Reset the Cancel process
                    // Based on the User selection CancelPage will be hidden and Cancel Process will be resumed by IsVisibleChanged routine
                    // or by ProgressPage based on User Selection
                    s_resetCancelHoldProgressEvent.Reset();
                    WixInstallBA.WixInstallBA.SetupViewModel.IsCancelEnabled = false;
                }
                else
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Set WaitCancelComplete for User to select Cancel Option");

                    // Resume the Cancel process
                    // Trigger for both Cancel and Continue Button Click
                    s_resetCancelHoldProgressEvent.Set();
                    WixInstallBA.WixInstallBA.SetupViewModel.IsCancelEnabled = true;
                }

                // If cancel option selected and started cancel
                // keep the Cancel option disabled
                if (WixInstallBA.WixInstallBA.SetupViewModel.InstallState == InstallState.Cancel)
                {
                    // Once cancellation has begun the cancel option must stay off, overriding the
                    // re-enable above.
                    WixInstallBA.WixInstallBA.SetupViewModel.IsCancelEnabled = false;
                }
            }
            catch
            { 
                // On any failure the gate is reopened so the engine is never left waiting
                // indefinitely.
                s_resetCancelHoldProgressEvent.Set();
            }
        }

        /// <summary>
        /// Wait for Cancel to hold
        /// </summary>
        private void WaitForCancelPageSelection()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }

            // Set the Cancel hold on this progress event
            // if cancelPage is visible for user select cancel option
            if (Dispatcher.Invoke(() => CancelPage.Visibility) == Visibility.Visible)
            {
                // The stopwatch only runs when a wait happens, so the elapsed time is logged only
                // for real pauses.
                stopwatch.Start();

                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "WaitCancelStarted");

                // Blocks the engine's callback thread until the page is hidden and the event is
                // set again.
                s_resetCancelHoldProgressEvent.WaitOne();
            }

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, string.Format("WaitCancelCompleted : {0}", stopwatch.ElapsedMilliseconds));
            }
        }

        private void BootstrapperApplication_Progress(object sender, ProgressEventArgs e)
        {
            WaitForCancelPageSelection();
        }

        private void BootstrapperApplication_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            WaitForCancelPageSelection();
        }

        private void BootstrapperApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            WaitForCancelPageSelection();
        }

        private void ContinueButton_Click(object sender, RoutedEventArgs e)
        {
            // Continue dismisses the modal page, which fires IsVisibleChanged and releases the
            // held progress.
            WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_ModalBack(sender, e, true);
        }
    }
}
