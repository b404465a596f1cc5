using SmartManagement.Client.Wpf.Services;
using SmartManagement.Client.Wpf.Services.Interfaces;

namespace SmartManagement.Client.Tests;

public class SmokeTests
{
    [Theory]
    [InlineData(ClientMode.Remote)]
    [InlineData(ClientMode.Local)]
    public async Task Signs_in(ClientMode mode)
    {
        var client = await ClientHarness.StartAsync(mode);
        Assert.NotNull(client.Get<IWorkspaceService>());
    }
}
