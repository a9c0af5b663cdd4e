using System.Collections.Generic;

namespace Ralsavex.Core.Dictation;

/// <summary>
/// Per-session cancellation shared by every queued chunk job of one dictation. Discard is
/// idempotent: TrySetResult ignores a second call, and DiscardAudio stays true once set.
/// </summary>
internal sealed class DictationSessionCancellation {
    internal volatile bool DiscardAudio;
    /// <summary>
    /// RunContinuationsAsynchronously keeps awaiting jobs from running inline inside Discard, which
    /// is called while the buffer lock is held.
    /// </summary>
    private readonly System.Threading.Tasks.TaskCompletionSource _discarded =
        new(System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

    internal System.Threading.Tasks.Task WhenDiscarded => _discarded.Task;
    internal void Discard() {
        DiscardAudio = true;
        _discarded.TrySetResult();
    }
}

internal sealed record CompletedDictation(string Text,
    IReadOnlyList<string> Clips, bool HistoryOnly = false);

// Assemble chunk results and keep nothing else: a cancelled dictation keeps
// no partial text or retry clip, even when one chunk later fails.
internal sealed class DictationSessionBuffer {
    /// <summary>
    /// Pending counts chunks queued but not yet completed; a session is removed only when Pending
    /// is zero and Closed is set, so a late chunk never recreates it.
    /// </summary>
    private sealed class Session {
        public int Pending;
        public bool Closed;
        public bool Aborted;
        public bool HistoryOnly;
        public readonly System.Text.StringBuilder Text = new();
        public readonly List<string> Clips = new();
        public readonly DictationSessionCancellation Cancellation = new();
        /// <summary>
        /// Sources holds every queued raw audio path, while Clips holds only paths of chunks that
        /// produced text; Discard returns the union of both.
        /// </summary>
        public readonly HashSet<string> Sources = new();
    }

    private readonly object _gate = new();
    private bool _disposed;
    private readonly Dictionary<Guid, Session> _sessions = new();

    internal int Count { get { lock (_gate) return _sessions.Count; } }

    internal bool Queue(Guid id, bool moreChunks)
        => Queue(id, moreChunks, out _);

    // Returns false once disposed: a recording that stops after shutdown never
    // reaches the transcriber, so no worker would ever close the session.
    // The shared cancellation is handed back under the same lock so the job
    // needs no Get call afterwards — a racing Clear has already disposed the
    // sessions and would create a fresh, un-discardable one.
    internal bool Queue(Guid id, bool moreChunks,
        out DictationSessionCancellation cancellation, string path = "") {
        lock (_gate) {
            cancellation = null;
            if (_disposed) return false;
            var session = Get(id);
            cancellation = session.Cancellation;
            // Record the source while the audio is being tracked: a high-pass
            // failure after this point needs it to remove unreviewed raw audio.
            if (path.Length != 0) session.Sources.Add(path);
            session.Pending++;
            session.Closed |= !moreChunks;
            return true;
        }
    }

    internal CompletedDictation Add(Guid id, string text, string path,
        bool moreChunks) {
        lock (_gate) {
            if (_disposed) return null;
            var session = Get(id);
            if (session.Aborted) return null;
            // Join receives whether text already exists, so the first chunk gets no leading
            // separator.
            session.Text.Append(DictationFollowUp.Join(text, session.Text.Length > 0));
            if (path.Length != 0) session.Clips.Add(path);
            if (moreChunks) return null;

            // The snapshot is taken before EraseText clears the builder and clip list.
            var result = new CompletedDictation(session.Text.ToString(),
                session.Clips.ToArray(), session.HistoryOnly);
            session.Closed = true;
            EraseText(session);
            // With chunks still pending the session stays, Closed and empty, until the last
            // Complete removes it.
            if (session.Pending == 0) _sessions.Remove(id);
            return result;
        }
    }

    internal IReadOnlyList<string> Abort(Guid id, bool close = true) {
        lock (_gate) {
            if (!_sessions.TryGetValue(id, out var session))
                return Array.Empty<string>();
            // Paths are copied before EraseText clears the list, so the caller gets the retained
            // clips for recovery.
            var paths = session.Clips.ToArray();
            session.Aborted = true;
            // close defaults to true; with false the session survives until a final chunk or Close
            // arrives, but stays Aborted and accepts no more text.
            session.Closed |= close;
            // MarkTimedOut may have arrived first; keep raw clips for recovery.
            EraseText(session);
            if (session.Pending == 0 && session.Closed) _sessions.Remove(id);
            return paths;
        }
    }

    // Explicit replacement of the queued work; unlike Abort this removes every
    // retained path, including ones released by an earlier recording timeout.
    internal IReadOnlyList<string> Discard(Guid id) {
        lock (_gate) {
            if (!_sessions.TryGetValue(id, out var session))
                return Array.Empty<string>();
            // Before queueing the replacement: a queued retry must never start.
            session.Cancellation.Discard();
            // Sources is cloned because Abort does not clear it, and the returned array must not
            // alias session state.
            var paths = new HashSet<string>(session.Sources);
            foreach (var path in session.Clips) paths.Add(path);
            // Abort re-enters the same lock; Monitor locks are reentrant on one thread, so this is
            // allowed here.
            Abort(id);
            return [.. paths];
        }
    }

    // The heard text is recoverable from the saved clip, but typing it into
    // whatever the user has focused minutes later would be wrong — keep the
    // clip, drop the text. Chunks still running finish into history only.
    internal void MarkTimedOut(Guid id) {
        lock (_gate) {
            if (!_sessions.TryGetValue(id, out var session)) return;
            // HistoryOnly is carried into the CompletedDictation built by a later Add, so chunks
            // still running are routed to history only.
            session.HistoryOnly = true;
            EraseText(session);
        }
    }

    // The single point where a chunk's result may be delivered or kept: the
    // action runs with the session verified un-aborted and the lock held, so a
    // concurrent recording timeout cannot interleave between the check and the
    // insert — and a stopped or shut-down dictation can never be typed later.
    internal bool TryUse(Guid id, Action action) {
        lock (_gate)
            if (!_disposed && _sessions.TryGetValue(id, out var session)
                && !session.Aborted) {
                // The action runs under _gate, so it must not block for long or wait on another
                // thread that needs this buffer.
                action();
                return true;
            }

        return false;
    }

    internal void Complete(Guid id) {
        lock (_gate) {
            if (!_sessions.TryGetValue(id, out var session)) return;
            // The guard keeps an extra Complete for a session from driving Pending negative.
            if (session.Pending > 0) session.Pending--;
            if (session.Pending == 0 && session.Closed) _sessions.Remove(id);
        }
    }

    internal void Clear() {
        lock (_gate) {
            // Setting _disposed makes Queue, Add and TryUse refuse later calls, so no session is
            // recreated after Clear.
            _disposed = true;
            foreach (var session in _sessions.Values) EraseText(session);
            _sessions.Clear();
        }
    }

    /// <summary>
    /// Creates on demand; callers must hold _gate and have checked _disposed, or a fresh
    /// un-discardable session could appear.
    /// </summary>
    private Session Get(Guid id) {
        if (!_sessions.TryGetValue(id, out var session))
            _sessions[id] = session = new Session();
        return session;
    }

    private static void EraseText(Session session) {
        session.Text.Clear();
        session.Clips.Clear();
    }
}
