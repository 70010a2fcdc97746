/*
 * Drives maintenance navigation through three dependency properties bound to the DataContext's
 * InstallState, PlannedAction and MaintenanceModeAction. A DataContext change binds InstallState.
 * When that becomes InstalledMaintenance, the UI moves to "Maintenance" unless the command asked
 * for repair, modify or uninstall, and the other two bindings are attached. After that, changes to
 * either one move the UI sequence to the page named after the planned action. This happens only
 * when the maintenance page is visible or the display level is above Passive.
 */
using System;
using System.Linq;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    public partial class MaintenanceUserControl
    {
        /// <summary>
        /// The only actions with their own pages; the callbacks ignore any other planned action.
        /// </summary>
        static readonly LaunchAction[] s_maintenanceActions = { LaunchAction.Repair, LaunchAction.Modify,
          LaunchAction.Uninstall };

        private static System.Windows.DependencyProperty s_maintenanceUserControlProperty;

        private static System.Windows.DependencyProperty s_maintenanceUserControlPlannedActionProperty;

        private static System.Windows.DependencyProperty s_maintenanceUserControlActionModifiedProperty;

        public MaintenanceUserControl()
        {
            InitializeComponent();
            // With ??=, each property is registered only by the first instance, since registering
            // the same name on the same owner type a second time throws. The callback fires only
            // when a bound value differs from the default, so a state that stays at Detecting
            // never triggers it.
            s_maintenanceUserControlProperty ??= System.Windows.DependencyProperty.Register("InstallState",
            typeof(WixInstallBA.InstallState), typeof(MaintenanceUserControl),
            new System.Windows.PropertyMetadata(WixInstallBA.InstallState.Detecting,
            new System.Windows.PropertyChangedCallback(IsMaintenanceModeOccurredCallback)));

            s_maintenanceUserControlPlannedActionProperty ??= System.Windows.DependencyProperty.Register("PlannedAction",
            typeof(LaunchAction), typeof(MaintenanceUserControl),
            new System.Windows.PropertyMetadata(LaunchAction.Unknown,
            new System.Windows.PropertyChangedCallback(IsPlannedActionChangeOccurredCallBack)));

            s_maintenanceUserControlActionModifiedProperty ??= System.Windows.DependencyProperty.Register("MaintenanceModeAction",
            typeof(string), typeof(MaintenanceUserControl),
            new System.Windows.PropertyMetadata(string.Empty,
            new System.Windows.PropertyChangedCallback(IsActionModifiedChangeOccurredCallBack)));
        }

        private void MaintenancePage_IsVisibleChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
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
        /// The Source is the DataContext object captured at this moment, so the binding is rebuilt
        /// on every DataContext change instead of following it automatically.
        /// </summary>
        private void MaintenancePage_DataContextChanged(object sender, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            System.Windows.Data.Binding installStateBinding = new System.Windows.Data.Binding()
            {
                Path = new System.Windows.PropertyPath("InstallState"),
                Source = this.DataContext
            };
            this.SetBinding(s_maintenanceUserControlProperty, installStateBinding);
        }

        private static void IsMaintenanceModeOccurredCallback(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (!(d is MaintenanceUserControl maintenanceUserControl))
            {
                return;
            }
            if (!(maintenanceUserControl.DataContext is SetupViewModel viewModel))
            {
                return;
            }
            // Nothing happens until SetupView exists and the state is InstalledMaintenance. Before
            // that, planned-action changes cannot navigate because their bindings are not yet
            // attached.
            if (SetupView == null || viewModel.InstallState != WixInstallBA.InstallState.InstalledMaintenance)
            {
                return;
            }
            // If the command action is anything else, such as Install, the user is first shown the
            // Maintenance page to choose an action.
            if (!s_maintenanceActions.Contains(WixInstallBA.WixInstallBA.SetupModel.Command.Action))
            {
                SetupView.UpdateCurrentPageAndUISequence("Maintenance");
            }
            System.Windows.Data.Binding PlannedActionBinding = new System.Windows.Data.Binding()
            {
                Path = new System.Windows.PropertyPath("PlannedAction"),
                Source = maintenanceUserControl.DataContext
            };
            maintenanceUserControl.SetBinding(s_maintenanceUserControlPlannedActionProperty, PlannedActionBinding);
            System.Windows.Data.Binding MaintenanceModeActionBinding = new System.Windows.Data.Binding()
            {
                Path = new System.Windows.PropertyPath("MaintenanceModeAction"),
                Source = maintenanceUserControl.DataContext
            };
            maintenanceUserControl.SetBinding(s_maintenanceUserControlActionModifiedProperty, MaintenanceModeActionBinding);
        }

        /// <summary>
        /// Navigates to the page named by the new planned action; for example,
        /// LaunchAction.Uninstall gives "Uninstall". Nothing happens when the page is hidden and
        /// the display level is Passive or lower.
        /// </summary>
        private static void IsPlannedActionChangeOccurredCallBack(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            if (!(d is MaintenanceUserControl maintenanceUserControl))
            {
                return;
            }
            if (!(e.NewValue is LaunchAction plannedAction))
            {
                return;
            }

            if (!s_maintenanceActions.Contains(plannedAction))
            {
                return;
            }
            if (maintenanceUserControl.MaintenancePage.Visibility == System.Windows.Visibility.Visible)
            {
                SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
            }
            else if (SetupModel.Display > Display.Passive)
            {
                SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
            }
        }

        /// <summary>
        /// Ignores the new string and rereads SetupModel.PlannedAction. Any change to the
        /// maintenance action text therefore repeats the planned-action navigation for the current
        /// planned action.
        /// </summary>
        private static void IsActionModifiedChangeOccurredCallBack(System.Windows.DependencyObject d, System.Windows.DependencyPropertyChangedEventArgs e)
        {
            LaunchAction plannedAction = WixInstallBA.WixInstallBA.SetupModel.PlannedAction;
            if (!(d is MaintenanceUserControl maintenanceUserControl))
            {
                return;
            }
            if (!s_maintenanceActions.Contains(plannedAction))
            {
                return;
            }
            if (maintenanceUserControl.MaintenancePage.Visibility == System.Windows.Visibility.Visible)
            {
                SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
            }
            else if (SetupModel.Display > Display.Passive)
            {
                SetupView.UpdateCurrentPageAndUISequence(plannedAction.ToString());
            }
        }
    }
}
