/*
 * The storage rules: settings.json written once a burst of changes is over (or at once on a
 * flush), with changes made close together composed rather than lost; the backup taken when the
 * file cannot be read; keys missing from the file keeping their defaults; a retired install id
 * keeping the device's legacy-migration mark; a host-level legacy token taken over by a
 * non-production build; a drain claim handing out only the rows it marks; a version-1 queue
 * database upgraded with its rows; and the data-wipe helper recognised only by its own arguments.
 * Files live in a temp folder; the credential store is the fake of Server/.
 */
using Dapper;
using Microsoft.Extensions.Options;
using Ralsavex.Core.App;
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Ralsavex.Core.Tests.Fakes;
using Ralsavex.Core.Tests.Server;

namespace Ralsavex.Core.Tests.Storage;

public sealed class StorageRulesTests : IDisposable
{
    private static readonly CancellationToken Ct = CancellationToken.None;
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "ralsavex-storage-" + Guid.NewGuid().ToString("N"));

    private string SettingsPath => Path.Combine(_folder, "settings.json");

    public void Dispose()
    {
        if (Directory.Exists(_folder))
            Directory.Delete(_folder, recursive: true);
    }

    private JsonSettingsStore Store(TimeSpan? debounce = null) => new(Options.Create(new SettingsStoreOptions
    {
        SettingsPath = SettingsPath,
        DebounceDelay = debounce ?? TimeSpan.FromMilliseconds(500),
    }));

    private async Task<RalsavexSettings?> OnDiskAsync() => await Store().LoadAsync(Ct);

    [Fact]
    public async Task Changes_close_together_compose_and_reach_the_file_once_the_burst_is_over()
    {
        var store = Store(TimeSpan.FromSeconds(1));
        // First start: the defaults are written.
        await store.LoadAsync(Ct);
        Assert.True(File.Exists(SettingsPath));

        store.QueueUpdate(s => s with { UserName = "Анна Петрова" });
        store.QueueUpdate(s => s with { AudioRetentionDays = 7 });

        Assert.Null((await OnDiskAsync())!.UserName);
        Assert.True(await ServerTestHost.EventuallyAsync(() => File.ReadAllText(SettingsPath).Contains("\"audioRetentionDays\": 7")));
        var written = (await OnDiskAsync())!;
        Assert.Equal(("Анна Петрова", 7), (written.UserName, written.AudioRetentionDays));

        // A flush writes a queued change at once.
        store.QueueUpdate(s => s with { UserName = "Иван" });
        await store.FlushAsync(Ct);
        Assert.Equal("Иван", (await OnDiskAsync())!.UserName);
    }

    [Fact]
    public async Task A_settings_file_that_cannot_be_read_gives_way_to_its_backup()
    {
        var store = Store();
        await store.SaveAsync(new RalsavexSettings { UserName = "Анна Петрова" }, Ct);
        await store.SaveAsync(new RalsavexSettings { UserName = "Иван" }, Ct);
        await File.WriteAllTextAsync(SettingsPath, "{\"userName\": \"Ив");

        var loaded = await Store().LoadAsync(Ct);

        Assert.Equal("Анна Петрова", loaded.UserName);
        // The good copy is back in place.
        Assert.Equal(await File.ReadAllTextAsync(SettingsPath + ".bak"), await File.ReadAllTextAsync(SettingsPath));
    }

    [Fact]
    public async Task Keys_missing_from_the_file_keep_their_defaults()
    {
        Directory.CreateDirectory(_folder);
        await File.WriteAllTextAsync(SettingsPath, "{ \"userName\": \"Анна Петрова\", }");

        var loaded = await Store().LoadAsync(Ct);

        Assert.Equal(new RalsavexSettings { UserName = "Анна Петрова" }, loaded);
        Assert.Equal(AppConstants.DefaultServerUrl, loaded.ServerUrl);
    }

    [Fact]
    public async Task A_retired_install_id_keeps_the_devices_legacy_migration_mark()
    {
        var server = new Uri("https://server.example");
        var credentials = new FakeCredentials();
        // A token from before per-server install ids: this device is a legacy one.
        credentials.Write(CredentialTargetPolicy.Target(BuildProfile.Production, server, "deviceToken"), "Ralsavex", "old-token");
        var store = new WindowsDeviceInstallIdStore(credentials, new FixedEndpoint(server), BuildProfile.Production);
        var first = await store.GetOrCreateAsync(Ct);
        Assert.True(store.NeedsLegacyDeviceMigration);
        var replacement = Guid.NewGuid().ToString("D");

        await store.ReplaceWithAsync(replacement, Ct);

        Assert.NotEqual(first, replacement);
        Assert.Equal(replacement, await store.GetOrCreateAsync(Ct));
        Assert.True(store.NeedsLegacyDeviceMigration);
        Assert.True(await store.NeedsLegacyDeviceMigrationForServerAsync(server, Ct));
    }

    [Fact]
    public async Task A_host_level_legacy_token_is_migrated_for_a_non_production_build()
    {
        var server = new Uri("https://msk.server.example");
        var credentials = new FakeCredentials();
        credentials.Write(CredentialTargetPolicy.LegacyHostTarget(BuildProfile.Msk, server, "deviceToken"), "Ralsavex", "old-token");
        var store = new WindowsCredentialStore(credentials, new FixedEndpoint(server), BuildProfile.Msk);

        Assert.Equal("old-token", await store.GetDeviceTokenAsync(Ct));
    }

    [Fact]
    public async Task A_second_drain_claim_does_not_hand_out_rows_still_in_flight()
    {
        var queue = new SqlitePendingTranscriptQueue(await DatabaseAsync());
        await queue.EnqueueAsync(Guid.NewGuid(), new TranscriptRequest { Segments = [], Language = "ru", DurationSeconds = 60 });

        Assert.Single(await queue.ClaimForDrainAsync(Ct));
        Assert.Empty(await queue.ClaimForDrainAsync(Ct));
    }

    [Fact]
    public async Task A_version_1_database_without_retry_count_is_upgraded_with_its_rows()
    {
        var factory = new SqliteConnectionFactory(Path.Combine(_folder, "ralsavex.db"));
        await using (var connection = await factory.OpenConnectionAsync(Ct))
            await connection.ExecuteAsync("CREATE TABLE pending_transcripts (id INTEGER PRIMARY KEY AUTOINCREMENT, job_id TEXT NOT NULL, "
                + "request_json TEXT NOT NULL, audio_path TEXT, enqueued_at INTEGER NOT NULL); PRAGMA user_version = 1; "
                + "INSERT INTO pending_transcripts (job_id, request_json, enqueued_at) VALUES ('j', '{}', 1);");

        await DatabaseAsync(factory);

        Assert.Equal(1, await new SqlitePendingTranscriptQueue(factory).CountAsync(Ct));
    }

    private async Task<SqliteConnectionFactory> DatabaseAsync(SqliteConnectionFactory? factory = null)
    {
        factory ??= new SqliteConnectionFactory(Path.Combine(_folder, "ralsavex.db"));
        await using var connection = await factory.OpenConnectionAsync(Ct);
        await SqliteSchema.InitializeAsync(connection, Ct);
        return factory;
    }

    [Theory]
    [InlineData(new string[0], false)]
    [InlineData(new[] { "--minimized" }, false)]
    [InlineData(new[] { "--wipe-data" }, true)]
    [InlineData(new[] { "--wipe-data", "не-pid", "C:\\data", "C:\\rec" }, true)]
    public void Only_the_wipe_arguments_make_this_launch_the_wipe_helper_and_bad_ones_fail_it(string[] args, bool helper)
    {
        Assert.Equal(helper, DataWipeService.TryRunHelper(args, out var exitCode));
        Assert.Equal(helper ? 1 : 0, exitCode);
    }
}
