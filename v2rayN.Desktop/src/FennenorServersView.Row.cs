using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using ServiceLib.Resx;

namespace v2rayN.Desktop.Views
{
    public partial class FennenorServersView
    {
        /// <summary>
        /// Builds one server row as a button. The named parts go into the given name scope so they
        /// can be found by name later. Every binding is a path resolved against the row's data
        /// context.
        /// </summary>
        private Button BuildServerRow(INameScope nameScope)
        {
            var row = new Button
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                HorizontalContentAlignment = HorizontalAlignment.Stretch,
            };
            row.Classes.Add("fennenor-server-row");
            row.Click += ServerRow_Click;
            row.Bind(AutomationProperties.NameProperty, new Binding("AutomationName"));
            row.Bind(AutomationProperties.AutomationIdProperty, new Binding("AutomationId"));

            // The plate layers stack in child order: rim, then edge, then face. Later children
            // draw on top.
            var plate = new Panel();
            row.Content = plate;

            // This layer is only decoration. It is not hit-testable, so it never takes pointer
            // input away from the row.
            var rim = new Border { IsHitTestVisible = false };
            rim.Classes.Add("fennenor-plate-rim");
            BindResource(rim, Layoutable.MarginProperty, "Fennenor.Thickness.PlateRim");
            BindResource(rim, Border.CornerRadiusProperty, "Fennenor.Radius.18");
            plate.Children.Add(rim);

            var edge = new Border { IsHitTestVisible = false };
            edge.Classes.Add("fennenor-plate-edge");
            BindResource(edge, Layoutable.MarginProperty, "Fennenor.Thickness.PlateEdge");
            BindResource(edge, Border.CornerRadiusProperty, "Fennenor.Radius.18");
            plate.Children.Add(edge);

            var face = new Panel();
            BindResource(face, Layoutable.MarginProperty, "Fennenor.Thickness.PlateFace");
            plate.Children.Add(face);

            var rowCard = new Border { Name = "rowCard" };
            nameScope.Register("rowCard", rowCard);
            rowCard.Classes.Add("fennenor-server-row-card");
            // The "selected" class follows IsSelected. The ring below binds the same flag, so card
            // and ring change together.
            rowCard.BindClass("selected", new Binding("IsSelected"), null);
            BindResource(rowCard, Border.BackgroundProperty, "Fennenor.Brush.PlateFace");
            BindResource(rowCard, Border.CornerRadiusProperty, "Fennenor.Radius.18");
            BindResource(rowCard, Decorator.PaddingProperty, "Fennenor.Thickness.RowPad");
            face.Children.Add(rowCard);

            // Columns: 110 fixed for the labels, the load bar takes what is left, 40 for the load
            // text, 48 for the favourite button.
            var grid = new Grid
            {
                ColumnDefinitions = new ColumnDefinitions("110,*,40,48"),
                VerticalAlignment = VerticalAlignment.Center,
            };
            rowCard.Child = grid;

            var gutter = new Border { VerticalAlignment = VerticalAlignment.Center };
            Grid.SetColumn(gutter, 0);
            BindResource(gutter, Decorator.PaddingProperty, "Fennenor.Thickness.PlateGutter");
            grid.Children.Add(gutter);

            var labels = new StackPanel { Spacing = 2d };
            gutter.Child = labels;

            var rowTitle = new TextBlock
            {
                Name = "rowTitle",
                FontWeight = FontWeight.Bold,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            nameScope.Register("rowTitle", rowTitle);
            rowTitle.BindClass("mono", new Binding("IsMonoTitle"), null);
            rowTitle.Bind(TextBlock.TextProperty, new Binding("Title"));
            BindResource(rowTitle, TextBlock.FontSizeProperty, "Fennenor.Text.16");
            labels.Children.Add(rowTitle);

            var rowRec = new TextBlock
            {
                Name = "rowRec",
                Text = ResUI.FennenorServerAutoSub,
                FontWeight = FontWeight.Medium,
                TextTrimming = TextTrimming.CharacterEllipsis,
                MaxLines = 1,
            };
            nameScope.Register("rowRec", rowRec);
            rowRec.Bind(Visual.IsVisibleProperty, new Binding("IsRecommended"));
            BindResource(rowRec, TextBlock.FontSizeProperty, "Fennenor.Text.10.5");
            labels.Children.Add(rowRec);

            // ClipToBounds keeps the fill inside the groove's rounded corners.
            var rowLoadBar = new Border
            {
                Name = "rowLoadBar",
                Margin = new Thickness(8d, 0d, 8d, 0d),
                ClipToBounds = true,
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameScope.Register("rowLoadBar", rowLoadBar);
            Grid.SetColumn(rowLoadBar, 1);
            BindResource(rowLoadBar, Layoutable.HeightProperty, "Fennenor.Dim.LoadGrooveH");
            BindResource(rowLoadBar, Border.CornerRadiusProperty, "Fennenor.Radius.2");
            // The groove and the load text are both shown only while HasRing is true.
            rowLoadBar.Bind(Visual.IsVisibleProperty, new Binding("HasRing"));
            grid.Children.Add(rowLoadBar);

            var loadFill = new Border();
            loadFill.Bind(Border.BackgroundProperty, new Binding("LoadGrooveBrush"));
            rowLoadBar.Child = loadFill;

            var loadText = new TextBlock
            {
                FontWeight = FontWeight.Bold,
                TextAlignment = TextAlignment.Right,
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(loadText, 2);
            loadText.Classes.Add("mono");
            loadText.Bind(TextBlock.TextProperty, new Binding("LoadText"));
            loadText.Bind(Visual.IsVisibleProperty, new Binding("HasRing"));
            BindResource(loadText, TextBlock.FontSizeProperty, "Fennenor.Text.13");
            loadText.Bind(TextBlock.ForegroundProperty, new Binding("LoadTierBrush"));
            grid.Children.Add(loadText);

            // A button nested inside the row button. RowFav_Click handles it, apart from
            // ServerRow_Click.
            var btnRowFav = new Button
            {
                Name = "btnRowFav",
                VerticalAlignment = VerticalAlignment.Center,
            };
            nameScope.Register("btnRowFav", btnRowFav);
            Grid.SetColumn(btnRowFav, 3);
            btnRowFav.Classes.Add("fennenor-row-fav");
            btnRowFav.BindClass("on", new Binding("ShowFavoriteFill"), null);
            btnRowFav.Click += RowFav_Click;
            btnRowFav.Bind(ContentControl.ContentProperty, new Binding("FavoriteGlyph"));
            grid.Children.Add(btnRowFav);

            // Added last to the face, so it draws above the card. Its brush is fully transparent,
            // but a non-null background would still catch hits. Turning hit-testing off lets
            // clicks reach the card and the favourite button beneath.
            var ring = new Border
            {
                Background = new ImmutableSolidColorBrush(Color.FromUInt32(0x00FFFFFFu)),
                ClipToBounds = true,
                IsHitTestVisible = false,
            };
            ring.Classes.Add("fennenor-server-row-ring");
            ring.BindClass("selected", new Binding("IsSelected"), null);
            BindResource(ring, Border.CornerRadiusProperty, "Fennenor.Radius.18");
            face.Children.Add(ring);

            return row;
        }

        /// <summary>
        /// A dynamic resource, so the property follows the key's resource whenever that resource is
        /// replaced, such as on a theme change.
        /// </summary>
        private static void BindResource(AvaloniaObject target, AvaloniaProperty property, string key)
        {
            target.Bind(property, new DynamicResourceExtension(key));
        }
    }
}
