/*
 * Code-behind for the install-directory page. One InstallDirectoryViewModel is the DataContext of
 * the install panel, the desktop-shortcut checkbox and the Next button. Visibility changes show
 * either Cancel or Back, depending on whether the setup UI sequence has a back page.
 */
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    public partial class InstallDirectorySelectionUserControl
    {
        private InstallDirectoryViewModel _installDirectoryViewModel;

        public InstallDirectorySelectionUserControl()
        {
            InitializeComponent();
            _installDirectoryViewModel = new InstallDirectoryViewModel();
            InstallStackPanel.DataContext = _installDirectoryViewModel;
            DesktopShortcutCheckBox.DataContext = _installDirectoryViewModel;
            NextButton.DataContext = _installDirectoryViewModel;
        }

        /// <summary>
        /// Back replaces Cancel only when the flag is exactly true; any other value keeps Cancel
        /// visible.
        /// </summary>
        private void InstallDirectorySelectionPage_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (SetupView.IsUISequenceContainsBackPage != true)
            {
                this.CancelButton.Visibility = System.Windows.Visibility.Visible;
                this.BackButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.CancelButton.Visibility = System.Windows.Visibility.Collapsed;
                this.BackButton.Visibility = System.Windows.Visibility.Visible;
            }
        }
    }
}
