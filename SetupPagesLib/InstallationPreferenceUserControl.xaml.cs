/*
 * Code-behind for the installation-preference page, where the user picks a language and a default
 * or advanced install. A LanguageSelectionViewModel is shared by the language panel and the
 * Relaunch button. Each install button records its choice on SetupViewModel before asking
 * SetupView to move to the next page.
 */
using WixInstallBA.CLI;
using WixInstallBAControls;
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    public partial class InstallationPreferenceUserControl
    {
        private LanguageSelectionViewModel _languageSelectionViewModel;

        public InstallationPreferenceUserControl()
        {
            InitializeComponent();
            _languageSelectionViewModel = new LanguageSelectionViewModel();
            LanguageStackPanel.DataContext = _languageSelectionViewModel;
            RelaunchButton.DataContext = _languageSelectionViewModel;
        }

        private void InstallationPreferencePage_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if(SetupView.IsUISequenceContainsBackPage != true)
            {
                this.CancelButton.Visibility = System.Windows.Visibility.Visible;
                this.BackButton.Visibility = System.Windows.Visibility.Collapsed;
            }
            else
            {
                this.CancelButton.Visibility = System.Windows.Visibility.Collapsed;
                this.BackButton.Visibility = System.Windows.Visibility.Visible;
            }

            // Rechecked on every visibility change, so the default button is disabled whenever
            // CliConfigFile.IsImport is true at the moment the page is shown or hidden.
            DefaultInstallationButton.IsEnabled = !CliConfigFile.IsImport;
        }

        private void DefaultInstallationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            // The flag is set before the page-change call, so it is already in place when
            // navigation runs; the advanced handler sets it to false in the same order.
            SetupViewModel.IsDefaultInstallationSequence = true;
            SetupView.ButtonClick_PageChange_Next(sender, e);
        }

        private void AdvancedInstallationButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetupViewModel.IsDefaultInstallationSequence = false;
            SetupView.ButtonClick_PageChange_Next(sender, e);
        }
    }
}
