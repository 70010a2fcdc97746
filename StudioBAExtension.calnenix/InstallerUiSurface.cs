using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Threading;
using WixInstallBAControls;
using RoundedButtonType = WixInstallBAControls.RoundedButtonType;
using SetupView = WixInstallBA.Views.SetupView;
using WixInstallBA;
using WixToolset.BootstrapperApplicationApi;

namespace StudioBAExtension.calnenix
{
    /// <summary>
    /// Makes the otherwise hidden (passive) bundle UI visible for an unattended Studio-driven staged update, and surfaces the one update
    /// outcome that needs attention: a failure.
    /// </summary>
    /// <remarks>
    /// Revealing the window gives the user the usual installer progress, and the locked-files prompt offers Retry, Force Close and Cancel
    /// on the standard modal dialog.
    /// </remarks>
    internal static class InstallerUiSurface
    {
        /// <summary>
        /// Options offered by the force-close confirmation prompt.
        /// </summary>
        internal enum LockedFilesChoice
        {
            Retry,
            ForceClose,
            Cancel
        }

        /// <summary>
        /// Makes a failed silent Studio update visible; a no-op when the internal UI is already up or the update isn't Studio-driven staged.
        /// </summary>
        /// <param name="reason">Why the update failed (the standard BA's error message), for the log.</param>
        internal static void SurfaceStudioUpdateFailure(string reason)
        {
            // A window already shown by the standard BA displays the failure itself, so nothing
            // needs revealing here.
            if (WixInstallBA.WixInstallBA.SetupView != null)
            {
                return;
            }

            // Only Studio-driven staged updates run hidden in a way this reveal is meant for;
            // other failures keep the standard behaviour.
            if (!StudioUpdateGate.IsStudioDrivenStagedUpdate())
            {
                return;
            }

            InstallerDiagnostics.Log($"Surfacing the silent Studio update failure. Reason={reason}");
            // A false result leaves the failure unsurfaced; it is only logged, never thrown, so
            // the failure path itself cannot fail.
            if (!TryEnsureVisible())
            {
                InstallerDiagnostics.Log("The silent Studio update failure could not be surfaced; the update rolls back without UI.");
            }
        }

        /// <summary>
        /// Makes the standard bootstrapper UI visible for a Studio-driven staged update, when it isn't already.
        /// </summary>
        /// <returns><c>true</c> if the internal UI is visible now.</returns>
        internal static bool TryEnsureVisible()
        {
            if (WixInstallBA.WixInstallBA.SetupView != null)
            {
                return true;
            }

            // A missing command is treated as Display.None, so only an explicit Embedded run
            // blocks the reveal.
            var display = WixInstallBA.WixInstallBA.SetupModel.Command?.Display ?? Display.None;
            if (display == Display.Embedded)
            {
                // A parent installer owns the UX and chains this bundle.
                InstallerDiagnostics.Log("Installer UI cannot be surfaced: the bundle runs embedded and the parent installer owns the UX.");
                return false;
            }

            // The window has to be created on the UI thread.
            var dispatcher = WixInstallBA.WixInstallBA.WixInstallBADispatcher;
            if (dispatcher == null || dispatcher.HasShutdownStarted)
            {
                InstallerDiagnostics.Log("Installer UI cannot be surfaced: the UI dispatcher is not running.");
                return false;
            }

            try
            {
                dispatcher.Invoke(() =>
                {
                    // Checked again on the UI thread: the outer check ran off it, and two callers
                    // queued here must not build two windows.
                    if (WixInstallBA.WixInstallBA.SetupView != null)
                    {
                        return;
                    }

                    // Set before the window is built so resource strings looked up while
                    // constructing it use the bundle's UI culture.
                    System.Threading.Thread.CurrentThread.CurrentUICulture = WixInstallBA.WixInstallBA.SetupModel.UICultureInfo;

                    var view = new SetupView();
                    try
                    {
                        // Published before anything else can throw, so the catch below always has
                        // a window to withdraw.
                        AssignSetupViewStatic(view);
                        view.Show();
                        view.DataContext = WixInstallBA.WixInstallBA.SetupViewModel;

                        // Read once so the page choice and the update-wording check below act on
                        // the same state.
                        var installState = WixInstallBA.WixInstallBA.SetupViewModel.InstallState;
                        if (installState == InstallState.RolledBack || installState == InstallState.Failed || installState == InstallState.Cancelled)
                        {
                            // The apply already ended: go straight to the closing page.
                            view.ShowPage("ErrorPage");
                        }
                        else
                        {
                            // The page-change handler is called directly, with no sender or event
                            // arguments.
                            view.ButtonClick_PageChange_ProgressPage(null, null);
                        }

                        // Only once the progress page is up.
                        if (StudioUpdateGate.IsStudioDrivenStagedUpdate() && installState == InstallState.Applying)
                        {
                            // Show the update wording from the start instead of the standard install wording.
                            SetUpdateProgressText(WixInstallBA.WixInstallBA.SetupViewModel.ProgressViewModel, WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleName"));
                            // Uses the staged id itself, so the package-id filter in
                            // SetStudioUpdatePackageText always passes here.
                            SetStudioUpdatePackageText(StudioBAExtension.StagedPackageId, completed: false);
                        }

                        WixInstallBA.WixInstallBA.SetupModel.SetStringVariable("BeDisplayOverride", ((int)Display.Full).ToString(CultureInfo.InvariantCulture));
                    }
                    catch
                    {
                        // Withdraw the half-opened window so later callers don't use it.
                        AssignSetupViewStatic(null);
                        view.Hide();

                        ClearViewModel(view);

                        // Rethrown so the outer catch logs it and the method returns false.
                        throw;
                    }
                });
                // True only if a window is published once the invoke returns, whichever caller
                // created it.
                if (WixInstallBA.WixInstallBA.SetupView == null)
                {
                    return false;
                }

                InstallerDiagnostics.Log("Made the silent installer visible.");
                return true;
            }
            catch (Exception e)
            {
                InstallerDiagnostics.Log("Failed to make the silent installer visible: " + e.Message);
                return false;
            }
        }

        /// <summary>
        /// Unbinds the window tree from the view model by resetting every element's DataContext.
        /// </summary>
        private static void ClearViewModel(DependencyObject parent)
        {
            if (parent is FrameworkElement element)
            {
                // Every element is cleared, not only the root, so no descendant keeps the view
                // model alive through its own DataContext.
                element.DataContext = null;
            }
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                ClearViewModel(VisualTreeHelper.GetChild(parent, i));
            }
        }

