/*
 * Shows a warning page modally and holds the engine's progress callbacks while it is open. A
 * static ManualResetEvent, shared by all instances, is reset when the page becomes visible and set
 * when it is hidden. The Progress, ExecuteProgress and ExecuteMsiMessage handlers wait on that
 * event whenever the page is visible. When the DataContext changes, the WarningViewModel and its
 * ResultIsPending value are bound to two dependency properties. A new view model with a pending
 * result opens the page under the full display, and ResultIsPending turning false closes it again.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;
using static WixInstallBA.WixInstallBA;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for WarningUserControl.xaml
    /// </summary>
    public partial class WarningUserControl
    {
        #region Members

        /// <summary>
        /// Starts signaled, so engine callbacks pass freely until a warning page becomes visible.
        /// </summary>
        static readonly ManualResetEvent s_resetWarningHoldProgressEvent = new ManualResetEvent(initialState: true);

        private Grid _parentPage;

        #endregion Members

        #region Method

        private void BootstrapperApplication_Progress(object sender, ProgressEventArgs e)
        {
            this.WaitForWarningPageSelection();
        }

        private void BootstrapperApplication_ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            this.WaitForWarningPageSelection();
        }

        private void BootstrapperApplication_ExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
           this.WaitForWarningPageSelection();
        }

        #endregion Method

        #region Constructor

        public WarningUserControl()
        {
            InitializeComponent();
            // All three engine events funnel into WaitForWarningPageSelection, so engine progress
            // can be held while a warning is open.
            SetupModel.BootstrapperApplication.Progress += this.BootstrapperApplication_Progress;
            SetupModel.BootstrapperApplication.ExecuteProgress += this.BootstrapperApplication_ExecuteProgress;
            SetupModel.BootstrapperApplication.ExecuteMsiMessage += this.BootstrapperApplication_ExecuteMsiMessage;
        }

        #endregion Constructor

        #region Event Handlers

        private void WarningPage_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var myBinding = new Binding
            {
                Path = new PropertyPath("WarningViewModel"),
                Source = this.DataContext
            };
            SetBinding(WarningUserControlProperty, myBinding);

            // The ResultIsPending binding needs a SetupViewModel; its source is the
            // WarningViewModel instance present at this moment, so the binding follows that
            // object.
            if (!(DataContext is SetupViewModel setupViewModel)) return;

            var myBindingResultPending = new Binding
            {
                Path = new PropertyPath("ResultIsPending"),
                Source = setupViewModel.WarningViewModel
            };
            SetBinding(WarningUserControlResultProperty, myBindingResultPending);
        }

        private void WarningPage_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            try
            {
                if ((bool)e.NewValue)
                {
                    SetupModel.Engine.Log(LogLevel.Standard, "Set WaitWarningStart for User to select Warning Option");
                    s_resetWarningHoldProgressEvent.Reset();
                }
                else
                {
                    SetupModel.Engine.Log(LogLevel.Standard, "Set WaitWarningComplete for User to select Warning Option");
                    s_resetWarningHoldProgressEvent.Set();
                }
            }
            catch
            {
                // If logging or the cast fails, the event is set so that waiting engine callbacks
                // are released rather than left blocked.
                s_resetWarningHoldProgressEvent.Set();
            }
        }

        private void ButtonClick_WarningPage_Done(object sender, RoutedEventArgs e)
        {
            if (WarningPage.IsVisible)
            {
                SetupView.ButtonClick_PageChange_ModalBack(sender, e, false);
            }
        }

        #endregion Event Handlers

        #region Properties
  
        public static readonly DependencyProperty WarningUserControlProperty =
            DependencyProperty.Register(nameof(WarningViewModel), typeof(WarningViewModel), typeof(WarningUserControl),
                new PropertyMetadata(null, IsWarningViewModelSetCallBack));

        /// <summary>
        /// Defaults to true, so the control starts as pending and IsResultValueChanged returns
        /// early until a false arrives.
        /// </summary>
        public static readonly DependencyProperty WarningUserControlResultProperty =
            DependencyProperty.Register(nameof(WarningViewModel.ResultIsPending), typeof(bool), typeof(WarningUserControl),
                new PropertyMetadata(true, IsResultValueChanged));


        private static void IsWarningViewModelSetCallBack(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            //Only shown with the full UI and while a warning is pending.
            if (!(e.NewValue is WarningViewModel warningViewModel) || !warningViewModel.ResultIsPending) return;

            if (SetupModel.Display != Display.Full) return;

            if (d is WarningUserControl warningUserControl)
            {
                // The page that was current before the modal opens is kept in _parentPage.
                warningUserControl._parentPage = SetupView.CurrentPage;
                SetupView.ButtonClick_PageChange_Modal(warningUserControl, new RoutedEventArgs(), warningUserControl.WarningPage, 
                    enableNextButton: true);
            }
        }

        private static void IsResultValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {            
            // A null new value counts as still pending; only false, meaning the user has chosen,
            // goes on to close the page.
            if ((bool)(e.NewValue ?? true))
            {
                return;
            }

            if (SetupModel.Display != Display.Full) return;

            //User has selected the Option on Warning Page, so we need to close the warning page.
            if (d is WarningUserControl warningUserControl && warningUserControl.IsVisible)
            {
                SetupView.ButtonClick_PageChange_ModalBack(warningUserControl, new RoutedEventArgs(), false);
            }
        }

        #endregion Properties

        /// <summary>
        /// Reads the page's Visibility through the Dispatcher, because WPF elements may only be
        /// read on their own thread. While the page is visible, it blocks the engine's calling
        /// thread with no timeout until the page is hidden and the event is set. Elapsed time is
        /// logged only when a wait took place.
        /// </summary>
        private void WaitForWarningPageSelection()
        {
            Stopwatch stopwatch = new Stopwatch();
            stopwatch.Reset();

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
            }

            if (Dispatcher.Invoke(() => WarningPage.Visibility) == Visibility.Visible)
            {
                stopwatch.Start();
                SetupModel.Engine.Log(LogLevel.Standard, "WaitWarningStarted");

                s_resetWarningHoldProgressEvent.WaitOne();
            }

            if (stopwatch.IsRunning)
            {
                stopwatch.Stop();
                SetupModel.Engine.Log(LogLevel.Standard, $"WaitWarningCompleted : {stopwatch.ElapsedMilliseconds}ms");
            }
        }
    }
}
