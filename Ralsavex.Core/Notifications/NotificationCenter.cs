using System.Collections.ObjectModel;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Detection;

namespace Ralsavex.Core.Notifications;

/// <summary>
/// The one place a toast gets displayed. Everything else — engines, monitors, the tray — asks to show
/// something; the center decides whether it is shown, how, and whether it is recorded.
///
/// Policy, in the order a toast meets it:
/// <list type="number">
/// <item>Immediate toasts go straight to the platform. If recording is stopping — and this is the toast that
/// says so — they are exempt from the recording throttle, which must not be able to hide "recording stopped"
/// behind an earlier "recording started".</item>
/// <item>Everything else is <b>held</b> while there is nothing urgent to say: during the startup window, during
/// a batch (a pairing that sets up secrets, hotkeys, connection and privacy in one pass), and while a call or a
/// recording is in progress. Nothing held is lost — when the hold releases, the held set is deduplicated and
/// re-checked against throttles and snooze, and more than one remaining toast collapses into one
/// <b>summary toast</b>.</item>
/// <item>An actionable toast (one with buttons) is never folded into a generic group toast; it stays on display
/// on its own.</item>
/// </list>
///
/// Throttle state lives on disk, not in memory, so "once per 10 minutes per topic" holds across process
/// restarts — without it a crash loop would be the one thing that turns a handful of toasts into a flood.
///
/// Only toasts that are <b>actually popped</b> count against the throttle: a quiet refresh, and a group
/// member that is only condensed into the summary's text, are not popups.
///
/// The raw toast API is the platform; the policy above is <b>mandatory</b>. The <b>decision core</b> runs
/// under <c>_gate</c> and never touches the platform or the disk — everything with a side effect is queued
/// and performed afterwards, in order, so a slow WinRT call cannot stall the tray. A single drainer performs
/// those side effects; a second policy thread that finishes while the drainer is busy leaves its effects to
/// that drainer and is never blocked behind the WinRT call.
/// </summary>
public sealed class NotificationCenter : INotificationCenter, IToastNotificationService
{
    /// <summary>
    /// Returned by PromptVerdict for a per-app call-prompt debounce; Post treats it as a silent
    /// refresh rather than a suppression.
    /// </summary>
    private const string AppDebounce = "app-debounce";

    internal const int SummaryMaxLines = 3;

    internal const string SummaryTitle = "Ralsavex";

    /// <summary>How long one topic may produce nothing but lower-priority popups.</summary>
    public static readonly TimeSpan TopicInterval = TimeSpan.FromMinutes(10);

    /// <summary>How long to stay quiet about one underlying cause.</summary>
    public static readonly TimeSpan CauseInterval = TimeSpan.FromHours(24);

    /// <summary>How long a snooze silences a topic.</summary>
    public static readonly TimeSpan SnoozeDuration = TimeSpan.FromHours(24);

    /// <summary>How long one call's toast set is quiet after the previous set of this advisory.</summary>
    public static readonly TimeSpan CallPromptAppInterval = TimeSpan.FromSeconds(60);

    /// <summary>How long a freshly started process treats things as urgent rather than noteworthy.</summary>
    public static readonly TimeSpan StartupWindow = TimeSpan.FromSeconds(60);

    private readonly IToastPlatform _platform;
    private readonly INotificationStateStore _store;
    private readonly IClock _clock;
    private readonly ILogger<NotificationCenter> _log;
    private readonly IUserNotificationStateProbe _visibility;

    private sealed class Batch : IDisposable
    {
        private NotificationCenter? _owner;

        public Batch(NotificationCenter owner) => _owner = owner;

        /// <summary>
        /// Interlocked.Exchange makes a second Dispose a no-op, so one BeginBatch can decrement the
        /// batch depth only once.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)?.EndBatch();
    }

    /// <summary>
    /// One delivered or held toast as it is remembered — enough to remove it, to re-evaluate it once its
    /// reason for being held is gone, and to decide whether it can be condensed.
    /// </summary>
    internal sealed record Entry(
        string Tag,
        string Topic,
        string? Cause,
        NotificationUrgency Urgency,
        ToastMessage? Plain,
        InteractiveToastMessage? Interactive)
    {
        /// <summary>
        /// Exactly one of Plain and Interactive is set by the From factories, so the null-forgiving
        /// fallback never meets two nulls.
        /// </summary>
        public string Title => Plain?.Title ?? Interactive!.Title;
        public string Body => Plain?.Body ?? Interactive!.Body;
        public string? SummaryLine => Plain is not null ? Plain.SummaryLine : Interactive!.SummaryLine;
        public bool Silent => Plain?.Silent ?? Interactive!.Silent;
        public bool SuppressPopup => Plain?.SuppressPopup ?? Interactive!.SuppressPopup;

        public static Entry From(ToastMessage m)
        {
            var tag = ToastTags.For(m);
            // A message without a topic is throttled and snoozed under its own tag.
            return new Entry(tag, m.Topic ?? tag, m.Cause, m.Urgency, m, null);
        }

        public static Entry From(InteractiveToastMessage m)
        {
            var tag = ToastTags.For(m);
            // Copy-on-retain: the caller may mutate its button arguments after ShowInteractiveAsync returns.
            var buttons = m.Buttons
                .Select(button => button with
                {
                    Arguments = button.Arguments is null
                        ? null
                        : new ReadOnlyDictionary<string, string>(button.Arguments.ToDictionary(
                            pair => pair.Key, pair => pair.Value, StringComparer.Ordinal)),
                })
                .ToArray();
            // The retained copy, not the caller's message, is what the platform later shows and
            // what a failed refresh restores.
            var retained = m with { Buttons = Array.AsReadOnly(buttons) };

            return new Entry(tag, m.Topic ?? tag, m.Cause, m.Urgency, null, retained);
        }
    }

