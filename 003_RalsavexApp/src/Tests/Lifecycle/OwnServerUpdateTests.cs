/*
 * Own-server updates (A11): OwnServerUpdateService's hourly check through OwnServerUpdater and
 * the real server client, on the version feed of the stand-in server (ServerTestHost). The
 * stand-in publishes no release: its feed names the asking version as the latest, unmanaged.
 * The running version is handed in, as Program.cs hands in Velopack's. The installer download
 * is checked on its own: the stand-in serves no installers, so a handler in the test serves the
 * bytes, and the release is signed with a key made for the test.
 */
using System.Net;
using System.Security.Cryptography;
using Microsoft.Extensions.Logging.Abstractions;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;
using Ralsavex.App.Lifecycle;
using Ralsavex.Core;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Server;
using Ralsavex.Core.Updates;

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
    [InlineData(false, false, true)]
    // Bytes changed on the way: the digest does not match.
    [InlineData(true, false, false)]
    // Signed by another key: refused before anything is fetched.
    [InlineData(false, true, false)]
    public async Task Only_an_installer_signed_by_the_build_key_and_matching_its_digest_is_kept(
        bool tampered, bool foreignKey, bool kept)
    {
        var dir = Path.Combine(Path.GetTempPath(), "ralsavex-updates-" + Guid.NewGuid().ToString("N"));
        try
        {
            var installer = RandomNumberGenerator.GetBytes(200_000);
            var sha = Convert.ToHexString(SHA256.HashData(installer)).ToLowerInvariant();
            var key = new Ed25519PrivateKeyParameters(new SecureRandom());
            var signer = foreignKey ? new Ed25519PrivateKeyParameters(new SecureRandom()) : key;
            var served = installer.ToArray();
            if (tampered) served[^1] ^= 0xFF;
            var files = new ServeBytes(served);
            var publicKey = Convert.ToBase64String(key.GeneratePublicKey().GetEncoded());
            var updater = new OwnServerUpdater(null!, new HttpClient(files), dir, NullLogger<OwnServerUpdater>.Instance) { PublicKey = publicKey };
            var release = new OwnUpdateDecision(OwnUpdateStatus.Available, "2.0.0",
                new Uri("https://127.0.0.1/updates/" + OwnServerUpdatePolicy.InstallerFileName("2.0.0")), sha,
                SignedManifest: Sign(signer, UpdateSignature.Message("2.0.0", sha)));

            if (kept)
            {
                var path = await updater.DownloadVerifiedAsync(release, CancellationToken.None);
                await using (var held = await OwnServerUpdater.OpenVerifiedAsync(path, "2.0.0", sha, CancellationToken.None, publicKey))
                    Assert.NotNull(held);
                var copy = Assert.Single(updater.LocalCopies());
                Assert.Equal(("2.0.0", path), (copy.Version, copy.InstallerPath));
            }
            else
            {
                var refused = await Assert.ThrowsAsync<InvalidDataException>(() => updater.DownloadVerifiedAsync(release, CancellationToken.None));
                Assert.True(UpdateVerification.IsFailure(refused));
                Assert.Empty(updater.LocalCopies());
                Assert.Equal(foreignKey ? 0 : 1, files.Requests);
            }
        }
        finally
        {
            if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true);
        }
    }

    private static string Sign(Ed25519PrivateKeyParameters key, byte[] message)
    {
        var signer = new Ed25519Signer();
        signer.Init(true, key);
        signer.BlockUpdate(message, 0, message.Length);
        return Convert.ToBase64String(signer.GenerateSignature());
    }

    /// <summary>The server's installer file: every request gets the same bytes.</summary>
    private sealed class ServeBytes(byte[] bytes) : HttpMessageHandler
    {
        public int Requests;

        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Interlocked.Increment(ref Requests);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(bytes) });
        }
    }
}
