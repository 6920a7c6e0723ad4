namespace v2rayN.Desktop;

internal static class Program
{
    [STAThread]
    public static int Main(string[] args)
    {
        return 0;
    }
}
