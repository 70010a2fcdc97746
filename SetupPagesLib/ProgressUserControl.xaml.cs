/*
 * Fills the three informational text blocks on the progress page once, when it is constructed. Two
 * blocks take a localizable bundle string, fall back to a resource text when it is blank, and are
 * rendered through SetTextBlockWithRichContent. The documentation block appears only when a help
 * document exists. It is built from a resource text whose first tagged span becomes a link that
 * launches that document.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Navigation;
using WixInstallBA;
using WixInstallBAControls;

namespace SetupPagesLib
{
    /// <summary>
    /// Interaction logic for ProgressUserControl.xaml
    /// </summary>
    public partial class ProgressUserControl : UserControlBase
    {
        private const string BentleyCommunitiesContentVariableName = "BentleyCommunitiesContent";
        private const string BentleyMediaContentVariableName = "BentleyMediaContent";
        /// <summary>
        /// The lazy, case-insensitive match takes the first tagged span only. "See
        /// &lt;hyperlink&gt;the guide&lt;/hyperlink&gt; now" yields pre "See ", link "the guide"
        /// and post " now".
        /// </summary>
        private static Regex hyperlinkRegex = new Regex("<hyperlink>(.*?)<\\/hyperlink>", RegexOptions.IgnoreCase);

        public ProgressUserControl()
        {
            InitializeComponent();

            var bentleyCommunitiesContent = WixInstallBA.WixInstallBA.SetupModel.GetLocalizableString(BentleyCommunitiesContentVariableName);
            if (string.IsNullOrWhiteSpace(bentleyCommunitiesContent))
            {
                bentleyCommunitiesContent = Properties.Resources.Progress_BentleyCommunities_Text;
            }

            SetTextBlockWithRichContent(this.BentleyCommunities, bentleyCommunitiesContent);
            if (BaHelpDocument.IsHelpDocument())
            {
                string text = Properties.Resources.Progress_BentleyDocumentation_Text;
                Match m = hyperlinkRegex.Match(text);
                // Text without the tag is added whole as one plain run.
                if (!m.Success)
                {
                    BentleyDocumentation.Inlines.Add(new Run(text));
                }
                else
                {
                    // Text before and after the match is kept, so the sentence reads in order
                    // around the link.
                    string pre = text.Substring(0, m.Index);
                    string linkText = m.Groups[1].Value;
                    string post = text.Substring(m.Index + m.Length);

                    BentleyDocumentation.Inlines.Add(new Run(pre));

                    var textElement = new Run(linkText);
                    var hyperlink = new Hyperlink(textElement)
                    {
                        NavigateUri = new Uri("#", UriKind.RelativeOrAbsolute),
                    };

                    // The style is applied only if the resource is found. Otherwise the default
                    // hyperlink look remains.
                    if (TryFindResource("InstructionalTextHyperlinkStyle") is Style style)
                    {
                        hyperlink.Style = style;
                    }

                    hyperlink.RequestNavigate += new RequestNavigateEventHandler(delegate(object s, RequestNavigateEventArgs args)
                    {
                        BaHelpDocument.Launch();
                        // Marking the event handled stops further navigation to "#".
                        args.Handled = true;
                    });

                    BentleyDocumentation.Inlines.Add(hyperlink);

                    BentleyDocumentation.Inlines.Add(new Run(post));
                }
            }
            else
            {
                // With no help document, both the icon and the text are hidden, so no dangling row
                // remains.
                BentleyDocumentationIcon.Visibility = Visibility.Collapsed;
                BentleyDocumentation.Visibility = Visibility.Collapsed;
            }

            var bentleyMediaContent = WixInstallBA.WixInstallBA.SetupModel.GetLocalizableString(BentleyMediaContentVariableName);
            if (string.IsNullOrWhiteSpace(bentleyMediaContent))
            {
                bentleyMediaContent = Properties.Resources.Progress_BentleyMedia_Text;
            }

            SetTextBlockWithRichContent(this.BentleyMedia, bentleyMediaContent);
        }
    }
}
