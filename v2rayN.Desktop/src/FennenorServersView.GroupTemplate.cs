/*
 * Builds in code the control tree for one server group: a full-width header button, then a list of
 * that group's server rows. The header holds a flag or globe icon, the group name, a thin rule, a
 * server count and a chevron, all bound to the group's data context. Sizes, fonts and brushes come
 * through dynamic resources, so they follow resource changes after the tree is built. Named parts
 * go into the template's name scope when there is one, and header clicks go to the owning view's
 * GroupHeader_Click.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Path = Avalonia.Controls.Shapes.Path;

namespace v2rayN.Desktop.Views
{
    public partial class FennenorServersView : UserControl
    {
        private partial class GroupTemplate
        {
            /// <summary>
            /// The provider must yield an IRootObjectProvider whose root is a FennenorServersView.
            /// A missing service throws on the null-forgiving dereference, and a different root
            /// type fails the cast, before any control is created.
            /// </summary>
            public static object BuildGroup(IServiceProvider provider)
            {
                var root = (FennenorServersView)((IRootObjectProvider)provider.GetService(typeof(IRootObjectProvider))!).RootObject;
                // The name scope is optional. Without one, every Register call below is skipped
                // and the named parts can't be found by name, but binding and layout are
                // unaffected.
                var nameScope = provider.GetService(typeof(INameScope)) as INameScope;

                var panel = new StackPanel { Spacing = 0 };

                var header = new Button
                {
                    Name = "grpHeader",
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    HorizontalContentAlignment = HorizontalAlignment.Stretch,
                };
                nameScope?.Register("grpHeader", header);
                header.Classes.Add("fennenor-group-header");
                // The header carries the "collapsed" class exactly when IsExpanded is false, the
                // same state that hides the row list below, so header styling and content
                // visibility stay in step.
                header.BindClass("collapsed", new Binding("!IsExpanded"), null);
                // The handler is added with Direct and Bubble strategies, so it runs for Click
                // raised on the header itself or bubbled up from inside it.
                header.AddHandler(Button.ClickEvent, new EventHandler<RoutedEventArgs>(root.GroupHeader_Click), RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // With HasHeader false the header is hidden but the row list still follows IsExpanded
                // alone, so rows can show without a header.
                header.Bind(Visual.IsVisibleProperty, new Binding("HasHeader"));
                panel.Children.Add(header);

                // The five columns hold the flag, the name, the rule, the count and the chevron.
                // Only the middle column is star-sized, so the rule takes whatever width the other
                // four leave.
                var grid = new Grid
                {
                    ColumnDefinitions = new ColumnDefinitions("Auto,Auto,*,Auto,Auto"),
                    VerticalAlignment = VerticalAlignment.Center,
                };
                header.Content = grid;

                // The flag and the globe share one Panel cell and overlap. HasFlag and HasNoFlag
                // decide which of the two is drawn.
                var flagPanel = new Panel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(flagPanel, 0);
                grid.Children.Add(flagPanel);

                var flag = new Image
                {
                    Name = "grpFlag",
                    Stretch = Stretch.Uniform,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                nameScope?.Register("grpFlag", flag);
                flag.Bind(Image.SourceProperty, new Binding("FlagImageSource"));
                flag.Bind(Visual.IsVisibleProperty, new Binding("HasFlag"));
                flag.Bind(Layoutable.WidthProperty, new DynamicResourceExtension("Fennenor.Dim.HeaderFlagW"));
                flag.Bind(Layoutable.HeightProperty, new DynamicResourceExtension("Fennenor.Dim.HeaderFlagH"));
                flagPanel.Children.Add(flag);

                var globe = new Viewbox
                {
                    Width = 16,
                    Height = 16,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                globe.Bind(Visual.IsVisibleProperty, new Binding("HasNoFlag"));
                globe.Child = CreateIcon(root, "Fennenor.Icon.Globe", "Fennenor.Brush.Brand");
                flagPanel.Children.Add(globe);

                // MaxWidth 156 with one line and character ellipsis keeps a long group name from
                // pushing the rule and count aside.
                var groupName = new TextBlock
                {
                    Name = "grpName",
                    Margin = new Thickness(6, 0, 0, 0),
                    FontWeight = FontWeight.Bold,
                    LetterSpacing = 1.04,
                    MaxWidth = 156,
                    TextTrimming = TextTrimming.CharacterEllipsis,
                    MaxLines = 1,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                nameScope?.Register("grpName", groupName);
                Grid.SetColumn(groupName, 1);
                groupName.Bind(TextBlock.TextProperty, new Binding("GroupName"));
                groupName.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("Fennenor.Text.13"));
                groupName.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fennenor.Brush.TextPrimary"));
                grid.Children.Add(groupName);

                // The two equal star rows split the header height. The rule sits at the top of the
                // second row, so its one-pixel line falls at the vertical middle.
                var ruleGrid = new Grid
                {
                    Margin = new Thickness(10, 0, 10, 0),
                    RowDefinitions = new RowDefinitions("*,*"),
                };
                Grid.SetColumn(ruleGrid, 2);
                grid.Children.Add(ruleGrid);

                var rule = new Border
                {
                    Name = "grpRule",
                    Height = 1,
                    Background = new ImmutableSolidColorBrush(0x1FFFFFFFu),
                    VerticalAlignment = VerticalAlignment.Top,
                };
                nameScope?.Register("grpRule", rule);
                Grid.SetRow(rule, 1);
                ruleGrid.Children.Add(rule);

                var count = new TextBlock
                {
                    Name = "grpCount",
                    FontWeight = FontWeight.SemiBold,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                nameScope?.Register("grpCount", count);
                Grid.SetColumn(count, 3);
                count.Classes.Add("mono");
                count.Bind(TextBlock.TextProperty, new Binding("ServerCountText"));
                count.Bind(TextBlock.FontSizeProperty, new DynamicResourceExtension("Fennenor.Text.11"));
                count.Bind(TextBlock.ForegroundProperty, new DynamicResourceExtension("Fennenor.Brush.PlateMuted"));
                grid.Children.Add(count);

                var chevronZone = new Panel { VerticalAlignment = VerticalAlignment.Center };
                Grid.SetColumn(chevronZone, 4);
                chevronZone.Classes.Add("fennenor-group-chev-zone");
                grid.Children.Add(chevronZone);

                // The 24x24 icon canvas is scaled down to 12x12 here, a factor of 0.5. The globe
                // Viewbox above uses 16x16, a factor of two thirds.
                var chevron = new Viewbox
                {
                    Name = "grpChevron",
                    Width = 12,
                    Height = 12,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                };
                nameScope?.Register("grpChevron", chevron);
                chevron.Classes.Add("fennenor-group-chevron");
                chevron.Child = CreateIcon(root, "Fennenor.Icon.ChevronDown", "Fennenor.Brush.PlateDim");
                chevronZone.Children.Add(chevron);

                // Each item container calls BuildRow with the shared provider; the row object
                // passed to the template is not used in building the control.
                var content = new ItemsControl
                {
                    Name = "grpContent",
                    ItemsPanel = new FuncTemplate<Panel>(() => (Panel)BuildRowsPanel(provider)),
                    ItemTemplate = new FuncDataTemplate<FennenorServerRow>((row, scope) => (Control)BuildRow(provider)),
                };
                nameScope?.Register("grpContent", content);
                content.Bind(ItemsControl.ItemsSourceProperty, new Binding("Rows"));
                content.Bind(Layoutable.MarginProperty, new DynamicResourceExtension("Fennenor.Thickness.HeaderToPlate"));
                // This binding and the header's "collapsed" class both read IsExpanded, so setting
                // it to false hides the rows and restyles the header together.
                content.Bind(Visual.IsVisibleProperty, new Binding("IsExpanded"));
                panel.Children.Add(content);

                return panel;
            }

            /// <summary>
            /// The geometry is looked up once, when the icon is built, while the stroke stays a
            /// dynamic resource. If the data key resolves to something that isn't a Geometry, the
            /// "as" cast gives null and the path draws nothing.
            /// </summary>
            private static Control CreateIcon(FennenorServersView root, string dataKey, string strokeKey)
            {
                var icon = new Path();
                icon.Classes.Add("fennenor-licon");
                icon.Data = FindStaticResource(root, dataKey) as Geometry;
                icon.Bind(Shape.StrokeProperty, new DynamicResourceExtension(strokeKey));
                // The icon sits on a fixed 24x24 canvas, which gives the enclosing Viewbox a known
                // size to scale from.
                return new Canvas { Width = 24, Height = 24, Children = { icon } };
            }

            /// <summary>
            /// Tries the view's own resource lookup first and falls back to the current
            /// application's resources. This lets the lookup work even when the view's search
            /// doesn't find the key. With no current application, the fallback yields null.
            /// </summary>
            private static object? FindStaticResource(FennenorServersView root, string key)
            {
                if (root.TryFindResource(key, out var value))
                {
                    return value;
                }
                return Application.Current?.FindResource(key);
            }
        }
    }
}
