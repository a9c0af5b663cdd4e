/*
 * One sync round for one server: the user's transcript list is read page by page, every new
 * transcript is downloaded and published read-only into "<recordings>/Расшифровки", a transcript
 * the server changed is replaced in place, and one the user deleted is remembered and never
 * fetched again. The ledger is saved after every file, so an interrupted round does not fetch a
 * published file twice. A failed round is retried later (1 to 60 minutes); a changed server ends
 * the round quietly.
 */
using Ralsavex.Core.Server;
using Ralsavex.Core.Storage;
using Microsoft.Extensions.Logging;

namespace Ralsavex.Core.Polling;

public sealed partial class MyTranscriptsSync
{
    /// <summary>Transcripts asked for per list request.</summary>
    private const int PageSize = 50;

    private async Task RunOnceAsync(string origin, CancellationToken ct)
    {
        try
        {
            CheckOrigin(origin, ct);
            var items = new List<MyTranscriptItem>();
            while (true)
            {
                var page = await server.GetMyTranscriptsAsync(origin, items.Count, PageSize, ct).ConfigureAwait(false);
                CheckOrigin(origin, ct);
                items.AddRange(page.Items);
                if (!page.HasMore || page.Items.Count == 0) break;
            }

            var selection = ResolveFolder();
            string? installId = ownership is null
                ? null : await installIds.GetOrCreateForServerAsync(new Uri(origin), ct).ConfigureAwait(false);
            var added = 0;
            var changed = false;
            var failed = false;
            using (await LockLedgerAsync(origin, ct).ConfigureAwait(false))
            {
                var ledger = Load(origin).Entries.ToDictionary(static e => e.Id);
                foreach (var item in items.Where(static i => i.Id > 0).GroupBy(static i => i.Id).Select(static g => g.First()))
                {
                    CheckOrigin(origin, ct);
                    try
                    {
                        if (ledger.TryGetValue(item.Id, out var entry))
                        {
                            if (entry.DeletedByUser) continue;
                            var existing = RecordingPathSafety.Confine(entry.Folder, entry.FileName);
                            if (!File.Exists(existing))
                            {
                                // Only a folder that can be read tells a deleted file from an
                                // unplugged drive.
                                if (!CanJudgeDeletion(entry.Folder)) continue;
                                ledger[item.Id] = entry with { DeletedByUser = true };
                                Save(origin, ledger.Values);
                                changed = true;
                                continue;
                            }
                            if (item.UpdatedAt <= entry.UpdatedAt) continue;

                            var updated = await server.DownloadMyTranscriptAsync(origin, item.Id, ct).ConfigureAwait(false);
                            CheckOrigin(origin, ct);
                            var entryRoot = Path.GetDirectoryName(entry.Folder)
                                ?? throw new InvalidDataException("Invalid transcript folder.");
                            await PublishAsync(existing, updated, entryRoot, origin, installId, entry.Sha256, ct).ConfigureAwait(false);
                            ledger[item.Id] = entry with
                            {
                                Title = item.Title, StartedAt = item.StartedAt, UpdatedAt = item.UpdatedAt, Sha256 = Hash(updated),
                            };
                            Save(origin, ledger.Values);
                            changed = true;
                            continue;
                        }

                        var bytes = await server.DownloadMyTranscriptAsync(origin, item.Id, ct).ConfigureAwait(false);
                        CheckOrigin(origin, ct);
                        var name = NextName(selection.Folder, FileStem(item));
                        var path = RecordingPathSafety.Confine(selection.Folder, name);
                        await PublishAsync(path, bytes, selection.Root, origin, installId, null, ct).ConfigureAwait(false);
                        ledger[item.Id] = new Entry(item.Id, item.Title, item.StartedAt, item.UpdatedAt,
                            selection.Folder, name, Hash(bytes));
                        Save(origin, ledger.Values);
                        added++;
                        changed = true;
                    }
                    catch (ServerHttpException ex)
                    {
                        // One transcript the server will not hand out (yet) does not hold back the
                        // others; the round is retried for it.
                        log.LogWarning("My transcript {Id} not downloaded ({Status})", item.Id, (int)ex.StatusCode);
                        failed = true;
                    }
                }
            }

            // A transcript announced as ready but not listed yet is looked for again later.
            var missing = false;
            lock (_gate)
            {
                if (_requestedIds.TryGetValue(origin, out var requested))
                {
                    requested.ExceptWith(items.Select(static i => i.Id));
                    missing = requested.Count > 0;
                    if (!missing) _requestedIds.Remove(origin);
                }
            }

            if (failed || missing)
            {
                ScheduleRetry(origin);
            }
            else
            {
                lock (_gate) _retryAttempts.Remove(origin);
                CancelRetry(origin);
            }

            log.LogInformation("My transcripts synced: {Added} new, {Total} listed", added, items.Count);
            if (added > 0) _announcements?.Ready(origin, added);
            if (changed) NotifyRecentChanged();
        }
        catch (OriginChangedException)
        {
            // The server was switched during the round; the new one is synced by its own trigger.
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex)
        {
            // Never log ex.Message raw: it may carry a path or a title.
            log.LogWarning("My transcripts sync failed ({Kind}); retrying later", ex.GetType().Name);
            ScheduleRetry(origin);
        }
    }
}
