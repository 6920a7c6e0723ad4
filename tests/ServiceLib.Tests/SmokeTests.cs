namespace ServiceLib.Tests;

public class SmokeTests
{
    [Fact]
    public void TurbinePosePartialRendersConnected() =>
        Assert.True(ServiceLib.Handler.FennenorTurbinePolicy.RendersConnected(ServiceLib.Handler.FennenorTurbinePose.Partial));
}
