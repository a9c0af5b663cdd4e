/*
 * The Server route: a recording the paired server recognises is prepared as 16 kHz copies and
 * journalled beside the recording, which ends the job; the poll's drain sends it. The stand-in
 * server's licence is inactive, so the send is held with the server's Retry-After, no attempt
 * spent and one notice.
 */
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Pipeline;
using Ralsavex.Core.Polling;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Recovery;
using Ralsavex.Core.Server;
using Ralsavex.Core.Tests.Server;
using RalsavexServer;

namespace Ralsavex.Core.Tests.Pipeline;

[Collection(PipelineCollection.Name)]
public sealed class ServerRouteTests
{
    [Fact]
    public async Task ServerRoute_JournalsTheAudio_AndTheInactiveLicenceHoldsTheUpload()
    {
        var server = StandInServer.Create("424242", null, ["--urls", "http://127.0.0.1:0"]);
        await server.StartAsync();
        try
        {
            var origin = ServerOrigin.Normalize(server.Urls.Single())!;
            await using var host = await PipelineHost.StartAsync(withModel: false, serverUrl: origin, serverRecognition: true);
            host.Capture.Folder = host.Recordings;
            // Paired with this server: its device token is in the credential store.
            var paired = await host.Get<IServerClient>().PairAsync(origin,
                new PairRequest("424242", "windows", "ПК", "Анна", "1.0.0", "install-1"), CancellationToken.None);
            await host.Get<IDeviceTokenStore>().SaveDeviceTokenForServerAsync(new Uri(origin), paired.DeviceToken!, CancellationToken.None);
            Assert.Equal(RecognitionRoute.Server, host.Get<IRecognitionRouter>().Resolve());
            await host.StartWorkerAsync();

            await host.RecordAsync(TimeSpan.FromSeconds(5));
            var job = Assert.Single(host.Queue.Snapshot());

            Assert.True(await ServerTestHost.EventuallyAsync(() => job.Stage == PipelineStage.Completed), $"stage {job.Stage}");
            // The job is done once journalled; nothing is sent until the poll's drain runs.
            Assert.Empty(server.Services.GetRequiredService<ServerState>().RefusedUploads);
            var uploader = host.Get<IServerRecognitionUploader>();
            await uploader.DrainAsync(CancellationToken.None);
            // The server got both tracks of this job and refused them for its licence.
            var refused = Assert.Single(server.Services.GetRequiredService<ServerState>().RefusedUploads);
            Assert.StartsWith(job.Id.ToString("D") + ":", refused);
            var gate = host.Get<ILicenseGate>();
            Assert.True(gate.IsHolding);
            Assert.True(await ServerTestHost.EventuallyAsync(() =>
                host.Toasts.Shown.Any(t => t.Cause == ToastTemplates.LicenseInactive().Cause)));

            // The journal waits for the licence with its upload copies, no attempt spent.
            var sidecars = RecordingSidecars.ForMicPath(job.MicPath)!;
            var state = ServerRecognitionUploader.TryRead(sidecars.AudioUploadPath)!;
            Assert.Equal((job.Id.ToString("D"), 0, origin), (state.ClientJobId, state.RetryCount, state.ServerUrl));
            Assert.Equal(gate.RetryNotBefore, state.NextAttemptUtc);
            Assert.True(File.Exists(state.MicUploadPath) && File.Exists(state.SystemUploadPath));
            Assert.False(File.Exists(sidecars.UploadedMarkerPath));
            // No local transcript, and recovery leaves the journalled recording alone.
            Assert.False(File.Exists(JsonTranscriptPersistence.PathFor(job.MicPath)));
            Assert.Equal(0, await host.PendingTranscriptsAsync());
            Assert.Equal(0, await host.Get<IRecordingsScanner>().ScanAsync(CancellationToken.None));

            // While held, the next drain sends nothing.
            await uploader.DrainAsync(CancellationToken.None);
            Assert.Single(server.Services.GetRequiredService<ServerState>().RefusedUploads);
        }
        finally
        {
            await server.StopAsync();
            await server.DisposeAsync();
        }
    }
}
