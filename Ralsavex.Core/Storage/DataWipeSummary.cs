/*
 * Pairs two counts: recordings not yet sent and transcripts still pending.
 */
namespace Ralsavex.Core.Storage;

public sealed record DataWipeSummary(int UnsentRecordings, int PendingTranscripts);
