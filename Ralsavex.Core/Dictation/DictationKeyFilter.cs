/*
 * Watches keyboard events for the configured dictation key and reports, per event, whether a hold
 * began or ended, a Space combo, an Escape, a cancelled hold or a probe hit, and whether to
 * swallow the event. Handle is the main path. The remaining methods are polled with the OS key
 * state to end holds whose release was never seen. Flags that steer later events, such as ignoring
 * or passing the key until its release, are shared between Handle and these recovery methods,
 * which set or clear them to keep the next press consistent.
 */
namespace Ralsavex.Core.Dictation;

    public readonly record struct DictationKeyVerdict(DictationKeyEvent Event, bool Swallow)
    {
        public static DictationKeyVerdict Pass => new(DictationKeyEvent.None, false);
    }

    public sealed class DictationKeyFilter
    {
        /// <summary>
        /// ShortcutWindow limits how soon after a hold begins a typed key cancels it, and
        /// HoldCeiling limits how long Space still counts as a combo. StaleAfter, StuckQuiet and
        /// StuckRetry are the quiet periods used by the recovery checks.
        /// </summary>
        public static readonly TimeSpan ShortcutWindow = TimeSpan.FromSeconds(1);
        public static readonly TimeSpan StuckQuiet = TimeSpan.FromSeconds(5);
        public static readonly TimeSpan StuckRetry = TimeSpan.FromSeconds(30);
        public static readonly TimeSpan StaleAfter = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan HoldCeiling = TimeSpan.FromMinutes(5);

        private volatile bool _holding;
        private volatile bool _comboThisHold;
        private volatile bool _spaceDownSwallowed;
        private volatile bool _ignoreUntilUp;
        private volatile bool _paused;
        private volatile bool _probeArmed;
        private volatile bool _consumeEscape;
        private volatile bool _repeatBroken;
        private volatile bool _repeatSeen;
        /// <summary>
        /// Counts presses let through while the OS already reported the key down; the second counts
        /// only those that also ended a hold. TakePassedPresses reads and zeroes both.
        /// </summary>
        private int _passedPresses;
        private int _passedPressesEndingAHold;
        private volatile bool _downSwallowed;
        private volatile bool _passUntilUp;
        private volatile bool _escapeDownSwallowed;
        private volatile DictationKey _key = DictationKey.Default;

        private long _osDownSinceMs = -1;
        private int _stuckSightings;
        private long _lastReleaseMs = long.MinValue;
        private readonly Func<int, bool> _osKeyDown;
        private long _holdStartedMs;
        private long _lastKeyEventMs;

        /// <summary>
        /// Without an OS check no press counts as confirmed down, and every swallowed Space or
        /// Escape release stays swallowed.
        /// </summary>
        public DictationKeyFilter(Func<int, bool>? osKeyDown = null)
        {
            _osKeyDown = osKeyDown ?? (_ => false);
        }

        public DictationKey Key
        {
            get => _key;
            set => _key = value ?? DictationKey.Default;
        }

        public bool IsHolding => _holding;

        public bool ConsumeEscape
        {
            get => _consumeEscape;
            set => _consumeEscape = value;
        }

        public bool ProbeArmed
        {
            get => _probeArmed;
            set => _probeArmed = value;
        }

        public bool Paused
        {
            get => _paused;
            set => _paused = value;
        }

        public DictationKeyVerdict Handle(int vk, bool isDown, bool injected, long nowMs)
        {
            DictationKey key = _key;

            // While paused every event passes, but release-side flags are still cleared so nothing
            // stale carries over when pausing ends.
            if (_paused)
            {
                if (vk == key.Vk)
                {
                    _downSwallowed = false;
                    if (!isDown)
                    {
                        _ignoreUntilUp = false;
                        _passUntilUp = false;
                    }
                }
                if (vk == DictationKeyCodes.Space && !isDown) _spaceDownSwallowed = false;
                if (vk == DictationKeyCodes.Escape && !isDown) _escapeDownSwallowed = false;
                return DictationKeyVerdict.Pass;
            }

            if (vk == key.Vk)
            {
                Interlocked.Exchange(ref _lastKeyEventMs, nowMs);
                bool consume = key.IsConsumed;
                // A consumed key that the OS check already reports down is let through. It and its
                // repeats pass until release, and only the first such press is counted.
                bool confirmedDown = consume && _osKeyDown(vk);
                if (isDown)
                {
                    if (confirmedDown || _passUntilUp)
                    {
                        if (!_passUntilUp)
                        {
                            Interlocked.Increment(ref _passedPresses);
                            if (_holding)
                            {
                                Interlocked.Increment(ref _passedPressesEndingAHold);
                            }
                        }
                        _passUntilUp = true;
                        _downSwallowed = false;
                        _ignoreUntilUp = false;
                        if (_holding)
                        {
                            _holding = false;
                            return new DictationKeyVerdict(DictationKeyEvent.HoldEnded, false);
                        }
                        return DictationKeyVerdict.Pass;
                    }
                    _downSwallowed = consume;
                    // Presses during a hold are auto-repeats; they mark repeat as seen and clear a
                    // break caused by another key.
                    if (_holding)
                    {
                        _repeatBroken = false;
                        _repeatSeen = true;
                        return new DictationKeyVerdict(DictationKeyEvent.None, consume);
                    }
                    if (_ignoreUntilUp)
                    {
                        return new DictationKeyVerdict(DictationKeyEvent.None, consume);
                    }
                    // An armed probe is spent on one press, and the key is then ignored until it
                    // is released.
                    if (_probeArmed)
                    {
                        _probeArmed = false;
                        _ignoreUntilUp = true;
                        return new DictationKeyVerdict(DictationKeyEvent.ProbeHit, consume);
                    }
                    _holding = true;
                    _comboThisHold = false;
                    _repeatBroken = false;
                    _repeatSeen = false;
                    Interlocked.Exchange(ref _holdStartedMs, nowMs);
                    return new DictationKeyVerdict(DictationKeyEvent.HoldBegan, consume);
                }

                // The release is swallowed only when its press was swallowed and it was not passed
                // through.
                bool external = _downSwallowed && !confirmedDown && !_passUntilUp;
                _downSwallowed = false;
                _passUntilUp = false;
                _ignoreUntilUp = false;
                if (!_holding)
                {
                    return new DictationKeyVerdict(DictationKeyEvent.None, external);
                }
                _holding = false;
                return new DictationKeyVerdict(DictationKeyEvent.HoldEnded, external);
            }

            // Windows auto-repeat moves to the newest pressed key, so a real press of another key
            // stops the held key's repeats; IsStale relies on this flag.
            if (isDown && !injected && _holding)
            {
                _repeatBroken = true;
            }

            if (vk == DictationKeyCodes.Space)
            {
                if (isDown)
                {
                    // Space is claimed only during a hold younger than HoldCeiling. The first
                    // Space claims a Combo, and later ones in the same hold are swallowed
                    // silently. Example: a hold started at 0 ms claims Space at 299000 ms but not
                    // at 301000 ms.
                    if (_holding && nowMs - Interlocked.Read(ref _holdStartedMs) < (long)HoldCeiling.TotalMilliseconds)
                    {
                        _spaceDownSwallowed = true;
                        if (_comboThisHold)
                        {
                            return new DictationKeyVerdict(DictationKeyEvent.None, true);
                        }
                        _comboThisHold = true;
                        return new DictationKeyVerdict(DictationKeyEvent.Combo, true);
                    }
                }
                else if (_spaceDownSwallowed)
                {
                    _spaceDownSwallowed = false;
                    // A release whose press was swallowed is swallowed too, unless the OS check
                    // still reports Space down.
                    if (!_osKeyDown(vk))
                    {
                        return new DictationKeyVerdict(DictationKeyEvent.None, true);
                    }
                }
                return DictationKeyVerdict.Pass;
            }

            if (vk == DictationKeyCodes.Escape)
            {
                // Escape during a hold ends it without a HoldEnded event and ignores the dictation
                // key until its release.
                if (isDown && (_consumeEscape || _holding))
                {
                    _escapeDownSwallowed = true;
                    if (_holding)
                    {
                        _holding = false;
                        _ignoreUntilUp = true;
                    }
                    return new DictationKeyVerdict(DictationKeyEvent.Escape, true);
                }
                if (!isDown && _escapeDownSwallowed)
                {
                    _escapeDownSwallowed = false;
                    if (!_osKeyDown(vk))
                    {
                        return new DictationKeyVerdict(DictationKeyEvent.None, true);
                    }
                }
            }

            // With a modifier as the dictation key, typing a non-modifier within ShortcutWindow of
            // the hold start reads as a shortcut, so the hold is cancelled and the key passes.
            // Example: with the hold at 1000 ms, a key at 1800 ms cancels and a key at 2100 ms
            // does not.
            if (isDown && !injected && _holding && !_comboThisHold && key.IsModifier && !DictationKeyCapture.IsModifier(vk)
                && nowMs - Interlocked.Read(ref _holdStartedMs) < (long)ShortcutWindow.TotalMilliseconds)
            {
                _holding = false;
                _ignoreUntilUp = true;
                return new DictationKeyVerdict(DictationKeyEvent.HoldCancelled, false);
            }

            return DictationKeyVerdict.Pass;
        }

        /// <summary>
        /// Each call cancels an unfinished hold of a non-consumed key, unless a combo already
        /// happened in that hold.
        /// </summary>
        public DictationKeyVerdict HandlePointer()
        {
            if (_paused || !_holding || _comboThisHold || _key.IsConsumed)
            {
                return DictationKeyVerdict.Pass;
            }
            _holding = false;
            _ignoreUntilUp = true;
            return new DictationKeyVerdict(DictationKeyEvent.HoldCancelled, false);
        }

        /// <summary>
        /// Once another key broke the repeat, a non-consumed key is stale at once and a consumed
        /// one never is. A consumed key that has not repeated yet is never stale. Otherwise the
        /// hold is stale after more than StaleAfter without a key event, so a last event at 10000
        /// ms is stale at 12001 ms.
        /// </summary>
        public bool IsStale(bool physicallyDown, long nowMs)
        {
            if (physicallyDown || (!_holding && !_ignoreUntilUp))
            {
                return false;
            }
            if (_holding)
            {
                if (_repeatBroken)
                {
                    return !_key.IsConsumed;
                }
                if (_key.IsConsumed && !_repeatSeen)
                {
                    return false;
                }
            }
            return nowMs - Interlocked.Read(ref _lastKeyEventMs) > (long)StaleAfter.TotalMilliseconds;
        }

        public bool HoldsWithoutRepeat => _holding && _key.IsConsumed && !_repeatSeen;

        /// <summary>
        /// Each counter is swapped to zero atomically, so presses counted after the swap are kept
        /// for the next call.
        /// </summary>
        public (int Presses, int HoldEnds) TakePassedPresses() =>
            (Interlocked.Exchange(ref _passedPresses, 0), Interlocked.Exchange(ref _passedPressesEndingAHold, 0));

        public bool HeldRecently(long nowMs) =>
            _holding && !_repeatBroken && nowMs - Interlocked.Read(ref _lastKeyEventMs) <= (long)StaleAfter.TotalMilliseconds;

        /// <summary>
        /// Unlike CancelHold, this leaves the key free for its next press, and it clears the ignore
        /// flag even when no hold is active.
        /// </summary>
        public bool ReleaseStaleHold()
        {
            _ignoreUntilUp = false;
            if (!_holding)
            {
                return false;
            }
            _holding = false;
            return true;
        }

        /// <summary>
        /// Ends a hold only if the key is not physically down and no recent repeat shows it still
        /// held; the key is then ignored until released.
        /// </summary>
        public bool ReleaseAtCap(bool physicallyDown, long nowMs)
        {
            if (!_holding || physicallyDown || HeldRecently(nowMs))
            {
                return false;
            }
            _holding = false;
            _ignoreUntilUp = true;
            return true;
        }

        public bool CancelHold()
        {
            if (!_holding)
            {
                return false;
            }
            _holding = false;
            _ignoreUntilUp = true;
            return true;
        }

        /// <summary>
        /// keyDownNow makes a key that is already down pass until its release, and stamping nowMs
        /// restarts the quiet-period clocks. Pause, Escape handling, the key, the counters and the
        /// last stuck release are left unchanged.
        /// </summary>
        public void Reset(bool keyDownNow = false, long nowMs = 0)
        {
            _holding = false;
            _comboThisHold = false;
            _spaceDownSwallowed = false;
            _escapeDownSwallowed = false;
            _ignoreUntilUp = false;
            _downSwallowed = false;
            _passUntilUp = keyDownNow;
            _probeArmed = false;
            _repeatBroken = false;
            _repeatSeen = false;
            _stuckSightings = 0;
            _osDownSinceMs = -1;
            Interlocked.Exchange(ref _lastKeyEventMs, nowMs);
        }

        /// <summary>
        /// Only a consumed key that is already down is passed until release, because its press went
        /// through while paused.
        /// </summary>
        public void OnUnpaused(bool keyDownNow)
        {
            if (keyDownNow && _key.IsConsumed)
            {
                _passUntilUp = true;
            }
        }

        /// <summary>
        /// Reports a consumed key that the OS has shown down for more than StuckQuiet without new
        /// events. It reports only on two calls in a row and at most once per StuckRetry. Example:
        /// with the key first seen down at 0 ms and no later events, calls at 6000 and 7000 ms
        /// return false then true, and the next release cannot come before 37000 ms.
        /// </summary>
        public bool ShouldReleaseStuck(bool osDown, long nowMs)
        {
            long lastEvent = Interlocked.Read(ref _lastKeyEventMs);

            if (!osDown)
            {
                if (_passUntilUp && nowMs - lastEvent > (long)StaleAfter.TotalMilliseconds)
                {
                    _passUntilUp = false;
                }
                _osDownSinceMs = -1;
                _stuckSightings = 0;
                return false;
            }

            if (_osDownSinceMs < 0)
            {
                _osDownSinceMs = nowMs;
            }
            // Measured from the later of the first down sighting and the last key event, so fresh
            // events restart the count.
            long heldFor = nowMs - Math.Max(_osDownSinceMs, lastEvent);
            // Any failed condition resets the sighting count, and the MinValue check avoids
            // subtracting long.MinValue, which would overflow.
            if (!_key.IsConsumed || _paused || heldFor <= (long)StuckQuiet.TotalMilliseconds
                || (_lastReleaseMs != long.MinValue && nowMs - _lastReleaseMs < (long)StuckRetry.TotalMilliseconds))
            {
                _stuckSightings = 0;
                return false;
            }
            if (++_stuckSightings < 2)
            {
                return false;
            }
            _stuckSightings = 0;
            _lastReleaseMs = nowMs;
            _passUntilUp = false;
            _downSwallowed = false;
            _ignoreUntilUp = false;
            return true;
        }
    }
