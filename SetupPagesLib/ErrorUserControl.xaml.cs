/*
 * Shows the end-of-setup error page and its links. The constructor-free wiring runs through a
 * dependency property that is bound to the view model's InstallState whenever the DataContext
 * changes. Its static callback reads the state and result from the shared SetupViewModel and
 * SetupModel, switches the window to this page for the failure states, and shows or hides the
 * requirements block. The three click handlers open the log link, the requirements link or the
 * folder holding the zipped logs, and the two async ones lock their link for three seconds.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for ErrorUserControl.xaml
    /// </summary>
    public partial class ErrorUserControl : EndUserControlBase
    {
        /// <summary>
        /// Dependency Property For Error User Control
        /// </summary>
        public static readonly DependencyProperty ErrorUserControlProperty =
          DependencyProperty.Register("InstallState", typeof(InstallState),
          typeof(ErrorUserControl), new PropertyMetadata(InstallState.Initializing,
          new PropertyChangedCallback(IsErrorOccuredCallBack)));

        public ErrorUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Data Context Changed Call Back for Error Page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ErrorPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The binding is rebuilt on each DataContext change with the new context as Source, so
            // the property follows the current view model. Nothing else in this class sets the
            // property, so without this binding the change callback would not run.
            var binding = new Binding
            {
                Path = new PropertyPath("InstallState"),
                Source = this.DataContext,
            };

            this.SetBinding(ErrorUserControlProperty, binding);
        }

        /// <summary>
        /// Error Occured Call Back for Error Control
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void IsErrorOccuredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Runs on every InstallState change. It does nothing while no setup view exists,
            // because the page switch below goes through that view.
            if ((d is ErrorUserControl errorPage) && (WixInstallBA.WixInstallBA.SetupView != null))
            {
                // The state is read from the view model rather than from e.NewValue. A DataContext
                // that is not a SetupViewModel ends the callback quietly.
                if (!(errorPage.DataContext is SetupViewModel viewModel))
                {
                    return;
                }

                // A Cancel, Failed or RolledBack state switches to this page; other states just
                // refresh the requirements link below.
                if (viewModel.InstallState == InstallState.Cancel || viewModel.InstallState == InstallState.Failed || viewModel.InstallState == InstallState.RolledBack)
                {
                    // Setup has ended in one of these states, so cancel is turned off before the
                    // page switch.
                    viewModel.IsCancelEnabled = false;

                    // The report link targets the log file path. The Uri constructor throws on an
                    // empty or relative path.
                    errorPage.HyperLinkErrorReportLink.NavigateUri = new Uri(WixInstallBA.WixInstallBA.SetupModel.LogFilePath);

                    // Change to Error Page
                    WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(null, null, errorPage.ErrorPage, true);

                    // Enable Close Button
                    viewModel.IsCloseButtonEnabled = true;
                }

                // Logged on every state change, not only for error states, so the log records the
                // result code at each transition.
                WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, $"ErrorPage Code: {WixInstallBA.WixInstallBA.SetupModel.Result}");

                // Show Kb link if error is due to windows requirements error
                if (WixInstallBA.WixInstallBA.SetupModel.Result == -2)
                {
                    // Only result -2 shows the requirements block, with its link set to the
                    // requirement URL. UpdateLayout applies the new visibility at once.
                    errorPage.KbReqUrl.NavigateUri = new Uri(WixInstallBA.WixInstallBA.SetupModel.KbRequirementUrl);
                    errorPage.KbTblock.Visibility = Visibility.Visible;
                    errorPage.UpdateLayout();
                }
                else
                {
                    // Every other result, including 0, collapses the block again, so a block shown
                    // for an earlier state does not linger.
                    errorPage.KbTblock.Visibility = Visibility.Collapsed;
                    errorPage.UpdateLayout();
                }
            }
        }

        /// <summary>
        /// Provide HyperLinlk Support for Error Report
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void HyperLinkErrorReport_Click(object sender, RoutedEventArgs e)
        {
            // The link is opened only when its target string is non-empty.
            if (string.IsNullOrEmpty(this.HyperLinkErrorReportLink.NavigateUri.ToString()))
            {
                return;
            }

            // The spinner is shown and the link is disabled for three seconds after launching, so
            // repeated clicks in that time start nothing more.
            this.HyperLinkErrorReportSpinner.Visibility = Visibility.Visible;
            this.HyperLinkErrorReportLink.IsEnabled = false;
            try
            {
                Process.Start(this.HyperLinkErrorReportLink.NavigateUri.ToString());

                await Task.Delay(3000);
            }
            finally
            {
                // The finally block re-enables the link and hides the spinner even when
                // Process.Start throws.
                this.HyperLinkErrorReportLink.IsEnabled = true;
                this.HyperLinkErrorReportSpinner.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Provide HyperLinlk Support for KB Error Report
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void KbReqUrl_Click(object sender, RoutedEventArgs e)
        {

            // This uses the same empty-target check as the report link, but with no spinner or
            // delay.
            if (string.IsNullOrEmpty(this.KbReqUrl.NavigateUri.ToString()))
            {
                return;
            }

            Process.Start(this.KbReqUrl.NavigateUri.ToString());
        }

        private async void HyperLinkZipAllLogFiles_Click(object sender, RoutedEventArgs e)
        {
            // Only a SetupViewModel DataContext supplies the zip path, so any other context
            // ignores the click.
            if (!(DataContext is SetupViewModel viewModel))
            {
                return;
            }

            // If the zip file is absent, the click does nothing.
            if (File.Exists(viewModel.ZipPathAllLogFiles))
            {
                this.HyperLinkAllLogFilesSpinner.Visibility = Visibility.Visible;
                this.HyperLinkAllLogFilesLink.IsEnabled = false;

                try
                {
                    // Explorer's /Select switch opens the containing folder with the file
                    // highlighted. The path is quoted so spaces survive, so C:\Logs\a b.zip
                    // becomes /Select, "C:\Logs\a b.zip".
                    string arguments = "/Select, \"" + viewModel.ZipPathAllLogFiles + "\"";
                    Process.Start(new ProcessStartInfo("Explorer.exe", arguments));
                    // This is the same three-second lock as the report link.
                    await Task.Delay(3000);
                }
                finally
                {
                    this.HyperLinkAllLogFilesSpinner.Visibility = Visibility.Hidden;
                    this.HyperLinkAllLogFilesLink.IsEnabled = true;
                }
            }
        }
    }
}
