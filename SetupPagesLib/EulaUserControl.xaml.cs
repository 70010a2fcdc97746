/*
 * Sets up the license page each time its visibility changes. It shows either Cancel or Back,
 * depending on whether the UI sequence has a back page. It titles the action button for the
 * planned launch action. It re-renders an optional notice whose display flag and text come from
 * bundle variables, with a resource text as fallback.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WixToolset.BootstrapperApplicationApi;
using WixInstallBA;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for EulaUserControl.xaml
    /// </summary>
    public partial class EulaUserControl : UserControlBase
    {
        /// <summary>
        /// Bundle variables controlling the AI notice shown on this page.
        /// </summary>
        private const string DisplayAINoticeVariableName = "DisplayAINotice";
        /// <summary>
        /// This is read as a localizable string. An empty or whitespace value falls back to the
        /// built-in notice text.
        /// </summary>
        private const string AINoticeContentVariableName = "AINoticeContent";

        public EulaUserControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Visiblity Propert change event handler
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void EulaPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {

            //If no Back Page display only cancel button
            //Otherwise display only back button
            if (!WixInstallBA.WixInstallBA.SetupView.IsUISequenceContainsBackPage)
            {
                // Exactly one of the two buttons is visible. With no back page to return to,
                // Cancel is the only way off the page.
                this.CancelButton.Visibility = Visibility.Visible;
                this.BackButton.Visibility = Visibility.Collapsed;
            }
            else
            {
                this.CancelButton.Visibility = Visibility.Collapsed;
                this.BackButton.Visibility = Visibility.Visible;
            }

            // Install/Modify/Layout specific action button
            var plannedAction = WixInstallBA.WixInstallBA.SetupViewModel.PlannedAction;
            // Layout and Modify get their own title and tooltip. Every other action, Install
            // included, falls through to the install wording.
            switch (plannedAction)
            {
                case LaunchAction.Layout:
                    this.ActionButton.Content = Properties.Resources.General_LayoutButton_Title;
                    this.ActionButton.ToolTip = Properties.Resources.General_LayoutButton_ToolTip;
                    break;
                case LaunchAction.Modify:
                    this.ActionButton.Content = Properties.Resources.General_ModifyButton_Title;
                    this.ActionButton.ToolTip = Properties.Resources.General_ModifyButton_ToolTip;
                    break;
                default:
                    this.ActionButton.Content = Properties.Resources.General_InstallButton_Title;
                    this.ActionButton.ToolTip = Properties.Resources.General_InstallButton_ToolTip;
                    break;
            }

            // The notice is rebuilt on every visibility change, both when the page appears and
            // when it hides.
            UpdateAINotice();
        }

        /// <summary>
        /// Re-renders the AI notice on the page; called each time Eula visibility changes.
        /// </summary>
        private void UpdateAINotice()
        {
            // The border is collapsed when the flag is off, so no empty frame remains.
            var shouldDisplay = ShouldDisplayAINotice();
            this.AINoticeBorder.Visibility = shouldDisplay ? Visibility.Visible : Visibility.Collapsed;

            // Old inlines are cleared before any early return, so a notice shown earlier does not
            // keep its text.
            this.AINoticeText.Inlines.Clear();
            if (!shouldDisplay)
            {
                return;
            }

            var aiNoticeContent = WixInstallBA.WixInstallBA.SetupModel.GetLocalizableString(AINoticeContentVariableName);
            if (string.IsNullOrWhiteSpace(aiNoticeContent))
            {
                aiNoticeContent = Properties.Resources.Eula_AI_Notice_Text;
            }

            SetTextBlockWithRichContent(this.AINoticeText, aiNoticeContent);
        }

        private static bool ShouldDisplayAINotice()
        {
            // The variable is read through SafeStringVariable, and the comparison below calls
            // Equals on its result.
            var value = WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable(DisplayAINoticeVariableName);
            // The match ignores case, so "TRUE", "Yes" and "1" show the notice. Any other value,
            // such as "on" or "0", hides it.
            return value.Equals("true", StringComparison.InvariantCultureIgnoreCase) ||
                value.Equals("yes", StringComparison.InvariantCultureIgnoreCase) ||
                value.Equals("1", StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
