/*
 * Code-behind for the pending-restart page. Exit calls SetupView.Close. Continue clears the
 * deferred-reboot flag, then calls the modal back page change without its flag, then the next page
 * change, in that order.
 */
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    public partial class PendingRestartUserControl
    {
        public PendingRestartUserControl()
        {
            InitializeComponent();
        }

        private void ExitButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetupView.Close();
        }

        private void ContinueButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            SetupViewModel.IsRebootPendingDeferred = false;
            SetupView.ButtonClick_PageChange_ModalBack(sender, e, false);
            SetupView.ButtonClick_PageChange_Next(sender, e);
        }
    }
}
