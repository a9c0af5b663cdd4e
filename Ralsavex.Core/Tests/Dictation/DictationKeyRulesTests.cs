/*
 * The rules the dictation key rests on, through their public calls alone: what DictationKeyFilter
 * makes of each key event (hold, Space combo, shortcut cancel, Esc, a key another program holds,
 * the key check) and whether the key reaches the window under it; what the mode machine asks the
 * controller to do with the clip; and how DictationDeliveryPolicy chooses between typing, copying
 * and refusing. Time is passed in as milliseconds, the system key state as a set of held keys.
 */
using Ralsavex.Core.Dictation;

namespace Ralsavex.Core.Tests.Dictation;

public class DictationKeyRulesTests
{
    private const int KeyC = 0x43;
    private static DictationKeyFilter Filter(DictationKey key, params int[] heldElsewhere) =>
        new(vk => heldElsewhere.Contains(vk)) { Key = key };

    private static DictationKeyVerdict Verdict(DictationKeyEvent keyEvent, bool swallow) => new(keyEvent, swallow);

    [Theory]
    // Right Alt and an F-key never reach the window under them; right Ctrl does, so its
    // shortcuts keep working.
    [InlineData("rightAlt", true)]
    [InlineData("F13", true)]
    [InlineData("rightCtrl", false)]
    public void A_hold_begins_on_the_press_survives_the_repeats_and_ends_on_the_release(string raw, bool swallowed)
    {
        var key = DictationKey.Parse(raw);
        var filter = Filter(key);

        Assert.Equal(Verdict(DictationKeyEvent.HoldBegan, swallowed), filter.Handle(key.Vk, true, false, 0));
        Assert.Equal(Verdict(DictationKeyEvent.None, swallowed), filter.Handle(key.Vk, true, false, 30));
        Assert.True(filter.IsHolding);
        Assert.Equal(Verdict(DictationKeyEvent.HoldEnded, swallowed), filter.Handle(key.Vk, false, false, 60));
        Assert.False(filter.IsHolding);
    }

    [Fact]
    public void Space_during_a_hold_is_one_combo_and_never_reaches_the_window()
    {
        var filter = Filter(DictationKey.RightAlt);
        Assert.Equal(DictationKeyVerdict.Pass, filter.Handle(DictationKeyCodes.Space, true, false, 0));

        filter.Handle(DictationKeyCodes.RightAlt, true, false, 100);
        Assert.Equal(Verdict(DictationKeyEvent.Combo, true), filter.Handle(DictationKeyCodes.Space, true, false, 200));
        Assert.Equal(Verdict(DictationKeyEvent.None, true), filter.Handle(DictationKeyCodes.Space, false, false, 250));
        // A second Space in the same hold is swallowed but starts nothing new.
        Assert.Equal(Verdict(DictationKeyEvent.None, true), filter.Handle(DictationKeyCodes.Space, true, false, 300));
        Assert.Equal(DictationKeyEvent.HoldEnded, filter.Handle(DictationKeyCodes.RightAlt, false, false, 400).Event);
    }

    [Theory]
    // A modifier as the key: another key within the first second is a shortcut (Ctrl+C), not
    // dictation.
    [InlineData("rightCtrl", 500, KeyC, false, DictationKeyEvent.HoldCancelled)]
    [InlineData("rightAlt", 500, KeyC, false, DictationKeyEvent.HoldCancelled)]
    [InlineData("rightCtrl", 1500, KeyC, false, DictationKeyEvent.None)]
    // Text the program types itself, and any key with an F-key held, leave the hold alone.
    [InlineData("rightCtrl", 500, KeyC, true, DictationKeyEvent.None)]
    [InlineData("F13", 500, KeyC, false, DictationKeyEvent.None)]
    // Shift is a modifier of its own: Ctrl+Shift still waits for the real key.
    [InlineData("rightCtrl", 500, DictationKeyCodes.LeftShift, false, DictationKeyEvent.None)]
    public void Another_key_soon_after_a_modifier_press_cancels_the_hold_as_a_shortcut(
        string raw, long afterMs, int otherVk, bool injected, DictationKeyEvent expected)
    {
        var key = DictationKey.Parse(raw);
        var filter = Filter(key);
        filter.Handle(key.Vk, true, false, 0);

        var verdict = filter.Handle(otherVk, true, injected, afterMs);

        Assert.Equal(expected, verdict.Event);
        Assert.False(verdict.Swallow);
        Assert.Equal(expected != DictationKeyEvent.HoldCancelled, filter.IsHolding);
    }

