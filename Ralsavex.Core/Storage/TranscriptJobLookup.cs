/*
 * Ledger lookup result: job state, plus a transcript id when present.
 */
namespace Ralsavex.Core.Storage;

public sealed record TranscriptJobLookup(TranscriptJobState State, int? TranscriptId = null);
