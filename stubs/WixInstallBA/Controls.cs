// Plain stand-in for the host's WPF controls (WixInstallBAControls) that the pages' XAML and code
// use: the page bases with their click handlers, and the styled controls as their plain WPF bases.
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;

namespace WixInstallBAControls
{
    public enum RoundedButtonType
    {
        Default,
        Cancel
    }

    public class RoundedButton : Button
    {
        public RoundedButtonType ButtonType { get; set; }
    }

    public class RoundedRadioButton : RadioButton { }

    public class RoundedCheckBox : CheckBox { }

    public class RoundedTextBox : TextBox { }

    public class InstructionalText : TextBlock { }

    public class CircularLoadingIndicator : ProgressBar
    {
        public CircularLoadingIndicator() => IsIndeterminate = true;
    }

    public class InfoCardButton : Button { }

    public class InstallListBox : ListBox { }

    /// <summary>A folder path box with a browse button.</summary>
    public class PathSelection : UserControl
    {
        private readonly TextBox _text = new TextBox();
        private readonly TextBlock _error = new TextBlock();

        public PathSelection()
        {
            var browse = new Button { Content = "..." };
            browse.Click += (s, e) => Click?.Invoke(this, e);
            Content = new StackPanel { Children = { _text, browse, _error } };
        }

        public event RoutedEventHandler Click;

        public string Text { get => _text.Text; set => _text.Text = value; }

        public string ErrorText { get => _error.Text; set => _error.Text = value; }
    }

    /// <summary>The dialog body with its OkButton, CancelButton and QuitButton in one panel.</summary>
    public class ModalDialog : UserControl
    {
        private readonly TextBlock _message = new TextBlock();

        public ModalDialog()
        {
            var panel = new StackPanel { Orientation = Orientation.Horizontal };
            NameScope.SetNameScope(this, new NameScope());
            foreach (var name in new[] { "OkButton", "CancelButton", "QuitButton" })
            {
                var button = new RoundedButton { Name = name, Content = name.Replace("Button", string.Empty) };
                panel.Children.Add(button);
                RegisterName(name, button);
            }
            Content = new StackPanel { Children = { _message, panel } };
        }

        public string Title { get; set; }

        public string Message { get => _message.Text; set => _message.Text = value; }
    }

    /// <summary>The base of the host's pages: the navigation handlers their XAML names.</summary>
    public class UserControlBase : UserControl
    {
        protected static WixInstallBA.Views.SetupView View => WixInstallBA.WixInstallBA.SetupView;

        /// <summary>Marks the run cancelled: the pages follow InstallState.Cancel, the extension stops the apply.</summary>
        protected void ButtonClick_CancelApplication(object sender, RoutedEventArgs e)
        {
            WixInstallBA.WixInstallBA.SetupModel.IsInstallationCancelled = true;
            WixInstallBA.WixInstallBA.SetupViewModel.InstallState = WixInstallBA.InstallState.Cancel;
        }

        protected void ButtonClick_PageChange_CancelPage(object sender, RoutedEventArgs e) => View.ButtonClick_PageChange_Modal(sender, e, View.Pages["CancelPage"], false);

        protected void ButtonClick_PageChange_Back(object sender, RoutedEventArgs e) => View.ButtonClick_PageChange_Back(sender, e);

        protected void ButtonClick_PageChange_Next(object sender, RoutedEventArgs e) => View.ButtonClick_PageChange_Next(sender, e);

        protected void ButtonClick_PageChange_ProgressPage(object sender, RoutedEventArgs e) => View.ButtonClick_PageChange_ProgressPage(sender, e);

        /// <summary>The stand-in has no folder picker: the path is typed into the box.</summary>
        protected void ButtonClick_BrowseFolder(object sender, RoutedEventArgs e)
        {
        }

        protected void Click_Launch_LicenseAgreementDocument(object sender, RoutedEventArgs e) => LaunchLicenseAgreement();

        protected void KeyDown_Launch_LicenseAgreementDocument(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter)
                LaunchLicenseAgreement();
        }

        /// <summary>Shows the content as the text block's text.</summary>
        protected void SetTextBlockWithRichContent(TextBlock textBlock, string content)
        {
            textBlock.Inlines.Clear();
            textBlock.Inlines.Add(new Run(content));
        }

        private static void LaunchLicenseAgreement()
        {
            var license = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleLicenseFile");
            if (license.Length > 0)
                Process.Start(license)?.Dispose();
        }
    }

    /// <summary>The base of the closing pages.</summary>
    public class EndUserControlBase : UserControlBase
    {
        protected virtual void ButtonClick_CloseApplication(object sender, RoutedEventArgs e) => View.Close();
    }
}