        /// <summary>
        /// Sets the final message to the "Updated X" text once a Studio-driven staged update applied without needing a restart.
        /// </summary>
        internal static void SetStudioUpdateCompletionText()
        {
            if (WixInstallBA.WixInstallBA.SetupView == null || !StudioUpdateGate.IsStudioDrivenStagedUpdate())
            {
                return;
            }

            WixInstallBA.WixInstallBA.SetupView.Dispatcher.Invoke(() =>
            {
                var viewModel = WixInstallBA.WixInstallBA.SetupViewModel;
                // Restarts and failures keep the standard final message; only a clean apply gets
                // the "Updated" wording.
                if (viewModel.InstallState == InstallState.Applied && !viewModel.IsRestartRequired)
                {
                    viewModel.DisplayMessage = string.Format(CultureInfo.CurrentCulture, Properties.Resources.Status_UpdatedPackage, WixInstallBA.WixInstallBA.SetupModel.SafeStringVariable("WixBundleName"));
                }
            });
        }

        /// <summary>
        /// Swaps the package header between the "Updating X" text and the "Updated X" text.
        /// </summary>
        /// <remarks>
        /// <paramref name="completed"/> is <c>true</c> once the staged package finished and <c>false</c> when it begins. Only applies
        /// to the staged package while the apply is running.
        /// </remarks>
        internal static void SetStudioUpdatePackageText(string packageId, bool completed)
        {
            var studioPackageId = StudioBAExtension.StagedPackageId;
            // Package ids compare case-insensitively; a null or empty staged id disables the swap
            // entirely.
            if (WixInstallBA.WixInstallBA.SetupView == null || !StudioUpdateGate.IsStudioDrivenStagedUpdate() || string.IsNullOrEmpty(studioPackageId) || !string.Equals(packageId, studioPackageId, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            WixInstallBA.WixInstallBA.SetupView.Dispatcher.Invoke(() =>
            {
                // Checked on the UI thread so a state change that arrives after the outer checks
                // is still honoured.
                if (WixInstallBA.WixInstallBA.SetupViewModel.InstallState != InstallState.Applying)
                {
                    return;
                }

                var progress = WixInstallBA.WixInstallBA.SetupViewModel.ProgressViewModel;
                // The finished text names the installed package and the starting text names the
                // installing one, since the view model tracks them separately.
                progress.InstallingPackageMessage = string.Format(CultureInfo.CurrentCulture, completed
                    ? Properties.Resources.Status_UpdatedPackage
                    : Properties.Resources.Status_UpdatingPackage, completed ? progress.InstalledPackageName : progress.InstallingPackageName);
            });
        }

        /// <summary>
        /// Shows the Retry / Force Close / Cancel locked-files dialog on the standard modal dialog, with custom button captions.
        /// </summary>
        /// <remarks>
        /// The captions, tooltips, order and styles of the reused buttons are changed for the prompt and restored afterwards.
        /// </remarks>
        internal static LockedFilesChoice ShowLockedFilesDialog(string message)
        {
            // Stays Cancel unless one of the callbacks below runs, so closing the dialog any other
            // way counts as Cancel.
            var choice = LockedFilesChoice.Cancel;
            var restoreSteps = RestyleDialogButtons();
            try
            {
                // Force Close is only offered when its caption could be applied.
                Action forceClose = restoreSteps.Count > 0
                    ? () => choice = LockedFilesChoice.ForceClose
                    : null;
                WixInstallBA.WixInstallBA.SetupView.ShowModalDialog(
                    Properties.Resources.Prompt_LockedFilesTitle,
                    message,
                    WixInstallBA.Properties.Resources.Status_CancelledInstallation,
                    () =>
                    {
                        choice = LockedFilesChoice.Retry;
                        return (true, null);
                    }, forceClose, SetupView.DialogType.OkCancel, false);
            }
            finally
            {
                // In finally so the shared dialog gets its captions back even if the prompt
                // throws.
                RestoreDialogButtons(restoreSteps);
            }
            return choice;
        }

        /// <summary>
        /// Restyles the modal dialog captions for the locked-files dialog and records how to restore each one.
        /// </summary>
        /// <returns>Delegates that undo the restyling, in order.</returns>
        private static IList<Action> RestyleDialogButtons()
        {
            var restoreSteps = new List<Action>();
            try
            {
                WixInstallBA.WixInstallBA.SetupView.Dispatcher.Invoke(() =>
                {
                    var dialog = FindVisualChild<ModalDialog>(WixInstallBA.WixInstallBA.SetupView);
                    // The dialog's own CancelButton becomes Force Close and its QuitButton becomes
                    // Cancel. All three must share one panel because the reordering below moves
                    // buttons within it; any mismatch leaves the dialog untouched and the list
                    // empty.
                    if (dialog == null ||
                        !(dialog.FindName("CancelButton") is ContentControl forceCloseButton) ||
                        !(dialog.FindName("QuitButton") is ContentControl cancelButton) ||
                        !(dialog.FindName("OkButton") is ContentControl retryButton) ||
                        !(cancelButton.Parent is Panel buttonPanel) ||
                        forceCloseButton.Parent != buttonPanel || retryButton.Parent != buttonPanel)
                    {
                        InstallerDiagnostics.Log("Locked-files prompt: could not locate the modal dialog buttons to restyle.");
                        return;
                    }

                    var forceCloseLabel = forceCloseButton.Content;
                    var cancelLabel = cancelButton.Content;
                    // Each restore step is recorded before its change, so a throw midway undoes
                    // exactly what was already changed.
                    restoreSteps.Add(() => forceCloseButton.Content = forceCloseLabel);
                    restoreSteps.Add(() => cancelButton.Content = cancelLabel);
                    forceCloseButton.Content = Properties.Resources.ForceCloseButton_Title;
                    cancelButton.Content = Properties.Resources.CancelButton_Title;

                    SetToolTip(forceCloseButton, Properties.Resources.ForceCloseButton_ToolTip, restoreSteps);
                    SetToolTip(cancelButton, Properties.Resources.CancelButton_ToolTip, restoreSteps);

                    // Cancel moves to the end of the button row.
                    var cancelIndex = buttonPanel.Children.IndexOf(cancelButton);
                    restoreSteps.Add(() =>
                    {
                        buttonPanel.Children.Remove(cancelButton);
                        buttonPanel.Children.Insert(cancelIndex, cancelButton);
                    });
                    buttonPanel.Children.Remove(cancelButton);
                    buttonPanel.Children.Add(cancelButton);

                    // The buttons take over the margins of the positions they now hold, and tab in their new order.
                    var buttons = new[] { retryButton, forceCloseButton, cancelButton };
                    // Margins are paired by position: Retry takes Cancel's old margin, Force Close
                    // takes Retry's, Cancel takes Force Close's.
                    var originalMargins = new[] { cancelButton.Margin, retryButton.Margin, forceCloseButton.Margin };
                    // The loop index is also the new tab order: Retry 0, Force Close 1, Cancel 2.
                    for (var index = 0; index < buttons.Length; index++)
                    {
                        var button = buttons[index];
                        var originalTabIndex = button.TabIndex;
                        var originalMargin = button.Margin;
                        restoreSteps.Add(() => button.TabIndex = originalTabIndex);
                        // SetCurrentValue changes the value without discarding a binding or style
                        // behind Margin, on apply and on restore alike.
                        restoreSteps.Add(() => button.SetCurrentValue(FrameworkElement.MarginProperty, originalMargin));
                        button.TabIndex = index;
                        button.SetCurrentValue(FrameworkElement.MarginProperty, originalMargins[index]);
                    }
                    SetButtonType(retryButton, RoundedButtonType.Default, restoreSteps);
                    SetButtonType(cancelButton, RoundedButtonType.Cancel, restoreSteps);
                    SetButtonType(forceCloseButton, RoundedButtonType.Cancel, restoreSteps);
                });
            }
            catch (Exception e)
            {
                InstallerDiagnostics.Log("Locked-files prompt: failed to restyle the modal dialog buttons: " + e.Message);
                // Partial changes are undone and an empty list is returned, so the caller treats
                // the prompt as not restyled and offers no Force Close.
                RestoreDialogButtons(restoreSteps);
                restoreSteps.Clear();
            }
            return restoreSteps;
        }

        /// <summary>
        /// Replaces a modal dialog button's tooltip, recording how to restore its previous binding, local value, or inherited value.
        /// </summary>
        private static void SetToolTip(ContentControl button, string toolTip, IList<Action> restoreSteps)
        {
            // ReadLocalValue returns the binding expression when bound and UnsetValue when nothing
            // is set locally; the restore step handles each case separately.
            var originalToolTip = button.ReadLocalValue(FrameworkElement.ToolTipProperty);
            restoreSteps.Add(() =>
            {
                if (originalToolTip is BindingExpressionBase binding)
                {
                    BindingOperations.SetBinding(button, FrameworkElement.ToolTipProperty, binding.ParentBindingBase);
                }
                else if (ReferenceEquals(originalToolTip, DependencyProperty.UnsetValue))
                {
                    button.ClearValue(FrameworkElement.ToolTipProperty);
                }
                else
                {
                    button.SetValue(FrameworkElement.ToolTipProperty, originalToolTip);
                }
            });
            button.SetValue(FrameworkElement.ToolTipProperty, toolTip);
        }

        /// <summary>
        /// Switches a rounded modal dialog button's visual variant, recording how to restore it.
        /// </summary>
        private static void SetButtonType(ContentControl button, RoundedButtonType buttonType, IList<Action> restoreSteps)
        {
            // A non-rounded button keeps its look, and no restore step is recorded for it.
            if (!(button is RoundedButton roundedButton))
            {
                return;
            }

            var originalType = roundedButton.ButtonType;
            restoreSteps.Add(() => roundedButton.ButtonType = originalType);
            roundedButton.ButtonType = buttonType;
        }

        /// <summary>
        /// Runs the recorded restore delegates on the UI thread, logging failures (the window may already be closed).
        /// </summary>
        private static void RestoreDialogButtons(IList<Action> restoreSteps)
        {
            // An empty list means nothing was changed, so the dispatcher is not touched.
            if (restoreSteps.Count == 0)
            {
                return;
            }

            try
            {
                WixInstallBA.WixInstallBA.SetupView.Dispatcher.Invoke(() =>
                {
                    foreach (var restoreStep in restoreSteps)
                    {
                        restoreStep();
                    }
                });
            }
            catch (Exception e)
            {
                InstallerDiagnostics.Log("Locked-files prompt: failed to restore the modal dialog buttons: " + e.Message);
            }
        }

        /// <summary>
        /// Returns the first descendant of the given type in the visual tree, searching depth-first.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                // Each child is tested before its own descendants, so the shallowest match in the
                // first branch wins.
                if (child is T typedChild)
                {
                    return typedChild;
                }

                var descendant = FindVisualChild<T>(child);
                if (descendant != null)
                {
                    return descendant;
                }
            }

            return null;
        }

