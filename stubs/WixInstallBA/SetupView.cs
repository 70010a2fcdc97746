// Plain stand-in for the host's window (a WPF Window): it keeps the pages by name, the current
// page and the page sequence, and shows the modal dialog. WPF does not run on this machine.
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using WixInstallBAControls;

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

        public SetupView()
        {
            Content = _host;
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

        public void ShowAndWait() => Show();

        public void ShowPage(string name)
        {
            if (!Pages.TryGetValue(name, out var page))
                page = Pages.TryGetValue(name + "Page", out var named) ? named : throw new ArgumentException("No page named " + name);
            if (CurrentPage != null)
                CurrentPage.Visibility = Visibility.Collapsed;
            CurrentPage = page;
            page.Visibility = Visibility.Visible;
        }

        public void UpdateCurrentPageAndUISequence(string name)
        {
            if (!UISequence.Contains(name))
                UISequence.Add(name);
            ShowPage(name);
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

        /// <summary>Shows the modal dialog; OK runs <paramref name="okAction"/>, Cancel runs <paramref name="cancelAction"/>.</summary>
        public void ShowModalDialog(string title, string message, string quitText, Func<(bool, string)> okAction, Action cancelAction, DialogType dialogType, bool showQuit)
        {
            var dialog = new ModalDialog { Title = title, Message = message };
            var window = new Window { Owner = this, Title = title, Content = dialog, SizeToContent = SizeToContent.WidthAndHeight };
            ((RoundedButton)dialog.FindName("OkButton")).Click += (s, a) => { okAction?.Invoke(); window.Close(); };
            var cancelButton = (RoundedButton)dialog.FindName("CancelButton");
            cancelButton.Visibility = dialogType == DialogType.OkCancel && cancelAction != null ? Visibility.Visible : Visibility.Collapsed;
            cancelButton.Click += (s, a) => { cancelAction(); window.Close(); };
            ((RoundedButton)dialog.FindName("QuitButton")).Click += (s, a) => window.Close();
            window.ShowDialog();
        }

        private void Step(int offset)
        {
            var index = CurrentPage == null ? -1 : UISequence.IndexOf(CurrentPage.Name);
            if (index + offset >= 0 && index + offset < UISequence.Count)
                ShowPage(UISequence[index + offset]);
        }
    }
}
