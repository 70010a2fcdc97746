/*
 * Shows a proxy credentials page when the view model's IsProxyAuthenticationNeeded value changes,
 * and retries the connection with what the user enters. The constructor binds a
 * ProxyAuthenticationViewModel to the user name and password panels and binds
 * IsProxyAuthenticationNeeded to a dependency property. That property's change callback waits for
 * the progress page to become current and then opens ProxyPage as a modal page. The retry button
 * passes the entered credentials to ResolveExternalPayload. Once IsInternet is true it saves them
 * and closes the modal; on an exception it clears the password and shows the try-again text.
 */
using System.Net;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using static WixInstallBA.WixInstallBA;
using Res = SetupPagesLib.Properties.Resources;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for ProxyUserControl.xaml
    /// </summary>
    public partial class ProxyUserControl
    {

        #region Members

        ProxyAuthenticationViewModel _proxyAuthenticationViewModel;

        #endregion Members

        #region Constructor

        public ProxyUserControl()
        {
            InitializeComponent();

            _proxyAuthenticationViewModel = new ProxyAuthenticationViewModel();

            UserNameStackPanel.DataContext = _proxyAuthenticationViewModel;
            PasswordStackPanel.DataContext = _proxyAuthenticationViewModel;

            var myBinding = new Binding
            {
                Path = new PropertyPath("IsProxyAuthenticationNeeded"),
                Source = _proxyAuthenticationViewModel
            };

            // From here on, changes of IsProxyAuthenticationNeeded run
            // IsProxyAuthenticationViewModelChangedCallBack; the view model must already exist
            // because it is the binding source.
            SetBinding(ProxySettingsNeededProperty, myBinding);
        }

        #endregion Constructor

        #region Event Handler

        /// <summary>
        /// Reset the Connection to download the files
        /// </summary>
        void ButtonClick_RetryConnection(object sender, RoutedEventArgs e)
        {

            try
            {
                // If this throws, the catch below runs; if it returns and IsInternet stays false,
                // nothing changes and the page stays open for another try.
                ResolveExternalPayload.Instance.TryObnoliaConnection(new NetworkCredential(UserNameTextBox.Text, PasswordBox.Password));
                if (ResolveExternalPayload.Instance.IsInternet)
                {
                    ProxyAuthenticationViewModel.Are.Set();
                    // Credentials are saved only after a working connection, under the bundle's
                    // WixBundleProviderKey value.
                    ProxyCredentialsStore.SaveCredentials(new NetworkCredential(UserNameTextBox.Text, PasswordBox.Password), SetupModel.SafeStringVariable("WixBundleProviderKey"));
                    SetupView.ButtonClick_PageChange_ModalBack(sender, e, false);
                }
            }
            catch
            {
                PasswordBox.Password = string.Empty;
                CredentialsTryAgain.Visibility = Visibility.Visible;
            }
        }

        #endregion Event Handler

        #region Properties

        public static readonly DependencyProperty ProxySettingsNeededProperty =
            DependencyProperty.Register(nameof(IsProxyAuthenticationViewModelProperty), typeof(object), typeof(ProxyUserControl),
                new PropertyMetadata(null, IsProxyAuthenticationViewModelChangedCallBack));

        public object IsProxyAuthenticationViewModelProperty
        {
            get => GetValue(ProxySettingsNeededProperty);

            set => SetValue(ProxySettingsNeededProperty, value);
        }

        /// <summary>
        /// The new value is not examined, so any change of the bound value leads to a display
        /// attempt.
        /// </summary>
        private static void IsProxyAuthenticationViewModelChangedCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            SetupModel.Engine.Log(LogLevel.Standard, "Display Page=" + nameof(ProxyUserControl.ProxyPage));

            if (SetupView != null)
            {
                if (d is ProxyUserControl proxyUserControl)
                {
                    CheckAndWaitForProgressPageAsLastPage();
                    // Need to Display this Page in Modal Popup so backgroud process are valid to Wait.
                    SetupView.ButtonClick_PageChange_Modal(null, null, proxyUserControl.ProxyPage, true);
                    SetupModel.Engine.Log(LogLevel.Standard, "Display called Page=" + nameof(ProxyUserControl.ProxyPage));
                    return;
                }
            }

            SetupModel.Engine.Log(LogLevel.Standard, "Cannot Display Page=ProxySettingsPage");
        }

        /// <summary>
        /// Polls every millisecond on the calling thread until CurrentPage and ProgressPage share a
        /// Name, and the counter ends it after 5001 passes, which takes at least about five
        /// seconds. A null ProgressPage or CurrentPage returns at once without the completion log.
        /// </summary>
        private static void CheckAndWaitForProgressPageAsLastPage()
        {
            SetupModel.Engine.Log(LogLevel.Standard, "Wait for " + nameof(CheckAndWaitForProgressPageAsLastPage));

            const uint MaxAllowedTime = 5000;
            uint counter = 0;

            while (true)
            {
                counter += 1;

                if (SetupView.ProgressPage is null)
                {
                    return;
                }

                if (SetupView.CurrentPage is null)
                {
                    return;
                }

                // The progress page is shown or the wait has timed out.
                if (SetupView.CurrentPage.Name == SetupView.ProgressPage.Name || counter > MaxAllowedTime)
                {
                    break;
                }

                System.Threading.Thread.Sleep(1);
            }

            SetupModel.Engine.Log(LogLevel.Standard, "Wait Completed for " + nameof(CheckAndWaitForProgressPageAsLastPage));
        }

        #endregion Properties
    }
}