    /// <summary>
    /// One popup that has been <b>reserved</b> but whose toast has not yet been confirmed delivered.
    ///
    /// <para>A reservation is made synchronously under <c>_gate</c>, before the platform is ever reached, so a
    /// toast posted while an earlier one's platform call is still blocked already sees that time as taken. It is
    /// released when its delivery completes or fails; a newer version overwrites it.</para>
    /// </summary>
    private sealed record Reservation(long Version, DateTimeOffset At);

    private readonly object _gate = new();

    // Platform work (show / remove / load delivered) is performed here, in order, by a single drainer, so
    // "withdraw after snooze" keeps working once those calls can be slow.
    private readonly Queue<Action> _effects = new();
    /// <summary>
    /// True while one thread runs queued effects; it is set and cleared only under _gate.
    /// </summary>
    private bool _draining;

    /// <summary>
    /// Every Display and withdrawal takes a fresh version, so a late failure of an older delivery
    /// can tell it was superseded.
    /// </summary>
    private long _nextVersion;
    private readonly Dictionary<string, long> _versions = new(StringComparer.Ordinal);
    /// <summary>
    /// Tags whose platform call has completed; it trails _displayed, which is updated before the
    /// platform is reached.
    /// </summary>
    private readonly Dictionary<string, Entry> _delivered = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Reservation> _topicReservations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Reservation> _causeReservations = new(StringComparer.Ordinal);
    private readonly Dictionary<string, Reservation> _appReservations = new(StringComparer.Ordinal);

    // What is currently on screen, and what arrived while there was nothing to say about it.
    private readonly Dictionary<string, Entry> _displayed = new(StringComparer.Ordinal);
    private readonly List<Entry> _held = [];
    /// <summary>
    /// What the summary card currently stands for; it is cleared whenever the summary card is no
    /// longer displayed.
    /// </summary>
    private readonly List<Entry> _summaryMembers = [];
    private readonly NotificationState _state;
    /// <summary>
    /// Held only in memory, so the per-app call-prompt debounce restarts with the process, unlike
    /// topic and cause throttles.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _callPromptShownAt = new(StringComparer.Ordinal);

    private readonly DateTimeOffset _startedAt;
    private bool _startupHold = true;
    private bool _callActive;
    private bool _recording;
    private bool _callPromptSuppressed;
    private int _batchDepth;

    public NotificationCenter(
        IToastPlatform platform,
        INotificationStateStore store,
        IClock clock,
        ILogger<NotificationCenter> log,
        IUserNotificationStateProbe? visibility = null)
    {
        _platform = platform;
        _store = store;
        _clock = clock;
        _log = log;
        _visibility = visibility ?? BannersAlwaysShown.Instance;
        // The startup window is measured from construction, not from the first toast.
        _startedAt = clock.UtcNow;

        try
        {
            _state = store.Load();
        }
        catch (Exception ex)
        {
            // The constructor runs before any caller can drain, so this warning waits in the queue
            // and is written by the first policy call.
            EnqueueEffect(() => _log.LogWarning(ex, "Notification state could not be read — starting empty"));
            _state = new NotificationState();
        }
    }
    public Task ShowAsync(ToastMessage message, CancellationToken cancellationToken = default)
    {
        Post(Entry.From(message));
        return Task.CompletedTask;
    }

    public Task ShowInteractiveAsync(InteractiveToastMessage message, CancellationToken cancellationToken = default)
    {
        Post(Entry.From(message));
        return Task.CompletedTask;
    }

    public Task WithdrawAsync(string tag, string reason, string? causePrefix = null)
    {
        var normalized = ToastTags.Normalize(tag);
        if (normalized is null) return Task.CompletedTask;

        // A tag that normalizes to null is ignored without reaching the policy.
        RunPolicy(() => WithdrawCore(normalized, reason, causePrefix));
        return Task.CompletedTask;
    }

    /// <summary>
    /// Holds non-immediate toasts while a multi-step flow (pairing) is in progress, so one pass that records
    /// several related outcomes produces a few toasts rather than one per step. Disposing ends the hold; anything
    /// released was ready and is shown, anything superseded within the pass was already withdrawn.
    /// </summary>
    public IDisposable BeginBatch()
    {
        // Batches nest: only the outermost Dispose brings the depth to zero and releases held
        // toasts.
        lock (_gate) _batchDepth++;
        return new Batch(this);
    }

    /// <summary>
    /// True while a call or a recording is in progress; non-urgent toasts are held until it ends.
    /// </summary>
    public bool IsQuiet
    {
        get { lock (_gate) return _callActive || _recording; }
    }

    /// <summary>
    /// Whether the toast that prompts about the current call is being suppressed.
    /// </summary>
    public bool CallPromptSuppressed
    {
        get { lock (_gate) return _callPromptSuppressed; }
    }

    /// <summary>Raised when <see cref="CallPromptSuppressed"/> changes.</summary>
    public event EventHandler? CallPromptVisibilityChanged;