        /// <summary>
        /// Writes the "Updating X" progress text on a progress view model.
        /// </summary>
        /// <remarks>
        /// Reflection, because the <c>ProgressAction</c> setter is not public.
        /// </remarks>
        private static void SetUpdateProgressText(ProgressViewModel progress, string bundleName)
        {
            // A missing setter throws; inside TryEnsureVisible that withdraws the half-opened
            // window.
            var setter = typeof(ProgressViewModel).GetProperty("ProgressAction")?.GetSetMethod(nonPublic: true)
                ?? throw new InvalidOperationException("ProgressViewModel.ProgressAction has no setter.");
            setter.Invoke(progress, new object[] { string.Format(CultureInfo.CurrentCulture, Properties.Resources.Status_UpdatingPackage, bundleName) });
        }

        /// <summary>
        /// Assigns the window the standard BA reads to find the UI it should use and signal: its public static setter.
        /// </summary>
        /// <remarks>
        /// A null view withdraws the window again. Reflection, because the setter is looked up at run time.
        /// </remarks>
        private static void AssignSetupViewStatic(SetupView setupView)
        {
            var setter = typeof(WixInstallBA.WixInstallBA).GetProperty("SetupView", BindingFlags.Static | BindingFlags.Public)?.SetMethod
                ?? throw new InvalidOperationException("WixInstallBA.SetupView has no accessible setter.");
            setter.Invoke(null, new object[] { setupView });
        }
    }
}
