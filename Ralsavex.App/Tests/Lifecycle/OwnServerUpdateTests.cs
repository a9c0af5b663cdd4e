/*
 * Own-server updates: OwnServerUpdateService's hourly check through OwnServerUpdater and
 * the real server client, on the version feed of the stand-in server (ServerTestHost). Without a
 * release the stand-in's feed names the asking version as the latest, unmanaged; given one
 * (--release), it offers it signed, serves the installer, and a custom-server build fetches and
 * verifies it. The running version is handed in, as Program.cs hands in Velopack's.
 */
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Ralsavex.App.Lifecycle;
using Ralsavex.App.Tests.Fakes;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Server;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Server;
using Ralsavex.Core.Updates;
using RalsavexServer;

namespace Ralsavex.App.Tests.Lifecycle;

public class OwnServerUpdateTests
{
    [Theory]
    // The feed's latest is this build: nothing to do.
    [InlineData(null, OwnUpdateStatus.UpToDate)]
    // An older build sees a newer version, but the stand-in's feed is not managed (no rollout,
    // no signed installer): it is only to be fetched by hand, never downloaded or announced.
    [InlineData("0.0.1", OwnUpdateStatus.ManualOnly)]
    public async Task A_check_on_the_stand_in_feed_withdraws_the_offer_and_announces_nothing(
        string? running, OwnUpdateStatus expected)
    {
        await using var host = await ServerTestHost.StartAsync();
        var current = running ?? RalsavexVersion.AppVersion;
        var updates = Path.Combine(host.Root, "updates");
        var updater = new OwnServerUpdater(host.Get<IServerClient>(), new HttpClient(), updates,
            NullLogger<OwnServerUpdater>.Instance, endpoints: host.Get<IServerEndpointProvider>());
        var offers = new UpdateOfferState();
        // What an earlier check left on offer.
        offers.Set(new OwnUpdateDecision(OwnUpdateStatus.Available, "99.0.0"));
        var settings = host.Get<ISettingsStore>();
        var service = new OwnServerUpdateService(updater, settings, host.Get<IToastNotificationService>(),
            NullLogger<OwnServerUpdateService>.Instance, offers, new UpdateGuardStore(Path.Combine(host.Root, "update-guard.json")),
            TimeProvider.System, () => current);

        await service.CheckOnceAsync(CancellationToken.None);

        Assert.Equal(RalsavexVersion.AppVersion, updater.LastFeed?.Latest);
        Assert.Equal(expected, (await updater.CheckAsync(current, settings.Current.UpdateInstallId!, CancellationToken.None)).Status);
        Assert.Null(offers.Current);
        Assert.Empty(host.Toasts.Shown);
        Assert.False(Directory.Exists(updates));
        // The install id the rollout is decided on was made once and kept.
        Assert.False(string.IsNullOrEmpty(settings.Current.UpdateInstallId));
    }

    [Theory]
    [InlineData(false, false)]
    // Bytes changed after the stand-in signed them: the digest does not match.
    [InlineData(true, false)]
    // The build bakes another key than the one the stand-in signed with: refused before anything
    // is fetched.
    [InlineData(false, true)]
    public async Task A_custom_server_build_keeps_only_the_stand_ins_release_signed_by_its_baked_key(bool tampered, bool foreignKey)
    {
        var release = Path.Combine(Path.GetTempPath(), "ralsavex-release-" + Guid.NewGuid().ToString("N"));
        var installer = Path.Combine(release, OwnServerUpdatePolicy.InstallerFileName("2.0.0"));
        Directory.CreateDirectory(release);
        await File.WriteAllBytesAsync(installer, RandomNumberGenerator.GetBytes(200_000));
        try
        {
            await using var host = await ServerTestHost.StartAsync("--release", installer, "--release-version", "2.0.0");
            if (tampered) await File.WriteAllBytesAsync(installer, RandomNumberGenerator.GetBytes(200_000));
            var published = host.ServerState.PublishedRelease!;
            // Joined as Program.cs joins them in a custom-server build baked for the stand-in: its
            // address pins the installer's origin, and the key it printed checks the signature.
            var updater = new OwnServerUpdater(host.Get<IServerClient>(), new HttpClient(OwnServerUpdater.CreateDownloadHandler()),
                Path.Combine(host.Root, "updates"), NullLogger<OwnServerUpdater>.Instance,
                endpoints: new SettingsServerEndpointProvider(host.Get<ISettingsStore>(), BuildProfile.Contour(host.Origin)))
            {
                PublicKey = foreignKey ? ServerState.Release.Publish(installer, "2.0.0", null).PublicKey : published.PublicKey,
            };
            var offers = new UpdateOfferState();
            var guard = new UpdateGuardStore(Path.Combine(host.Root, "update-guard.json"));
            var service = new OwnServerUpdateService(updater, host.Get<ISettingsStore>(), host.Get<IToastNotificationService>(),
                NullLogger<OwnServerUpdateService>.Instance, offers, guard, TimeProvider.System, () => "1.0.0");

            await service.CheckOnceAsync(CancellationToken.None);

            if (!tampered && !foreignKey)
            {
                Assert.Equal("2.0.0", offers.Current?.Version);
                var copy = Assert.Single(updater.LocalCopies());
                await using var held = await OwnServerUpdater.OpenVerifiedAsync(copy.InstallerPath, "2.0.0", published.Sha256, CancellationToken.None, updater.PublicKey);
                Assert.NotNull(held);
            }
            else
            {
                Assert.Null(offers.Current);
                Assert.Empty(updater.LocalCopies());
                Assert.NotNull(guard.Load().RejectedRelease);
            }
        }
        finally
        {
            Directory.Delete(release, recursive: true);
        }
    }

    [Fact]
    public async Task A_network_failure_on_the_re_check_after_consent_ends_the_cycle_as_failed()
    {
        var release = Path.Combine(Path.GetTempPath(), "ralsavex-release-" + Guid.NewGuid().ToString("N"));
        var installer = Path.Combine(release, OwnServerUpdatePolicy.InstallerFileName("2.0.0"));
        Directory.CreateDirectory(release);
        await File.WriteAllBytesAsync(installer, RandomNumberGenerator.GetBytes(200_000));
        try
        {
            await using var host = await ServerTestHost.StartAsync("--release", installer, "--release-version", "2.0.0");
            var updater = new OwnServerUpdater(host.Get<IServerClient>(), new HttpClient(OwnServerUpdater.CreateDownloadHandler()),
                Path.Combine(host.Root, "updates"), NullLogger<OwnServerUpdater>.Instance,
                endpoints: new SettingsServerEndpointProvider(host.Get<ISettingsStore>(), BuildProfile.Contour(host.Origin)))
            {
                PublicKey = host.ServerState.PublishedRelease!.PublicKey,
            };
            var checker = new OwnServerUpdateChecker(updater, host.Get<ISettingsStore>(), new FakeMeetingCoordinator(),
                new ConfirmThenStopServer(host), null!, NullLogger<OwnServerUpdateChecker>.Instance);

            var result = await checker.CheckAndStageAsync();

            Assert.Equal(UpdateCheckOutcome.Failed, result.Outcome);
            Assert.Equal("2.0.0", result.Version);
        }
        finally
        {
            Directory.Delete(release, recursive: true);
        }
    }

    /// <summary>The user agrees to the install, and the server goes away while the dialog is open.</summary>
    private sealed class ConfirmThenStopServer(ServerTestHost host) : IConfirmationDialog
    {
        public bool Confirm(string title, string message)
        {
            host.StopServerAsync().GetAwaiter().GetResult();
            return true;
        }
    }
}
