/*
 * A page that only loads its XAML. All of its content and behavior come from that markup and the
 * base control.
 */
using System.Windows;
using System.Windows.Controls;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for InitializingUserControl.xaml
    /// </summary>
    public partial class InitializingUserControl : UserControlBase
    {
        public InitializingUserControl()
        {
            this.InitializeComponent();
        }
    }
}
