/*
 * Shows a modal overlay that turns a legal document object into text controls built in code. Show
 * fills the title, tag and optional icon, clears the body and rebuilds it section by section, then
 * makes the control visible and focuses it. The close button, a press on the scrim and Escape all
 * go through Hide, which only clears visibility, so the content stays until the next Show replaces
 * it. Brushes and fonts come from resource keys looked up while each section is built.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace v2rayN.Desktop.Views
{
    /// <summary>
    /// Static modal for legal and security documents.
    /// Open via <see cref="Show"/>, close via <see cref="Hide"/> / Escape / scrim click.
    /// Sections use a number, a heading and paragraph or bullet rows.
    /// </summary>
    public partial class FennenorContentDialog : UserControl
    {
        /// <summary>
        /// Fixed body-text colour shared by every paragraph, used directly instead of being looked
        /// up as a resource like the other colours.
        /// </summary>
        private static readonly IBrush ZincBody = new SolidColorBrush(Color.Parse("#A1A1AA"), 1);

        public FennenorContentDialog()
        {
            // The named controls used below are only usable after the markup is loaded, so the
            // handlers are attached after this call.
            InitializeComponent(true);
            btnCloseDialog.Click += (_, _) => Hide();
            dlgScrim.PointerPressed += (_, _) => Hide(); // scrim click dismisses
            // KeyDown on this control only fires while focus is inside it, which is why Show gives
            // it focus.
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape)
                {
                    Hide();
                    e.Handled = true;
                }
            };
        }

        /// <summary>Shows the modal populated with a composed legal/security document.</summary>
        public void Show(FennenorLegalDoc doc)
        {
            dlgTitle.Text = doc.Title;
            dlgVersionTag.Text = doc.Tag;
            // If the key is missing or the resource is not a StreamGeometry, the icon from the
            // previous Show stays in place.
            if (this.TryFindResource(doc.IconKey, out var icon) && icon is StreamGeometry glyph)
            {
                dlgIcon.Data = glyph;
            }

            // Without clearing, sections from an earlier Show would pile up under the new ones.
            dlgBody.Children.Clear();
            foreach (var section in doc.Sections)
            {
                dlgBody.Children.Add(BuildSection(section));
            }

            IsVisible = true;
            // Focus only succeeds on a focusable control, and focus is what lets the Escape
            // handler receive keys.
            Focusable = true;
            Focus();
        }

        /// <summary>Closes the modal.</summary>
        public void Hide() => IsVisible = false;

        private Control BuildSection(FennenorLegalSection section)
        {
            // The Auto column is as wide as the number, so a long heading wraps within the star
            // column and never runs under the number.
            var head = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*") };

            var number = new TextBlock
            {
                Text = section.Number,
                FontFamily = ResolveFont("Fennenor.Font.Mono"),
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = ResolveBrush("Fennenor.Brush.Brand"),
                Margin = new Avalonia.Thickness(0, 0, 8, 0)
            };
            Grid.SetColumn(number, 0);
            head.Children.Add(number);

            var heading = new TextBlock
            {
                Text = section.Heading,
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                FontWeight = FontWeight.Bold,
                Foreground = ResolveBrush("Fennenor.Brush.TextPrimary")
            };
            Grid.SetColumn(heading, 1);
            head.Children.Add(heading);

            var blocks = new StackPanel { Spacing = 8, Margin = new Avalonia.Thickness(0, 10, 0, 0) };
            foreach (var block in section.Blocks)
            {
                // Any block kind other than Bullet is rendered as a plain paragraph.
                blocks.Children.Add(
                    block.Kind == FennenorLegalBlockKind.Bullet ? BuildBullet(block.Text) : BuildParagraph(block.Text));
            }

            return new StackPanel { Children = { head, blocks } };
        }

        private TextBlock BuildParagraph(string text) => new()
        {
            Text = text,
            TextWrapping = TextWrapping.Wrap,
            FontSize = 13,
            LineHeight = 20,
            Foreground = ZincBody
        };

        private Control BuildBullet(string text)
        {
            // Top alignment with a 7px top margin keeps the 4px dot beside the first line of a
            // wrapped paragraph instead of centring it on the whole block.
            var dot = new Avalonia.Controls.Shapes.Ellipse
            {
                Width = 4,
                Height = 4,
                Fill = ResolveBrush("Fennenor.Brush.Brand"),
                VerticalAlignment = Avalonia.Layout.VerticalAlignment.Top,
                Margin = new Avalonia.Thickness(0, 7, 8, 0)
            };
            Grid.SetColumn(dot, 0);

            var textBlock = BuildParagraph(text);
            Grid.SetColumn(textBlock, 1);

            return new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("Auto,*"),
                Children = { dot, textBlock }
            };
        }

        /// <summary>
        /// Returns null both when the key is missing and when the resource is not a brush.
        /// </summary>
        private IBrush? ResolveBrush(string key) =>
            this.TryFindResource(key, out var value) ? value as IBrush : null;

        private FontFamily? ResolveFont(string key) =>
            this.TryFindResource(key, out var value) ? value as FontFamily : null;
    }
}
