/*
 * Turns a stream of key events into the choice of one dictation key and refuses combinations.
 * Callers pass each press and release to Handle. A non-modifier is judged on its press and is
 * accepted only when it maps to a function key. A modifier is judged on its release and is
 * accepted only if no other key was pressed while it was held. Escape cancels, and the static
 * helpers turn raw hook data into side-specific codes and repeat flags before Handle sees them.
 */
namespace Ralsavex.Core.Dictation;

    public readonly record struct KeyCaptureOutcome(KeyCaptureStatus Status, DictationKey? Key = null, string? Message = null)
    {
        public static KeyCaptureOutcome Waiting => new(KeyCaptureStatus.Waiting);
        public static KeyCaptureOutcome Cancelled => new(KeyCaptureStatus.Cancelled);
        public static KeyCaptureOutcome Accept(DictationKey key) => new(KeyCaptureStatus.Accepted, Key: key);
        public static KeyCaptureOutcome Refuse(string message) => new(KeyCaptureStatus.Refused, Message: message);
    }

    public sealed class DictationKeyCapture
    {
        /// <summary>
        /// The modifier currently held down, or null; a modifier binding is decided when this exact
        /// key comes back up.
        /// </summary>
        private int? _downModifier;
        /// <summary>
        /// Set once any other key is pressed while the modifier is down, which turns that
        /// modifier's release into Waiting instead of Accept.
        /// </summary>
        private bool _typedSinceModifier;

        public KeyCaptureOutcome Handle(int vk, bool isDown, bool isRepeat = false)
        {
            if (isRepeat)
            {
                return KeyCaptureOutcome.Waiting;
            }
            return isDown ? Down(vk) : Up(vk);
        }

        private KeyCaptureOutcome Down(int vk)
        {
            if (vk == DictationKeyCodes.Escape)
            {
                return KeyCaptureOutcome.Cancelled;
            }

            if (IsModifier(vk))
            {
                if (_downModifier == vk)
                {
                    return KeyCaptureOutcome.Waiting;
                }
                if (_downModifier is null)
                {
                    _downModifier = vk;
                    _typedSinceModifier = false;
                    return KeyCaptureOutcome.Waiting;
                }
                // Keyboards with AltGr report Left Control just before Right Alt, so that pair
                // with nothing typed between is treated as Right Alt alone.
                if (_downModifier == DictationKeyCodes.LeftControl
                    && vk == DictationKeyCodes.RightAlt
                    && !_typedSinceModifier)
                {
                    _downModifier = vk;
                    return KeyCaptureOutcome.Waiting;
                }
                _typedSinceModifier = true;
                return KeyCaptureOutcome.Refuse("Нужна одна клавиша, без сочетаний.");
            }

            if (_downModifier is not null)
            {
                _typedSinceModifier = true;
                return KeyCaptureOutcome.Refuse("Нужна одна клавиша, без сочетаний.");
            }

            DictationKey? key = DictationKey.FromVk(vk);
            // A non-modifier must map to a key and be a function key; otherwise the refusal text
            // for that code is used, falling back to a generic message.
            return key is { IsFunctionKey: true }
                ? KeyCaptureOutcome.Accept(key)
                : KeyCaptureOutcome.Refuse(DictationKey.Refusal(vk) ?? "Эта клавиша не подходит.");
        }

        private KeyCaptureOutcome Up(int vk)
        {
            if (vk != _downModifier)
            {
                return KeyCaptureOutcome.Waiting;
            }

            _downModifier = null;
            if (_typedSinceModifier)
            {
                return KeyCaptureOutcome.Waiting;
            }
            DictationKey? key = DictationKey.FromVk(vk);
            return key is not null
                ? KeyCaptureOutcome.Accept(key)
                : KeyCaptureOutcome.Refuse(DictationKey.Refusal(vk) ?? "Эта клавиша не подходит.");
        }

        /// <summary>
        /// Hook messages give generic Alt, Control and Shift codes. The extended flag tells right
        /// from left for Alt and Control, and Shift is told apart by the scan code in bits 16 to 23
        /// of lParam. Example: Control with the extended bit set becomes RightControl.
        /// </summary>
        public static int SideSpecificVk(int vk, long lParam)
        {
            bool extended = (lParam & DictationKeyCodes.ExtendedFlag) != 0;
            int scanCode = (int)((lParam >> 16) & 0xFF);
            return vk switch
            {
                DictationKeyCodes.Alt => extended ? DictationKeyCodes.RightAlt : DictationKeyCodes.LeftAlt,
                DictationKeyCodes.Control => extended ? DictationKeyCodes.RightControl : DictationKeyCodes.LeftControl,
                DictationKeyCodes.Shift => scanCode == DictationKeyCodes.RightShiftScan ? DictationKeyCodes.RightShift : DictationKeyCodes.LeftShift,
                _ => vk,
            };
        }

        public static bool IsAutoRepeat(long lParam) =>
            (lParam & DictationKeyCodes.PreviousKeyStateFlag) != 0;

        /// <summary>
        /// The range test covers every code from LeftShift to RightAlt inclusive, so it relies on
        /// those side-specific codes being consecutive.
        /// </summary>
        internal static bool IsModifier(int vk) =>
            vk is DictationKeyCodes.Control or DictationKeyCodes.Alt or DictationKeyCodes.Shift
                or DictationKeyCodes.LeftWindows or DictationKeyCodes.RightWindows
                or >= DictationKeyCodes.LeftShift and <= DictationKeyCodes.RightAlt;
    }
