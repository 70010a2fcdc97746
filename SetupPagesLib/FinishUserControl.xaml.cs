using System;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Data;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for FinishUserControl.xaml
    /// </summary>
    public partial class FinishUserControl : EndUserControlBase
    {
        /// <summary>
        /// Bound to the view model's InstallState; each change runs IsFinishOccuredCallBack, which
        /// switches to this page on success.
        /// </summary>
        public static readonly DependencyProperty FinishUserControlProperty =
           DependencyProperty.Register("InstallState", typeof(InstallState),
           typeof(FinishUserControl), new PropertyMetadata(InstallState.Initializing,
           new PropertyChangedCallback(IsFinishOccuredCallBack)));

        /// <summary>
        /// Holds the Controls created for user selection
        /// </summary>
        public FinishUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Call back function triggered during End Page
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void FinishPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var binding = new Binding
            {
                Path = new PropertyPath("InstallState"),
                Source = this.DataContext,
            };
            // Rebinding on every DataContext change keeps the callback tied to the current view
            // model.
            this.SetBinding(FinishUserControlProperty, binding);
        }

        /// <summary>
        /// Button click call back to close the application and allow a restart at completion
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        public void ButtonClick_CloseApplicationRestart(object sender, RoutedEventArgs e)
        {
            // Lets the engine restart the machine when the bundle completes; it must be set before
            // closing.
            WixInstallBA.WixInstallBA.SetupModel.Engine.SetVariableString("BeRestartAllowedAtCompletion", "1", false);
            this.ButtonClick_CloseApplication(sender, e);
        }

        /// <summary>
        /// Call back to close the application
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void ButtonClick_CloseApplication(object sender, RoutedEventArgs e)
        {
            base.ButtonClick_CloseApplication(sender, e);
        }

        protected void ButtonClick_CloseApplicationLaunchPostInstallApplication(object sender, RoutedEventArgs e)
        {
            // Get post installation applicaton that will be launched from settings
            string applicationToLaunchAfterInstallation = WixInstallBA.WixInstallBA.SetupViewModel.ApplicationToLaunchAfterInstallation;

            // Arguments come from a bundle variable and are passed as they are to the launched
            // program.
            string applicationToLaunchAfterInstallationArgs = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("BeApplicationToLaunchAfterInstallationArgs");

            // An empty path or a missing file only skips the launch; the installer closes in every
            // case.
            if (!string.IsNullOrEmpty(applicationToLaunchAfterInstallation))
            {
                if (File.Exists(applicationToLaunchAfterInstallation))
                { 
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Launching application " + applicationToLaunchAfterInstallation + " " + applicationToLaunchAfterInstallationArgs);
                    Process.Start(applicationToLaunchAfterInstallation, applicationToLaunchAfterInstallationArgs);
                }
                else
                {
                    WixInstallBA.WixInstallBA.SetupModel.Engine.Log(LogLevel.Standard, "Cannot find application " + applicationToLaunchAfterInstallation);
                }
            }

            base.ButtonClick_CloseApplication(sender, e);
        }

        /// <summary>
        /// All log files link click handler of Finish page.
        /// Opens Explorer with the zipped log files selected.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void HyperLinkZipAllLogFiles_Click(object sender, RoutedEventArgs e)
        {
            if (!(DataContext is SetupViewModel viewModel))
            {
                return;
            }

            // Explorer opens with the archive selected only if the zip exists.
            if (File.Exists(viewModel.ZipPathAllLogFiles))
            {
                string arguments = "/Select, \"" + viewModel.ZipPathAllLogFiles + "\"";
                Process.Start(new ProcessStartInfo("Explorer.exe", arguments));
            }
        }

        /// <summary>
        /// Finish Occured Call Back for Finish Control
        /// </summary>
        /// <param name="d"></param>
        /// <param name="e"></param>
        private static void IsFinishOccuredCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if ((d is FinishUserControl finishPage) && (WixInstallBA.WixInstallBA.SetupView != null))
            {
                if (!(finishPage.DataContext is SetupViewModel viewModel))
                {
                    return;
                }

                // Only a Success state reaches the finish page; other states leave the current
                // page as it is.
                if (viewModel.InstallState == InstallState.Success)
                {
                    viewModel.IsCancelEnabled = false;

                    // Check if any of the feature failed to Install
                    foreach (FeatureViewModel feature in viewModel.FlatenedFeatureList)
                    {
                        // A feature that was cancelled, rolled back or failed flags a non-vital
                        // failure; every other feature row is collapsed so only failed ones stay
                        // listed.
                        if (feature.InstallState.Equals(InstallState.Cancel) || feature.InstallState.Equals(InstallState.Rollback) || feature.InstallState.Equals(InstallState.Failed))
                        {
                            // We can show non vital failure message to user
                            viewModel.InstallFailedForAFeature = true;
                        }
                        else
                        {
                            // Display nothing for others
                            feature.VisibilityOnInstallStatus = "Collapsed";
                        }
                    }

                    // Change to Finish Page
                    WixInstallBA.WixInstallBA.SetupView.ButtonClick_PageChange_Modal(null, null, finishPage.FinishPage, true);

                    // Enable Close Button
                    viewModel.IsCloseButtonEnabled = true;
                }
            }
        }
    }
}
