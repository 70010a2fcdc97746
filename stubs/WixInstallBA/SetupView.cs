// Plain stand-in for the host's window (a WPF Window): it holds the page library's pages by name,
// the current page and the page sequence, and its one modal dialog. WPF does not run on this machine.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using WixInstallBAControls;
using WixToolset.BootstrapperApplicationApi;

namespace WixInstallBA.Views
{
    public class SetupView : Window
    {
        public enum DialogType
        {
            Ok,
            OkCancel
        }

        private readonly Grid _host = new Grid();
        private readonly Stack<Grid> _modalParents = new Stack<Grid>();
        private readonly ModalDialog _dialog = new ModalDialog { Visibility = Visibility.Collapsed };

        /// <summary>
        /// The window with the pages of the page library shipped beside the host (each control holds
        /// its root grid, e.g. ErrorUserControl its ErrorPage) and its modal dialog, hidden until shown.
        /// </summary>
        public SetupView()
        {
            Content = _host;
            foreach (var type in Assembly.Load("SetupPagesLib").GetExportedTypes().Where(t => t.Name.EndsWith("UserControl") && typeof(UserControlBase).IsAssignableFrom(t)))
            {
                var control = (UserControlBase)Activator.CreateInstance(type);
                AddPage(control, (Grid)control.FindName(type.Name.Replace("UserControl", "Page")));
            }
            _host.Children.Add(_dialog);
        }

        /// <summary>The pages by the name of their root grid, e.g. "ProgressPage".</summary>
        public Dictionary<string, Grid> Pages { get; } = new Dictionary<string, Grid>();

        /// <summary>The names of the pages the user walks through, in order.</summary>
        public List<string> UISequence { get; } = new List<string>();

        public Grid CurrentPage { get; private set; }

        public Grid ProgressPage => Pages.TryGetValue("ProgressPage", out var page) ? page : null;

        public bool IsUISequenceContainsBackPage => CurrentPage != null && UISequence.IndexOf(CurrentPage.Name) > 0;

        public void AddPage(UserControlBase control, Grid page)
        {
            Pages[page.Name] = page;
            page.Visibility = Visibility.Collapsed;
            _host.Children.Add(control);
        }

        /// <summary>Shows the window and returns once it is closed.</summary>
        public void ShowAndWait() => ShowDialog();

        public void ShowPage(string name)
        {
            if (!Pages.TryGetValue(name, out var page))
                page = Pages.TryGetValue(name + "Page", out var named) ? named : throw new ArgumentException("No page named " + name);
            if (CurrentPage != null)
                CurrentPage.Visibility = Visibility.Collapsed;
            CurrentPage = page;
            page.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Shows a page or a UI sequence's page: "Maintenance" the maintenance page, an action's name
        /// ("Repair", ...) the progress page its apply starts on. Records the name of the page shown.
        /// </summary>
        public void UpdateCurrentPageAndUISequence(string name)
        {
            var page = Pages.ContainsKey(name) ? name : Pages.ContainsKey(name + "Page") ? name + "Page"
                : Enum.IsDefined(typeof(LaunchAction), name) ? "ProgressPage" : name;
            if (!UISequence.Contains(page))
                UISequence.Add(page);
            ShowPage(page);
        }

        public void ButtonClick_PageChange_ProgressPage(object sender, RoutedEventArgs e) => ShowPage("ProgressPage");

        public void ButtonClick_PageChange_Next(object sender, RoutedEventArgs e) => Step(1);

        public void ButtonClick_PageChange_Back(object sender, RoutedEventArgs e) => Step(-1);

        /// <summary>Shows a page over the current one, which ModalBack returns to.</summary>
        public void ButtonClick_PageChange_Modal(object sender, RoutedEventArgs e, Grid page, bool enableNextButton)
        {
            _modalParents.Push(CurrentPage);
            ShowPage(page.Name);
        }

        public void ButtonClick_PageChange_ModalBack(object sender, RoutedEventArgs e, bool enableNextButton)
        {
            var parent = _modalParents.Count > 0 ? _modalParents.Pop() : null;
            if (parent != null)
                ShowPage(parent.Name);
        }

        /// <summary>
        /// Shows the window's modal dialog, from any thread, and returns once a button is pressed:
        /// OK runs <paramref name="okAction"/>, Cancel runs <paramref name="cancelAction"/>, Quit only closes.
        /// </summary>
        public void ShowModalDialog(string title, string message, string quitText, Func<(bool, string)> okAction, Action cancelAction, DialogType dialogType, bool showQuit)
        {
            Dispatcher.Invoke(() =>
            {
                var answered = new DispatcherFrame();
                var actions = new Dictionary<string, Action> { ["OkButton"] = () => okAction?.Invoke(), ["CancelButton"] = () => cancelAction(), ["QuitButton"] = () => { } };
                RoutedEventHandler answer = (s, a) => { actions[((FrameworkElement)s).Name](); answered.Continue = false; };
                _dialog.Title = title;
                _dialog.Message = message;
                ((RoundedButton)_dialog.FindName("CancelButton")).Visibility = dialogType == DialogType.OkCancel && cancelAction != null ? Visibility.Visible : Visibility.Collapsed;
                foreach (var name in actions.Keys)
                    ((RoundedButton)_dialog.FindName(name)).Click += answer;
                _dialog.Visibility = Visibility.Visible;
                try
                {
                    Dispatcher.PushFrame(answered);
                }
                finally
                {
                    foreach (var name in actions.Keys)
                        ((RoundedButton)_dialog.FindName(name)).Click -= answer;
                    _dialog.Visibility = Visibility.Collapsed;
                }
            });
        }

        private void Step(int offset)
        {
            var index = CurrentPage == null ? -1 : UISequence.IndexOf(CurrentPage.Name);
            if (index + offset >= 0 && index + offset < UISequence.Count)
                ShowPage(UISequence[index + offset]);
        }
    }
}
