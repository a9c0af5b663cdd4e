/*
 * The home page: MainWindowViewModel built as Program.cs builds it, over the services of
 * ServerTestHost (paired with the stand-in; only the Windows credential API is a fake), the hotkey
 * service and meeting coordinator of the hotkey tests, a fresh processing queue and a UI dispatcher
 * that runs each action inline.
 */
using Microsoft.Extensions.DependencyInjection;
using Ralsavex.App.HotKey;
using Ralsavex.App.Main;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.App.Tests.HotKey;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.App.Tests.Main;

public class HomePageTests
{
    [Fact]
    public async Task Retry_after_an_unreadable_credential_store_reads_the_pairing_and_records_nothing()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        var (hotkeys, meeting, _, _) = HotKeyTests.Start(host);
        using var _ = hotkeys;
        using var home = ActivatorUtilities.CreateInstance<MainWindowViewModel>(
            host.Services, meeting, new ProcessingQueue(), (IHotKeyRebinder)hotkeys, new InlineUiDispatcher());
        host.Credentials.Unavailable = true;
        await home.HydrateAsync();
        Assert.Equal("Привязку не удалось проверить", home.StatusText);
        Assert.Equal("Повторить", home.RetryButtonText);

        host.Credentials.Unavailable = false;
        await home.RetryCommand.ExecuteAsync(null);

        Assert.Empty(meeting.Calls);
        Assert.NotEqual(MainViewState.Error, home.ViewState);
    }
}
