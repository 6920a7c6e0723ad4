namespace v2rayN.Desktop.Views.Cyviro;

public static partial class PlugDraw
{
}
