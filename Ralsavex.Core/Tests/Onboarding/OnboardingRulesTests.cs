/*
 * The pairing rules: the method a server's remembered flags give (a server that named none pairs
 * with the administrator's code), the bot name taken from a server only when it is a valid one, a
 * pair request lost on the way retiring the install id it was sent under, a "paired" answer in
 * capitals pairing the device (over a canned network), and a new pairing after a revocation ending
 * the "pair again" state. The last three run in the stand-in's host (Server/ServerTestHost).
 */
using Microsoft.Extensions.DependencyInjection;
using Ralsavex.Core.App;
using Ralsavex.Core.Onboarding;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Fakes;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Onboarding;

public class OnboardingRulesTests
{
    private static readonly CancellationToken Ct = CancellationToken.None;

    private static PairingMethodSource MethodSource() => new(UnwrittenSettings.Create(), BuildProfile.Production);

    [Theory]
    [InlineData(null, null, PairingMethod.AdminCode)]
    [InlineData(null, false, PairingMethod.AdminCode)]
    [InlineData(null, true, PairingMethod.Max)]
    [InlineData(true, null, PairingMethod.Telegram)]
    [InlineData(true, true, PairingMethod.Max)]
    public void The_servers_remembered_flags_choose_the_pairing_method(bool? telegram, bool? max, PairingMethod method)
    {
        var source = MethodSource();
        var server = source.CurrentServerUrl;

        if (telegram is not null) source.Remember(telegram, server);
        if (max is not null) source.RememberMax(max, null, server);

        Assert.Equal(method, source.Current);
    }

    [Theory]
    [InlineData(" @Ralsavex_bot ", "Ralsavex_bot")]
    [InlineData("bot", null)]
    [InlineData("ralsavex-bot", null)]
    [InlineData("бот_ralsavex", null)]
    [InlineData("a234567890123456789012345678901234", null)]
    public void A_bot_name_from_the_server_is_kept_only_when_it_is_a_valid_one(string raw, string? kept)
    {
        var source = MethodSource();

        source.RememberBotUsername(raw, source.CurrentServerUrl);

        Assert.Equal(kept, source.KnownBotUsername);
    }

    [Fact]
    public async Task A_pair_request_lost_on_the_way_retires_the_install_id_it_was_sent_under()
    {
        await using var host = await ServerTestHost.StartAsync();
        var installIds = host.Get<IDeviceInstallIdStore>();
        var sentUnder = await installIds.GetOrCreateForServerAsync(new Uri(host.Origin), Ct);
        var flow = host.Get<PairingFlow>();
        await flow.SubmitNameAsync("Анна Петрова", Ct);
        flow.UpdatePairingCode(ServerTestHost.AdminCode);
        await host.StopServerAsync();

        await flow.SubmitCodeAsync(Ct);

        Assert.Equal(PairingErrorCode.NetworkUnavailable, flow.State.FailureCode);
        Assert.NotEqual(sentUnder, await installIds.GetOrCreateForServerAsync(new Uri(host.Origin), Ct));
    }

    [Fact]
    public async Task A_paired_answer_in_capitals_pairs_the_device()
    {
        await using var host = await ServerTestHost.StartAsync();
        var network = new CannedServer(_ => CannedServer.Reply(200, """{"status":"PAIRED","device_token":"t-1"}"""));
        var flow = ActivatorUtilities.CreateInstance<PairingFlow>(host.Services, network.Client(host.Origin));
        await flow.SubmitNameAsync("Анна Петрова", Ct);
        flow.UpdatePairingCode(ServerTestHost.AdminCode);

        await flow.SubmitCodeAsync(Ct);

        Assert.Equal(PairingStep.Done, flow.State.Step);
    }

    [Fact]
    public async Task A_new_pairing_after_a_revocation_ends_the_pair_again_state()
    {
        await using var host = await ServerTestHost.StartAsync();
        await host.PairAsync();
        var installId = await host.Get<IDeviceInstallIdStore>().GetOrCreateForServerAsync(new Uri(host.Origin), Ct);
        await host.Get<IServerClient>().PairAsync(host.Origin,
            new PairRequest(ServerTestHost.AdminCode, "windows", "Другой ПК", "Анна Петрова", "1.4.2", installId), Ct);
        await host.Get<PollWorker>().PollOnceAsync(Ct);
        var reauthorization = (ReauthorizationNotifier)host.Get<IReauthorizationNotifier>();
        Assert.True(reauthorization.IsRequired);

        var flow = await host.PairAsync();

        Assert.Equal(PairingStep.Done, flow.State.Step);
        Assert.False(reauthorization.IsRequired);
    }
}
