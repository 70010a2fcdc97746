/*
 * Backs the deployment image settings page and keeps SetupModel.LayoutUIMode in step with the
 * chosen UI mode. One LayoutSettingsViewModel is shared by the radio panel, the image path
 * selector and the Next button. Clicking a label runs the view model's LayoutUIMode command with
 * the mode name and then checks the matching radio button. A checked radio button writes its
 * Display value into SetupModel by matching on the button's Name.
 */
using System;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    public partial class DeploymentImageSettingsUserControl
    {
        /// <summary>
        /// Created once per control and never replaced, so all three bound elements read and write
        /// the same view model.
        /// </summary>
        private LayoutSettingsViewModel _layoutSettingsViewModel;

        public DeploymentImageSettingsUserControl()
        {
            InitializeComponent();
            _layoutSettingsViewModel = new LayoutSettingsViewModel();
            // The same instance is given to all three elements, so the path chosen and the Next
            // button's state come from one view model.
            RadioStackPanel.DataContext = _layoutSettingsViewModel;
            DeploymentImagePathSelection.DataContext = _layoutSettingsViewModel;
            NextButton.DataContext = _layoutSettingsViewModel;

            //By default select pasiveUI.
            PassiveUIRadioButton.IsChecked = true;
        }

        /// <summary>
        /// Runs when the page is shown and when it is hidden. If the back-page flag is anything but
        /// true, Cancel is shown and Back collapsed; otherwise the reverse. Exactly one of the two
        /// buttons is ever visible.
        /// </summary>
        private void DeploymentImageSettingsPage_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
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

        /// <summary>
        /// Only a checked button changes the mode. The match is on the exact Name string, so a
        /// button whose name is none of the three leaves SetupModel.LayoutUIMode unchanged.
        /// </summary>
        private void RadioButton_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            var radioButton = sender as RoundedRadioButton;
            if (radioButton.IsChecked.Value)
            {
                // Ensure that command of radioButton consistence with SetupModel.LayoutUIMode
                if (radioButton.Name.Equals("FullUIRadioButton"))
                {
                    SetupModel.LayoutUIMode = Display.Full;
                }
                else if (radioButton.Name.Equals("PassiveUIRadioButton"))
                {
                    SetupModel.LayoutUIMode = Display.Passive;
                }
                else if (radioButton.Name.Equals("NoUIRadioButton"))
                {
                    SetupModel.LayoutUIMode = Display.None;
                }
            }
        }

        /// <summary>
        /// Runs the view model command first, passing the enum name as text
        /// (Display.Passive.ToString() gives "Passive"). It then checks the button, so the visual
        /// selection follows the command.
        /// </summary>
        private void SelectLayoutMode(RoundedRadioButton radioButton, string layoutMode)
        {
            _layoutSettingsViewModel.LayoutUIMode.Execute(layoutMode);
            radioButton.IsChecked = true;
        }

        /// <summary>
        /// Each label handler pairs one radio button with its Display value, so clicking the text
        /// beside a button selects the same mode as the button itself.
        /// </summary>
        private void FullUILabel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectLayoutMode(FullUIRadioButton, Display.Full.ToString());
        }

        private void PassiveUILabel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectLayoutMode(PassiveUIRadioButton, Display.Passive.ToString());
        }

        private void NoUILabel_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            SelectLayoutMode(NoUIRadioButton, Display.None.ToString());
        }
    }
}
