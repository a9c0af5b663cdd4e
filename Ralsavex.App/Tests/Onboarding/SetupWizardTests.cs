/*
 * Pairing from the setup wizard: SetupWizardViewModel over a real PairingFlow, resolved from
 * the services Program.cs registers, against the stand-in server started in-process
 * (ServerTestHost, linked from the Core tests), attached to the wizard coordinator as the main
 * window attaches it. The UI dispatcher runs each action inline and the MAX link launcher opens
 * nothing; everything else is the real path down to the stand-in.
 */
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.App.Main;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.App.Tests.Onboarding;

public class SetupWizardTests
{
    [Fact]
    public async Task The_wizard_pairs_with_the_administrator_code_and_stores_the_token()
    {
        await using var host = await ServerTestHost.StartAsync();
        using var wizard = new SetupWizardViewModel(host.Get<PairingFlow>(), new NoMaxLink(), new InlineUiDispatcher());
        // The main window attaches its wizard page to the coordinator, which tells the tray and
        // the toasts once the device is paired.
        var coordinator = new SetupWizardCoordinator(
            new Lazy<MainWindowViewModel>(() => throw new InvalidOperationException()),
            new Lazy<IMainWindowController>(() => throw new InvalidOperationException()),
            new InlineUiDispatcher(), NullLogger<SetupWizardCoordinator>.Instance);
        coordinator.AttachActiveWizard(wizard);
        var paired = 0;
        coordinator.Completed += (_, _) => paired++;
        var completed = false;
        wizard.CompletedRequested += (_, _) => completed = true;
        await wizard.LoadPairingMethodAsync();
        Assert.Equal(PairingStep.EnterName, wizard.Step);
        Assert.False(wizard.ContinueNameCommand.CanExecute(null));

        wizard.UserName = "Анна Петрова";
        // A config refresh that ends while the name is being typed keeps the typed name.
        await wizard.LoadPairingMethodAsync();
        await wizard.ContinueNameCommand.ExecuteAsync(null);
        // The stand-in offers neither Telegram nor MAX: the code comes from the administrator.
        Assert.Equal(PairingStep.EnterCode, wizard.Step);
        Assert.True(wizard.IsAdminCode);
        Assert.Equal((2, 3), (wizard.StepIndex, wizard.StepTotal));

        wizard.PairingCode = " 424-242 ";
        Assert.Equal(ServerTestHost.AdminCode, wizard.PairingCode);
        Assert.True(wizard.SubmitCodeCommand.CanExecute(null));
        await wizard.SubmitCodeCommand.ExecuteAsync(null);

        Assert.Equal(PairingStep.Done, wizard.Step);
        Assert.Null(wizard.ErrorMessage);
        Assert.Equal("Анна Петрова", host.ServerState.DeviceFor(host.StoredToken())?.UserName);
        Assert.Equal(1, paired);
        wizard.CompleteCommand.Execute(null);
        Assert.True(completed);
    }

    [Fact]
    public async Task A_wrong_code_shows_the_server_reason_and_retry_returns_to_code_entry()
    {
        await using var host = await ServerTestHost.StartAsync();
        // The name saved by an earlier attempt is shown when the wizard opens.
        host.Get<ISettingsStore>().QueueUpdate(s => s with { UserName = "Анна Петрова" });
        using var wizard = new SetupWizardViewModel(host.Get<PairingFlow>(), new NoMaxLink(), new InlineUiDispatcher());
        await wizard.LoadPairingMethodAsync();
        await wizard.ContinueNameCommand.ExecuteAsync(null);

        wizard.PairingCode = "000001";
        await wizard.SubmitCodeCommand.ExecuteAsync(null);

        Assert.Equal(PairingStep.Failed, wizard.Step);
        Assert.StartsWith("Код привязки не найден", wizard.ErrorMessage);
        Assert.False(wizard.IsBusy);
        Assert.Null(host.StoredToken());
        Assert.True(wizard.RetryCommand.CanExecute(null));
        wizard.RetryCommand.Execute(null);
        Assert.Equal(PairingStep.EnterCode, wizard.Step);
    }

    [Fact]
    public async Task A_max_pairing_waits_for_the_administrator_and_pairs_once_approved()
    {
        await using var host = await ServerTestHost.StartAsync("--max-bot-link", "https://max.example/ralsavex_bot");
        using var wizard = new SetupWizardViewModel(host.Get<PairingFlow>(), new NoMaxLink(), new InlineUiDispatcher());
        await wizard.LoadPairingMethodAsync();
        wizard.UserName = "Анна Петрова";
        await wizard.ContinueNameCommand.ExecuteAsync(null);
        // The stand-in offers MAX: the bot is opened first, and it would send the code.
        Assert.Equal(PairingStep.OpenBot, wizard.Step);
        Assert.True(wizard.HasMaxLink);
        await wizard.OpenBotCommand.ExecuteAsync(null);
        wizard.PairingCode = host.ServerState.MaxCode!;

        var submitted = wizard.SubmitCodeCommand.ExecuteAsync(null);
        Assert.True(await ServerTestHost.EventuallyAsync(() => wizard.Step == PairingStep.WaitingApproval));
        // Past the first pair-result poll, which answers pending.
        await Task.Delay(TimeSpan.FromSeconds(new PairingOptions().PollInitialSeconds + 0.5));
        Assert.Equal(PairingStep.WaitingApproval, wizard.Step);
        Assert.Null(host.StoredToken());
        // What "approve <install id>" at the stand-in's console does.
        var installId = await host.Get<IDeviceInstallIdStore>().GetOrCreateForServerAsync(new Uri(host.Origin), CancellationToken.None);
        Assert.NotNull(host.ServerState.Approve(installId));
        await submitted;

        Assert.Equal(PairingStep.Done, wizard.Step);
        Assert.Equal("Анна Петрова", host.ServerState.DeviceFor(host.StoredToken())?.UserName);
    }

    private sealed class NoMaxLink : IMaxLinkLauncher
    {
        public bool TryOpenMaxLink(Uri link) => false;
    }
}
