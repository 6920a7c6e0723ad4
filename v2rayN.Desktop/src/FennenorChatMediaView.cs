using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using ServiceLib.Fennenor.Account;

namespace v2rayN.Desktop.Views;

/// <summary>
/// The frame of a chat picture: shows its placeholder (the attachment badge) until the picture
/// arrives, then the picture in its place.
/// </summary>
public sealed class FennenorChatMediaView : Panel
{
    private const double MaxPictureWidth = 240;

    /// <summary>
    /// Decodes the proven bytes; a decoded size other than the header's is reported as a mismatch.
    /// </summary>
    public static readonly Func<FennenorChatPicture, Bitmap> Decoder = picture =>
    {
        using var stream = new MemoryStream(picture.Bytes, writable: false);
        var bitmap = new Bitmap(stream);
        if (bitmap.PixelSize.Width != picture.Width || bitmap.PixelSize.Height != picture.Height)
        {
            bitmap.Dispose();
            throw new FennenorChatPictureMismatchException();
        }
        return bitmap;
    };

    private readonly Control _placeholder;
    private readonly Image _image = new() { Stretch = Stretch.Uniform, IsVisible = false, MaxWidth = MaxPictureWidth };

    public FennenorChatMediaView(Control placeholder)
    {
        _placeholder = placeholder;
        Children.Add(_placeholder);
        Children.Add(_image);
    }

    public void Show(Bitmap picture, string automationId)
    {
        _image.Source = picture;
        _image.IsVisible = true;
        _placeholder.IsVisible = false;
        AutomationProperties.SetAutomationId(_image, automationId);
    }

    public void Clear()
    {
        _image.Source = null;
        _image.IsVisible = false;
        _placeholder.IsVisible = true;
    }
}
