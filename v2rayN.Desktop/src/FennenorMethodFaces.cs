using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using ServiceLib.Fennenor.Account;
using ServiceLib.Fennenor.Account.Models;

namespace v2rayN.Desktop.Views;

/// <summary>
/// Faces of saved payment methods: a card in the bank's colours with its caption, digits and
/// method mark; the empty pocket; the small thumb of a history row.
/// </summary>
public static class FennenorMethodFaces
{
    /// <summary>
    /// An unknown face gets the dark neutral gradient.
    /// </summary>
    private static (string From, string To) ColoursOf(FennenorMethodFace face) => face switch
    {
        FennenorMethodFace.Sber => ("#21A038", "#0B5D1E"),
        FennenorMethodFace.Tbank => ("#FFDD2D", "#C9A800"),
        FennenorMethodFace.Vtb => ("#0A2896", "#061659"),
        FennenorMethodFace.Alfa => ("#EF3124", "#9E1B12"),
        FennenorMethodFace.Sbp => ("#1D1346", "#0E0A24"),
        _ => ("#1F2A25", "#0E1411"),
    };

    private static IBrush Gradient(FennenorMethodFace face)
    {
        var (from, to) = ColoursOf(face);
        return new LinearGradientBrush
        {
            StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
            EndPoint = new RelativePoint(1, 1, RelativeUnit.Relative),
            GradientStops = { new GradientStop(Color.Parse(from), 0), new GradientStop(Color.Parse(to), 1) },
        };
    }

    /// <summary>
    /// A method without a known mark shows no mark text.
    /// </summary>
    private static string MarkText(FennenorPayMark? mark) => mark switch
    {
        FennenorPayMark.Sbp => "СБП",
        FennenorPayMark.SberPay => "SberPay",
        FennenorPayMark.TPay => "T-Pay",
        FennenorPayMark.Card => "CARD",
        _ => string.Empty,
    };

    /// <summary>A saved method as a card; own marks the primary method with a brand dot.</summary>
    public static Border Card(FennenorPaymentMethod method, bool primary, bool own, FontFamily? mono)
    {
        var bank = FennenorPaymentsSection.BankOf(method.MethodType, method.IssuerName);
        var face = FennenorPaymentsSection.FaceOf(method.MethodType, bank);
        var mark = FennenorPaymentsSection.MarkOf(method.MethodType);
        // The yellow T-Bank face takes black ink; every other face takes white.
        var ink = face == FennenorMethodFace.Tbank ? Brushes.Black : Brushes.White;
        // The mark may need white even where the card's own ink is black; MarkWhiteOn decides this
        // per face and mark.
        var markInk = mark is { } m && FennenorPaymentsSection.MarkWhiteOn(face, m) ? Brushes.White : ink;
        var digits = FennenorPaymentsSection.DigitsOf(method);

        var top = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto") };
        var cap = new TextBlock
        {
            Text = FennenorPaymentsSection.CapOf(method),
            FontSize = 10, FontWeight = FontWeight.Bold, LetterSpacing = 1, Foreground = ink,
            TextTrimming = TextTrimming.CharacterEllipsis,
        };
        top.Children.Add(cap);
        if (own)
        {
            var dot = new Border
            {
                Width = 8, Height = 8, CornerRadius = new CornerRadius(4),
                Background = new SolidColorBrush(Color.Parse("#00FFA3")),
                VerticalAlignment = VerticalAlignment.Center,
            };
            Grid.SetColumn(dot, 1);
            top.Children.Add(dot);
        }

        var bottom = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), VerticalAlignment = VerticalAlignment.Bottom };
        // Only the last digits are shown, after "•• ". A method with no digits leaves the line
        // empty.
        bottom.Children.Add(new TextBlock
        {
            Text = digits is null ? string.Empty : "•• " + digits,
            FontFamily = mono ?? FontFamily.Default, FontSize = 13, FontWeight = FontWeight.Bold, Foreground = ink,
        });
        var markBlock = new TextBlock { Text = MarkText(mark), FontSize = 10, FontWeight = FontWeight.ExtraBold, Foreground = markInk };
        Grid.SetColumn(markBlock, 1);
        bottom.Children.Add(markBlock);

        var body = new Grid { RowDefinitions = new RowDefinitions("Auto,*") };
        // The bottom row sits in the star row and is aligned to the bottom, which pins the digits
        // and mark to the card's lower edge.
        Grid.SetRow(bottom, 1);
        body.Children.Add(top);
        body.Children.Add(bottom);

        // The primary card is 200 × 120 with a 16 px corner; the others are 136 × 84 with 12.
        return new Border
        {
            Width = primary ? 200 : 136,
            Height = primary ? 120 : 84,
            CornerRadius = new CornerRadius(primary ? 16 : 12),
            Padding = new Thickness(12, 10),
            Background = Gradient(face),
            BorderBrush = new SolidColorBrush(Color.Parse("#1AFFFFFF")),
            BorderThickness = new Thickness(1),
            Child = body,
        };
    }

    /// <summary>The pocket with no primary method.</summary>
    public static Control EmptyCard() => new Border
    {
        Width = 200,
        Height = 120,
        CornerRadius = new CornerRadius(16),
        BorderBrush = new SolidColorBrush(Color.Parse("#33FFFFFF")),
        BorderThickness = new Thickness(1),
        Background = new SolidColorBrush(Color.Parse("#0DFFFFFF")),
        Child = new TextBlock
        {
            Text = "Нет карты",
            FontSize = 12,
            Foreground = new SolidColorBrush(Color.Parse("#71717A")),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        },
    };

    /// <summary>The small face of the method a payment was made with.</summary>
    public static Control Thumb(PaymentMethodInfo info)
    {
        var (face, mark) = FennenorPaymentsSection.ThumbOf(info);
        // A thumb shows only the first letter of its mark, so SberPay becomes "S".
        return new Border
        {
            Width = 24,
            Height = 16,
            CornerRadius = new CornerRadius(3),
            Background = Gradient(face),
            VerticalAlignment = VerticalAlignment.Center,
            Child = new TextBlock
            {
                Text = mark is { } m ? MarkText(m)[..1] : string.Empty,
                FontSize = 8,
                FontWeight = FontWeight.Bold,
                Foreground = face == FennenorMethodFace.Tbank ? Brushes.Black : Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
            },
        };
    }
}
