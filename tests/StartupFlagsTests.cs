using TaskbarDockUI.Services;
using Xunit;

public class StartupFlagsTests
{
    [Fact]
    public void UnknownSwitchIsNotHandledAndArgumentsAreRecombinedWithQuotes()
    {
        StartupFlags.ArgumentsCombined = "";
        Assert.False(StartupFlags.ProcessStartupFlags(new[] { "/nosuchswitch", "two words" }));
        Assert.Equal("/nosuchswitch \"two words\" ", StartupFlags.ArgumentsCombined);
        Assert.Equal("/nosuchswitch", StartupFlags.ArgumentFirst);
        Assert.Equal(StartupFlags.ArgumentsCombined, TaskbarDock.Error.RelaunchArgs);
    }

    [Fact]
    public void NoArgumentsStartTheService()
    {
        Assert.False(StartupFlags.ProcessStartupFlags(new string[0]));
    }
}