    [Fact]
    public void Escape_discards_a_hold_and_is_swallowed_only_while_a_clip_can_be_thrown_away()
    {
        var filter = Filter(DictationKey.RightAlt);
        Assert.Equal(DictationKeyVerdict.Pass, filter.Handle(DictationKeyCodes.Escape, true, false, 0));
        filter.Handle(DictationKeyCodes.Escape, false, false, 10);

        filter.Handle(DictationKeyCodes.RightAlt, true, false, 100);
        Assert.Equal(Verdict(DictationKeyEvent.Escape, true), filter.Handle(DictationKeyCodes.Escape, true, false, 200));
        Assert.Equal(Verdict(DictationKeyEvent.None, true), filter.Handle(DictationKeyCodes.Escape, false, false, 250));
        // The hold is over: the key's release ends nothing.
        Assert.Equal(DictationKeyEvent.None, filter.Handle(DictationKeyCodes.RightAlt, false, false, 300).Event);

        // A long session (the key already let go) still takes Esc.
        filter.ConsumeEscape = true;
        Assert.Equal(Verdict(DictationKeyEvent.Escape, true), filter.Handle(DictationKeyCodes.Escape, true, false, 400));
    }

    [Fact]
    public void A_key_another_program_already_holds_passes_through_and_begins_no_hold()
    {
        var filter = Filter(DictationKey.RightAlt, heldElsewhere: DictationKeyCodes.RightAlt);

        Assert.Equal(DictationKeyVerdict.Pass, filter.Handle(DictationKeyCodes.RightAlt, true, false, 0));
        Assert.False(filter.IsHolding);
        Assert.Equal(DictationKeyVerdict.Pass, filter.Handle(DictationKeyCodes.RightAlt, false, false, 50));
    }

    [Fact]
    public void A_press_while_the_key_check_is_armed_answers_the_check_and_records_nothing()
    {
        var filter = Filter(DictationKey.RightAlt);
        filter.ProbeArmed = true;

        Assert.Equal(DictationKeyEvent.ProbeHit, filter.Handle(DictationKeyCodes.RightAlt, true, false, 0).Event);
        Assert.False(filter.IsHolding);
        Assert.Equal(DictationKeyEvent.None, filter.Handle(DictationKeyCodes.RightAlt, false, false, 50).Event);
        Assert.False(filter.ProbeArmed);
    }

    [Fact]
    public void The_mode_machine_records_while_held_and_between_two_presses_of_a_long_session()
    {
        var machine = new DictationModeMachine();
        Assert.Equal(DictationAction.StartClip, machine.RightAltDown());
        Assert.Equal(DictationAction.StopClip, machine.RightAltUp());

        Assert.Equal(DictationAction.StartClip, machine.RightAltDown());
        machine.Combo(DateTime.UtcNow);
        Assert.True(machine.ConsumesEscape);
        Assert.Equal(DictationAction.None, machine.RightAltUp());
        Assert.Equal(DictationAction.StopClip, machine.RightAltDown());
        Assert.Equal(DictationAction.None, machine.RightAltUp());

        Assert.Equal(DictationAction.StartClip, machine.RightAltDown());
        Assert.Equal(DictationAction.DiscardClip, machine.Cancel());
        Assert.Equal(DictationAction.None, machine.Escape());
    }

    public static TheoryData<DictationTarget, DictationTarget, bool, bool, bool, DictationDeliveryMode> DeliveryCases => new()
    {
        // The same field, input allowed, no remote window, modifiers up: typed.
        { new(1, 2, "a"), new(1, 2, "a"), true, false, true, DictationDeliveryMode.Insert },
        { new(1, 2, "a"), new(1, 2), true, false, true, DictationDeliveryMode.Insert },
        // Another field of the same window (a browser page) or another window: copied.
        { new(1, 2, "a"), new(1, 2, "b"), true, false, true, DictationDeliveryMode.CopyOnly },
        { new(1, 2), new(1, 3), true, false, true, DictationDeliveryMode.CopyOnly },
        // A target never captured matches nothing, not even itself.
        { DictationTarget.Unknown, DictationTarget.Unknown, true, false, true, DictationDeliveryMode.CopyOnly },
        { new(1, 2), new(1, 2), false, false, true, DictationDeliveryMode.CopyOnly },
        { new(1, 2), new(1, 2), true, true, true, DictationDeliveryMode.CopyOnly },
        { new(1, 2), new(1, 2), true, false, false, DictationDeliveryMode.CopyOnly },
        // A password field on either side refuses both, even when the focus moved.
        { new(1, 2, null, true), new(1, 2), true, false, true, DictationDeliveryMode.Blocked },
        { new(1, 2), new(1, 3, null, true), true, false, true, DictationDeliveryMode.Blocked },
    };

    [Theory]
    [MemberData(nameof(DeliveryCases))]
    public void Text_is_typed_only_into_the_field_it_was_dictated_for(
        DictationTarget expected, DictationTarget current, bool inputAllowed, bool remote, bool modifiersReleased,
        DictationDeliveryMode mode)
    {
        Assert.Equal(mode, DictationDeliveryPolicy.Decide(expected, current, inputAllowed, remote, modifiersReleased));
    }
}