    public void SetActivity(bool callActive, bool recording)
    {
        var callSuppressionEnded = false;

        RunPolicy(() =>
        {
            // Repeating the current state changes nothing and must not release held toasts or
            // clear the suppression.
            if (_callActive == callActive && _recording == recording) return;

            // The suppression belongs to the call that was just refused; it cannot outlive that call, or the
            // next call's prompt — which may be moments after — would be suppressed with it.
            if (!callActive && _callPromptSuppressed)
            {
                _callPromptSuppressed = false;
                callSuppressionEnded = true;
            }

            _callActive = callActive;
            _recording = recording;
            EnqueueEffect(() => _log.LogDebug(
                "Notification quiet time: call={Call} recording={Recording}", callActive, recording));
            // Ending a call or a recording may leave no hold reason, so toasts held during it are
            // released here.
            ReleaseIfFree();
        });

        // The event is raised after RunPolicy returns, outside _gate, so a handler can read
        // CallPromptSuppressed without deadlocking.
        if (callSuppressionEnded) CallPromptVisibilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Atomically checks whether the toast carrying <paramref name="promptId"/> is still the one on display
    /// and, if so, withdraws it and reports that the input may proceed. Returns false when the notification
    /// has already been replaced, withdrawn, or its call has ended.
    /// </summary>
    public bool TryConsumePrompt(string promptId)
    {
        var consumed = false;

        RunPolicy(() =>
        {
            // The prompt topic has a single card keyed by the tag "prompt"; its cause is the
            // prompt id, so an action from a replaced card finds a different cause and is refused.
            if (string.IsNullOrEmpty(promptId) ||
                !_displayed.TryGetValue("prompt", out var shown) ||
                shown.Cause != promptId)
            {
                EnqueueEffect(() => _log.LogInformation(
                    "notifyActionRejected topic={Topic} reason=stale", "prompt"));
                return;
            }

            // A call prompt whose call has ended must not run whatever action the tag still carries.
            if (promptId.StartsWith("prompt:call:", StringComparison.Ordinal) && !_callActive)
            {
                // The ended call's card is withdrawn as well, so it cannot be acted on a second
                // time.
                WithdrawCore("prompt", "call-ended", null);
                EnqueueEffect(() => _log.LogInformation(
                    "notifyActionRejected topic={Topic} reason=call-ended", "prompt"));
                return;
            }

            WithdrawCore("prompt", "acted", null);
            consumed = true;
        });

        // consumed is written inside the lock and read only after RunPolicy has returned on this
        // same thread.
        return consumed;
    }

    /// <summary>
    /// A prompt's input reached a conclusion (chosen, cancelled, timed out, or failed), so its toast — if it is
    /// still on display — has nothing left to offer and is withdrawn. Matching on the cause means a prompt that
    /// was already replaced cannot dismiss its replacement.
    /// </summary>
    public void DismissPrompt(string promptId, string reason)
    {
        if (string.IsNullOrEmpty(promptId)) return;

        var visibilityChanged = false;

        RunPolicy(() =>
        {
            // A different cause means this prompt was already replaced; its replacement stays.
            if (_displayed.TryGetValue("prompt", out var shown) && shown.Cause == promptId)
            {
                // Skipping a call prompt suppresses further call prompts until the call ends.
                if (reason == "skipped" &&
                    NotificationTopics.CallPromptAppKey(promptId) is not null)
                {
                    _callPromptSuppressed = true;
                    visibilityChanged = true;
                }

                WithdrawCore("prompt", reason, null);
            }
        });

        if (visibilityChanged) CallPromptVisibilityChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Persists <c>topic → now + 24h</c>: the topic stays silent across restarts and its held or delivered
    /// toasts are withdrawn.
    /// </summary>
    public void Snooze(string topic)
    {
        if (string.IsNullOrEmpty(topic)) return;

        RunPolicy(() =>
        {
            // Example: a snooze at 09:00 UTC lasts until 09:00 UTC the next day, whatever the
            // clock says after a restart.
            var until = _clock.UtcNow + SnoozeDuration;
            _state.SnoozedUntil[topic] = until;
            // Saved before withdrawing, so the snooze persists even if a withdrawal effect fails.
            SaveState();

            EnqueueEffect(() => _log.LogInformation(
                "notifySnoozed topic={Topic} until={Until:O}", topic, until));

            // The tag list is copied first because WithdrawCore removes from _displayed during the
            // loop.
            foreach (var tag in _displayed.Values.Where(e => e.Topic == topic).Select(e => e.Tag).ToList())
                WithdrawCore(tag, "snoozed", null);

            // Held and summarized copies are withdrawn too, so a release after the call cannot
            // bring the topic back.
            foreach (var tag in _held.Concat(_summaryMembers).Where(e => e.Topic == topic).Select(e => e.Tag).ToList())
                WithdrawCore(tag, "snoozed", null);
        });
    }

    /// <summary>
    /// Withdraws this application's toasts left by a previous process that carry a current-state topic and are
    /// not on display in this process.
    /// </summary>
    public void WithdrawStale()
    {
        // GetDelivered can be slow, so it runs as an effect outside the lock; the lock is taken
        // only to compare with _displayed.
        EnqueueEffect(() =>
        {
            IReadOnlyList<DeliveredToast> delivered;
            try { delivered = _platform.GetDelivered(); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not read the toasts left by the previous run");
                return;
            }

            lock (_gate)
            {
                foreach (var toast in delivered)
                {
                    // Only this application's group is touched; other groups are left alone.
                    if (toast.Group != "ralsavex") continue;
                    // A card this process has already shown under the same tag is current, not
                    // stale.
                    if (_displayed.ContainsKey(toast.Tag)) continue;
                    if (!IsCurrentStateTopic(TopicOfTag(toast.Tag))) continue;

                    // Effects queued from within an effect run later in the same drain loop, after
                    // this one finishes.
                    EnqueueEffect(() =>
                    {
                        try { _platform.Remove(toast.Tag, toast.Group); }
                        catch (Exception ex)
                        {
                            _log.LogWarning(ex, "Could not withdraw stale toast tag={Tag}", toast.Tag);
                        }
                    });
                    EnqueueEffect(() => _log.LogInformation(
                        "notifyWithdrawn topic={Topic} tag={Tag} reason=stale-at-start",
                        TopicOfTag(toast.Tag), toast.Tag));
                }
            }
        });
        // Drains immediately, because no policy call may follow soon enough to run the queued
        // read.
        DrainEffects();
    }

    /// <summary>
    /// Called once after startup settles. Anything that arrived while the process was starting — including a
    /// pairing invitation that landed during the first minute — is released and judged normally instead of
    /// waiting for a call, a recording, or the window to happen to close.
    /// </summary>
    public void EndStartupHold()
    {
        RunPolicy(() =>
        {
            // A second call, or a call after the window already expired, does nothing.
            if (!_startupHold) return;
            _startupHold = false;
            ReleaseIfFree();
        });
    }

    // ---- policy

    private void Post(Entry entry) => RunPolicy(() =>
    {
        // The startup hold also ends on its own after StartupWindow, checked lazily on each post,
        // since no timer exists.
        RefreshStartupHold();

        // A call prompt is only shown while its call is active and its prompts have not been skipped.
        if (entry.Cause is not null && entry.Cause.StartsWith("prompt:call:", StringComparison.Ordinal))
        {
            // Example: a call prompt arriving after SetActivity(false, …) is dropped, not held,
            // since its call is over.
            if (!_callActive || _callPromptSuppressed)
            {
                Suppressed(entry, _callActive ? "call-skipped" : "call-not-active");
                return;
            }
        }

        // The recording-stop toast is exempt from the recording throttle and from every hold. Hiding "recording
        // stopped" behind an earlier "recording started" would be a privacy defect even if the throttle works.
        if (entry.Urgency == NotificationUrgency.Immediate)
        {
            if (!IsRecordingStopped(entry))
            {
                var verdict = ThrottleVerdict(entry);
                if (verdict is not null)
                {
                    Suppressed(entry, verdict);
                    return;
                }
            }
            // A silent immediate toast pops only outside calls and recordings; otherwise it
            // updates the card without a banner.
            Display(entry, popup: !entry.Silent || (!_callActive && !_recording));
            return;
        }

        if (IsSnoozed(entry.Topic))
        {
            // An older held copy of this tag is discarded so the snooze is not undone on release.
            RemoveHeld(entry.Tag);
            Suppressed(entry, "snoozed");
            return;
        }

        // Timely toasts skip every hold but are still snoozed and throttled.
        var holdReason = entry.Urgency == NotificationUrgency.Timely ? null : HoldReason();
        // Refreshing a card on screen during a call is allowed in place; a startup or batch
        // refresh is held instead and replaces as a whole.
        if (_displayed.ContainsKey(entry.Tag) && holdReason is null or "quiet")
        {
            // A refresh of something already on screen is not a toast; it is quiet for every reason except a batch
            // or the startup onboarding (which are complete statements that replace). The throttle governs popups,
            // not whether the delivered card is allowed to report its current state — and surfacing the refresh
            // as a Suppressed line would be a lie, because nothing is suppressed: the card *was* updated.
            Display(entry, popup: holdReason is null && ThrottleVerdict(entry) is null);
            return;
        }

        if (holdReason is not null)
        {
            Hold(entry, holdReason);
            return;
        }

        var verdictNow = ThrottleVerdict(entry);
        // A string match on the constant: only the app debounce turns into a silent refresh; other
        // verdicts drop the toast.
        if (verdictNow == AppDebounce)
        {
            // A debounced call-prompt refresh is not a popup; the delivered card is still updated silently.
            EnqueueEffect(() => _log.LogInformation(
                "notifyDebounced topic={Topic} tag={Tag} cause={Cause}",
                entry.Topic, entry.Tag, entry.Cause ?? "-"));
            Display(entry, popup: false);
        }
        else if (verdictNow is not null) Suppressed(entry, verdictNow);
        else Display(entry, popup: true);
    });

    /// <summary>
    /// Why a toast must wait right now, or null if it may be shown. Startup is first because it is the most
    /// likely state to be true exactly when the most toasts want to be popped: the process has just launched
    /// and is still building its model, detection and hotkeys, and every one of those would otherwise pop.
    /// </summary>
    private string? HoldReason()
    {
        // The order is also the reported reason: startup wins over batch, batch over quiet.
        if (_startupHold) return "startup";
        if (_batchDepth > 0) return "batch";
        if (_callActive || _recording) return "quiet";
        return null;
    }

    private void RefreshStartupHold()
    {
        if (_startupHold && _clock.UtcNow - _startedAt >= StartupWindow)
        {
            _startupHold = false;
            ReleaseIfFree();
        }
    }

    /// <summary>
    /// The reason a non-exempt toast may not be popped, or null if it may be: per-topic and per-cause limits,
    /// which must survive a restart — hence the disk. The microphone topics share one budget, because a
    /// flapping cable fires them alternately and neither alone is the flood.
    /// </summary>
    private string? ThrottleVerdict(Entry entry)
    {
        var now = _clock.UtcNow;

        if (entry.Topic is "mic-lost" or "mic-switched")
        {
            foreach (var topic in new[] { "mic-lost", "mic-switched" })
                if (ShownWithin(_state.TopicShownAt, _topicReservations, topic, now, TimeSpan.FromSeconds(60)))
                    return "microphone-flap";
            return null;
        }

        // Prompts are never topic-throttled, so a new prompt is not hidden behind the previous
        // one's ten minutes.
        if (entry.Topic == "prompt" && entry.Cause is not null)
            return PromptVerdict(entry.Cause, now);

        // The summary is not throttled by topic; it already stands for several toasts.
        if (entry.Topic != "summary" &&
            ShownWithin(_state.TopicShownAt, _topicReservations, entry.Topic, now, TopicInterval))
            return "topic-throttle";

        // Example: a cause popped at 08:00 stays silent until 08:00 the next day, under a
        // different topic too.
        if (entry.Cause is not null && ShownWithin(_state.CauseShownAt, _causeReservations, entry.Cause, now, CauseInterval))
            return "cause-throttle";

        return null;
    }

    /// <summary>
    /// The throttle for the prompts, which are neither a plain topic nor a plain cause. Every prompt is limited
    /// by its cause; a sleep call prompt is otherwise unlimited, and other call prompts are debounced per app.
    /// </summary>
    private string? PromptVerdict(string cause, DateTimeOffset now)
    {
        if (ShownWithin(_state.CauseShownAt, _causeReservations, cause, now, CauseInterval))
            return "cause-throttle";

        // Sleep call prompts are checked by cause only, without the per-app debounce.
        if (cause.StartsWith("prompt:call:sleep:", StringComparison.Ordinal)) return null;

        var app = NotificationTopics.CallPromptAppKey(cause);
        if (app is not null && ShownWithin(_callPromptShownAt, _appReservations, app, now, CallPromptAppInterval))
            return AppDebounce;

        return null;
    }

    /// <summary>
    /// The Windows state that explains an absent popup. Delivery is already committed, and unavailable/unchanged
    /// state counts as displayed — it is never an application preference or a retry signal.
    /// </summary>
    private string? QueryBannerHiddenBy()
    {
        try
        {
            // This one call covers both "notifications are off" and a Focus profile with banners suppressed.
            return UserNotificationStates.BannerHiddenReason(_visibility.Query());
        }
        catch (Exception ex)
        {
            try { _log.LogDebug(ex, "User notification state could not be read"); }
            catch { /* the logger itself may be what is failing */ }
            return null;
        }
    }

    /// <summary>
    /// Runs a policy decision under the lock, then performs whatever side effects it asked for outside it, in
    /// order. <c>finally</c> guarantees <see cref="DrainEffects"/> also runs when the decision throws — an
    /// effect queued before the throw must not be left behind for the next caller to find and replay.
    /// </summary>
    private void RunPolicy(Action action)
    {
        try
        {
            // Effects are queued, never run, under _gate; the single drainer runs them after the
            // lock is released.
            lock (_gate) action();
        }
        finally
        {
            DrainEffects();
        }
    }

    private void EnqueueEffect(Action effect)
    {
        lock (_gate) _effects.Enqueue(effect);
    }

    /// <summary>
    /// Runs queued side effects until the queue is empty. Only one caller drains at a time; anyone else leaves
    /// after handing over. <c>_draining</c> is cleared <i>under the same lock the dequeue happens in</i>, so
    /// there is no window in which the queue is empty but no one is draining.
    /// </summary>
    private void DrainEffects()
    {
        lock (_gate)
        {
            // A second thread returns here and leaves its queued effects to the drainer already
            // running.
            if (_draining) return;
            _draining = true;
        }

        while (true)
        {
            Action effect;
            lock (_gate)
            {
                if (_effects.Count == 0)
                {
                    // Clearing the flag in the same lock as the emptiness check means an effect
                    // enqueued just after is seen by its enqueuer's own drain.
                    _draining = false;
                    return;
                }
                effect = _effects.Dequeue();
            }

            try { effect(); }
            catch (Exception ex)
            {
                // An unobserved exception in the drainer would kill the process — a toast failure must not
                // take down the notification center any more than it must take down detection.
                try { _log.LogWarning(ex, "Notification side effect failed"); }
                catch { /* the logger itself may be what is failing */ }
            }
        }
    }

    private bool ShownWithin(
        Dictionary<string, DateTimeOffset> shown,
        Dictionary<string, Reservation> reservations,
        string key,
        DateTimeOffset now,
        TimeSpan interval) =>
        (shown.TryGetValue(key, out var at) && now - at < interval) ||
        (reservations.TryGetValue(key, out var reserved) && now - reserved.At < interval);

    private void Reserve(Entry entry, long version)
    {
        var reservation = new Reservation(version, _clock.UtcNow);
        // The summary's members are reserved with the summary's version, so one release frees them
        // all together.
        _topicReservations[entry.Topic] = reservation;
        if (entry.Cause is not null) _causeReservations[entry.Cause] = reservation;
        var app = NotificationTopics.CallPromptAppKey(entry.Cause);
        if (app is not null) _appReservations[app] = reservation;
    }

    private void ReleaseReservation(Entry entry, long version)
    {
        static void Release(Dictionary<string, Reservation> map, string key, long version)
        {
            // Only the reservation with this version is removed; a newer reservation for the same
            // key survives an older delivery's completion.
            if (map.TryGetValue(key, out var reservation) && reservation.Version == version)
                map.Remove(key);
        }

        Release(_topicReservations, entry.Topic, version);
        if (entry.Cause is not null) Release(_causeReservations, entry.Cause, version);
        var app = NotificationTopics.CallPromptAppKey(entry.Cause);
        if (app is not null) Release(_appReservations, app, version);
    }

    private bool IsSnoozed(string topic) =>
        _state.SnoozedUntil.TryGetValue(topic, out var until) && _clock.UtcNow < until;

    private void Hold(Entry entry, string reason)
    {
        // A newer post for the same tag replaces the held one; only the latest version of a tag is
        // ever released.
        RemoveHeld(entry.Tag);
        _held.Add(entry);
        EnqueueEffect(() => _log.LogInformation(
            "notifyHeld topic={Topic} tag={Tag} reason={Reason} cause={Cause}",
            entry.Topic, entry.Tag, reason, entry.Cause ?? "-"));
    }

    /// <summary>
    /// Releases held toasts when nothing is in the way any more. A single survivor is shown as itself; more
    /// than one collapse into one summary toast.
    /// </summary>
    private void ReleaseIfFree()
    {
        // Any remaining hold reason keeps everything held; nothing is released piecemeal.
        if (_held.Count == 0 || HoldReason() is not null) return;

        var batch = _held.ToList();
        _held.Clear();

        var releasable = new List<Entry>();
        foreach (var entry in batch)
        {
            // A hold can outlast the reason for it — a snooze taken during a call, a throttle that started
            // while the toast was held. Re-check both here, or the user gets a toast that contradicts their
            // own decision.
            if (IsSnoozed(entry.Topic)) { Suppressed(entry, "snoozed"); continue; }
            var verdict = ThrottleVerdict(entry);
            if (verdict is not null)
            {
                // A held entry that matches what is now on display is its refresh...
                if (_displayed.ContainsKey(entry.Tag)) Display(entry, popup: false);
                // ...while a different toast is dropped and only recorded as suppressed.
                else Suppressed(entry, verdict);
                continue;
            }
            releasable.Add(entry);
        }

        // Everything was snoozed or throttled, so no summary is shown.
        if (releasable.Count == 0) return;

        if (releasable.Count == 1)
        {
            // A single survivor pops as itself, never as a one-line summary.
            Display(releasable[0], popup: true);
            return;
        }

        // Several held toasts must not pop several cards; actionable ones are displayed silently so their
        // controls stay reachable, and the summary pops instead.
        foreach (var entry in releasable.Where(HasActions))
            Display(entry, popup: false);

        ShowSummary(releasable);
    }

    /// <summary>Whether a toast carries any control. Such a toast keeps its own presentation for that control's sake.</summary>
    private static bool HasActions(Entry entry) =>
        entry.Interactive is { } i && (i.Buttons.Count > 0 || i.PrimaryAction is not null);

    private void ShowSummary(List<Entry> members)
    {
        // Members already summarized survive into the new summary only while the summary card is
        // still displayed; a re-posted tag is counted once, as its new version.
        var included = _displayed.ContainsKey("summary")
            ? _summaryMembers.Where(m => members.All(n => n.Tag != m.Tag)).ToList()
            : [];

        foreach (var member in members)
        {
            // Actionable members stay on display on their own and are not withdrawn as summarized.
            if (HasActions(member)) continue;
            // Plain members that were displayed on their own give way to the summary card.
            if (_displayed.ContainsKey(member.Tag))
                WithdrawCore(member.Tag, "summarized", null);
        }

        _summaryMembers.Clear();
        _summaryMembers.AddRange(included);
        _summaryMembers.AddRange(members);

        foreach (var member in members)
            EnqueueEffect(() => _log.LogInformation(
                "notifySummarized topic={Topic} tag={Tag} cause={Cause}",
                member.Topic, member.Tag, member.Cause ?? "-"));

        // Members are reserved and marked shown with the summary, so they are throttled as if they
        // had popped.
        RenderSummary(popup: true, newlyIncluded: members.ToArray());
    }

    /// <summary>
    /// Re-renders the group card from whatever is summarized now.
    /// </summary>
    private void RenderSummary(bool popup, IReadOnlyList<Entry>? newlyIncluded = null)
    {
        var message = new ToastMessage(SummaryTitle, BuildSummaryBody(_summaryMembers), "summary")
        {
            Topic = "summary",
        };

        Display(Entry.From(message), popup, newlyIncluded);
    }

    /// <summary>
    /// The summary's rows. Members with the same line share one row; a member with its own summary line is
    /// shown with a count. At most <see cref="SummaryMaxLines"/> rows are listed, the rest only counted.
    /// </summary>
    internal static string BuildSummaryBody(IReadOnlyList<Entry> members)
    {
        var rows = new List<(string Text, bool Counted, int Count)>();
        foreach (var member in members)
        {
            var counted = member.SummaryLine is not null;
            var text = member.SummaryLine ?? FirstLine(member.Body);
            // Rows match on text and kind, so a body line never merges with an identical summary
            // line.
            var match = rows.FindIndex(row => row.Text == text && row.Counted == counted);
            // Example: three members with summary line "Errors" and one with body "Saved" give
            // "Errors: 3" and "Saved".
            if (match >= 0) rows[match] = (text, counted, rows[match].Count + 1);
            else rows.Add((text, counted, 1));
        }

        var lines = rows.Take(SummaryMaxLines)
            .Select(row => row.Counted ? $"{row.Text}: {row.Count}" : row.Text)
            .ToList();
        // Example: five rows of counts 1,1,1,2,4 list three rows and count 6 as hidden.
        var hidden = rows.Skip(SummaryMaxLines).Sum(row => row.Count);
        if (hidden > 0) lines.Add($"И ещё уведомлений: {hidden}");

        return string.Join("\n", lines);
    }

    private static string FirstLine(string text)
    {
        var break_ = text.IndexOf('\n');
        return break_ < 0 ? text : text[..break_];
    }

    private static bool IsRecordingStopped(Entry entry) =>
        entry.Cause?.StartsWith("recording:stopped:", StringComparison.Ordinal) == true ||
        entry.Cause == "recording:stop-failed";

    /// <summary>
    /// The topics that carry current application state. A card for one of these left by a previous run is
    /// withdrawn at launch; the application recreates it if it is still true.
    /// </summary>
    internal static bool IsCurrentStateTopic(string topic) => topic is
        "prompt" or "update" or "pairing" or
        "license" or "setup" or "model" or
        "dictation-unavailable" or "rollback";

    private void Display(Entry entry, bool popup, IReadOnlyList<Entry>? newlyIncluded = null)
    {
        // SuppressPopup on the message overrides any popup the policy allowed.
        popup = popup && !entry.SuppressPopup;
        // Displaying supersedes any held copy of the same tag.
        RemoveHeld(entry.Tag);

        if (entry.Tag != "summary")
            RemoveFromSummary(entry.Tag, "replaced", null);

        // previous decides whether a failed platform call restores the delivered card or forgets
        // the tag.
        _displayed.TryGetValue(entry.Tag, out var previous);
        var version = ++_nextVersion;
        _versions[entry.Tag] = version;
        _displayed[entry.Tag] = entry;
        var countedMembers = newlyIncluded?.ToArray() ?? [];

        if (popup)
        {
            // Reserve synchronously, before the slow WinRT call begins, so a toast posted while this one's
            // platform call is still blocked already sees this time as taken.
            Reserve(entry, version);
            foreach (var member in countedMembers) Reserve(member, version);
        }

        // The slow platform call runs in the single-threaded effect queue, outside the lock. Until it
        // completes, the toast is already remembered (_displayed above) but not yet delivered (_delivered below).
        EnqueueEffect(() =>
        {
            try
            {
                if (entry.Plain is not null)
                    _platform.Show(entry.Plain, entry.Tag, popup);
                else
                    _platform.ShowInteractive(entry.Interactive!, entry.Tag, popup);
            }
            catch (Exception ex)
            {
                // The toast is gone. A failed replace-refresh is restored to its previous card; release only
                // this version's time reservation and its display state. A toast superseded during the blocked
                // call has already been rolled back by the newer caller and must not be rolled back again.
                lock (_gate)
                {
                    // Only the newest version may roll back display state; a superseded version
                    // only releases its reservations.
                    if (_versions.TryGetValue(entry.Tag, out var currentVersion) && currentVersion == version)
                    {
                        // A failed refresh falls back to the card that was last confirmed
                        // delivered, if any.
                        if (previous is not null && _delivered.TryGetValue(entry.Tag, out var onScreen))
                            _displayed[entry.Tag] = onScreen;
                        else
                            _displayed.Remove(entry.Tag);

                        // A summary that ended up not on display no longer stands for its members.
                        if (entry.Tag == "summary" &&
                            !_displayed.ContainsKey(entry.Tag))
                            _summaryMembers.Clear();
                    }

                    ReleaseReservation(entry, version);
                    foreach (var member in countedMembers) ReleaseReservation(member, version);
                }

                _log.LogWarning(ex,
                    "notifyFailed topic={Topic} tag={Tag}",
                    entry.Topic, entry.Tag);
                return;
            }

            // The display-state query is I/O and may be desktop-shell-slow, so it is NOT under the lock —
            // the platform taking its own time must still not stall detection.
            var hiddenBy = popup ? QueryBannerHiddenBy() : null;
            // A popup whose banner Windows hid is delivered but not counted, so it can pop again
            // once banners return.
            var notifySystem = popup && hiddenBy is null;
            lock (_gate)
            {
                _delivered[entry.Tag] = entry;
                if (notifySystem)
                {
                    MarkShown(entry);
                    foreach (var member in countedMembers) MarkShown(member);
                }
                // MarkShown has recorded the time on disk, so the reservation can go; a hidden
                // banner releases it without a record.
                ReleaseReservation(entry, version);
                foreach (var member in countedMembers) ReleaseReservation(member, version);
            }

            _log.LogInformation(
                "notifyPosted topic={Topic} tag={Tag} reason={Reason} urgency={Urgency} popup={Popup} hiddenBy={HiddenBy} title={Title}",
                entry.Topic, entry.Tag, entry.Cause ?? "-",
                entry.Urgency, popup, hiddenBy ?? "-",
                Ralsavex.Core.Logging.LoggingConventions.TruncateTitle(entry.Title));
        });
    }

    private void MarkShown(Entry entry)
    {
        var now = _clock.UtcNow;
        _state.TopicShownAt[entry.Topic] = now;
        if (entry.Cause is not null) _state.CauseShownAt[entry.Cause] = now;

        var app = NotificationTopics.CallPromptAppKey(entry.Cause);
        if (app is not null) _callPromptShownAt[app] = now;

        SaveState();
    }

    /// <summary>
    /// Prunes expired entries and writes a snapshot of the state from the effect queue. A failed write leaves
    /// the state in memory; the next change writes again.
    /// </summary>
    private void SaveState()
    {
        // Prune runs with the 24-hour cause interval on every save, keeping the state file
        // bounded.
        _state.Prune(_clock.UtcNow, CauseInterval);

        // A copy is queued, so later changes under the lock cannot alter what is being written.
        var snapshot = new NotificationState
        {
            TopicShownAt = new Dictionary<string, DateTimeOffset>(_state.TopicShownAt, StringComparer.Ordinal),
            CauseShownAt = new Dictionary<string, DateTimeOffset>(_state.CauseShownAt, StringComparer.Ordinal),
            SnoozedUntil = new Dictionary<string, DateTimeOffset>(_state.SnoozedUntil, StringComparer.Ordinal),
        };

        EnqueueEffect(() =>
        {
            try { _store.Save(snapshot); }
            catch (Exception ex)
            {
                // The state stays in memory; the next change will write again.
                _log.LogWarning(ex, "Notification state could not be saved");
            }
        });
    }

    private void Suppressed(Entry entry, string reason) => EnqueueEffect(() =>
        _log.LogInformation(
            "notifySuppressed topic={Topic} tag={Tag} reason={Reason} cause={Cause}",
            entry.Topic, entry.Tag, reason, entry.Cause ?? "-"));

    private void WithdrawCore(string tag, string reason, string? causePrefix)
    {
        // With a cause prefix, a card whose cause does not match is left on screen.
        if (_displayed.TryGetValue(tag, out var shown) && Matches(shown, causePrefix))
        {
            // Adopt a fresh version before queueing the native removal, so a delivery of an older version that
            // fails afterwards does not roll the display state back.
            _versions[tag] = ++_nextVersion;
            _displayed.Remove(tag);
            EnqueueEffect(() =>
            {
                try { _platform.Remove(tag, "ralsavex"); }
                catch (Exception ex) { _log.LogWarning(ex, "Could not withdraw toast tag={Tag}", tag); }

                // _delivered is updated after the platform removal, so the failure rollback cannot
                // restore a withdrawn card.
                lock (_gate) _delivered.Remove(tag);
            });
            // Withdrawing the summary card forgets its members; they are not shown again on their
            // own.
            if (tag == "summary") _summaryMembers.Clear();

            EnqueueEffect(() => _log.LogInformation(
                "notifyWithdrawn topic={Topic} tag={Tag} reason={Reason}",
                shown.Topic, tag, reason));
        }

        // Held and summarized copies are removed under the same prefix rule as the card on
        // display.
        var heldIndex = _held.FindIndex(e => e.Tag == tag && Matches(e, causePrefix));
        if (heldIndex >= 0)
        {
            var entry = _held[heldIndex];
            _held.RemoveAt(heldIndex);
            EnqueueEffect(() => _log.LogInformation(
                "notifyWithdrawn topic={Topic} tag={Tag} reason={Reason} held=true",
                entry.Topic, tag, reason));
        }

        RemoveFromSummary(tag, reason, causePrefix);
    }

    private void RemoveFromSummary(string tag, string reason, string? causePrefix)
    {
        var index = _summaryMembers.FindIndex(e => e.Tag == tag && Matches(e, causePrefix));
        if (index < 0) return;

        var member = _summaryMembers[index];
        _summaryMembers.RemoveAt(index);
        EnqueueEffect(() => _log.LogInformation(
            "notifyWithdrawn topic={Topic} tag={Tag} reason={Reason} inSummary=true",
            member.Topic, tag, reason));

        // Without a displayed summary card the member list is stale and is dropped entirely.
        if (!_displayed.ContainsKey("summary"))
        {
            _summaryMembers.Clear();
        }
        else if (_summaryMembers.Count == 0)
        {
            // Withdrawing a summary with no members left recurses once; the summary tag is never
            // itself a member.
            WithdrawCore("summary", "summary-empty", null);
        }
        else
        {
            // A shrunk summary re-renders silently; removal must not pop a new banner.
            RenderSummary(popup: false);
        }
    }

    private void RemoveHeld(string tag) => _held.RemoveAll(e => e.Tag == tag);

    /// <summary>
    /// When given, the entry's <b>cause</b> must start with it — so a cause-keyed withdrawal (a held
    /// call-prompt advisory) cannot also take out a different cause's prompt that happens to share its topic.
    /// </summary>
    private static bool Matches(Entry entry, string? causePrefix) =>
        causePrefix is null || (entry.Cause is not null && entry.Cause.StartsWith(causePrefix, StringComparison.Ordinal));

    private static string TopicOfTag(string tag)
    {
        var colon = tag.IndexOf(':');
        // Example: "update:stage" gives topic "update"; a tag without a colon is its own topic.
        return colon < 0 ? tag : tag[..colon];
    }

    private void EndBatch() => RunPolicy(() =>
    {
        // The guard keeps the depth from going negative.
        if (_batchDepth > 0) _batchDepth--;
        ReleaseIfFree();
    });
}
