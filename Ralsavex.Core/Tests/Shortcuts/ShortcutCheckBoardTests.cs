/*
 * Pins the behaviour of ShortcutCheckBoard through its public calls alone. Each test drives
 * OnStart, OnHit and OnEnded in the order the settings window would, then reads Checking, Busy,
 * LastEnd, the per-row counters and the exact Russian texts. The text assertions compare whole
 * strings, so any change to the board's wording, punctuation or plural rule must be mirrored here.
 */
using Ralsavex.Core.Shortcuts;

namespace Ralsavex.Core.Tests.Shortcuts;

/// <summary>
/// The in-app shortcut check: a hit counter on every configured row and a verdict under the
/// table — "Идёт проверка…" while armed, "доходит до Ralsavex — нажато N раз" / "не пришло"
/// once it has ended. Pure state, so the rules are decided here.
/// </summary>
public class ShortcutCheckBoardTests
{
    [Fact]
    public void Arming_clears_the_previous_hit_counters()
    {
        var board = new ShortcutCheckBoard();

        // Before any OnStart the board is not armed, so this press is dropped and the row has no
        // counter at all, which is null rather than zero.
        board.OnHit(ShortcutAction.MeetingRecord);
        Assert.Null(board.HitsFor(ShortcutAction.MeetingRecord));

        board.OnStart(started: true);
        board.OnHit(ShortcutAction.MeetingRecord);
        Assert.Equal(1, board.HitsFor(ShortcutAction.MeetingRecord));

        // Re-arming after one counted press empties the counters, so the row goes back to null
        // instead of keeping 1.
        board.OnStart(started: true);

        Assert.Null(board.HitsFor(ShortcutAction.MeetingRecord));
    }

    [Fact]
    public void A_start_the_engine_refused_leaves_the_board_idle()
    {
        var board = new ShortcutCheckBoard();

        // Passing false models the engine refusing to start; the board must stay out of the
        // checking state and carry no verdict.
        board.OnStart(started: false);

        Assert.False(board.Checking);
        Assert.Null(board.LastEnd);
    }

    [Fact]
    public void Hits_only_count_while_the_check_is_armed()
    {
        var board = new ShortcutCheckBoard();

        board.OnHit(ShortcutAction.MeetingRecord);

        Assert.Null(board.HitsFor(ShortcutAction.MeetingRecord));
    }

    [Fact]
    public void The_verdict_stays_after_the_check_until_the_next_arming()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);
        board.OnHit(ShortcutAction.MeetingRecord);

        // UserFinished is a plain ending: Checking drops, but the counter of 1 and the verdict
        // survive for the row notes.
        board.OnEnded(ShortcutCheckEnd.UserFinished);

        Assert.False(board.Checking);
        Assert.Equal(1, board.HitsFor(ShortcutAction.MeetingRecord));
        Assert.Equal(ShortcutCheckEnd.UserFinished, board.LastEnd);
    }

    [Fact]
    public void Laying_down_the_dialog_clears_the_verdict_into_silence()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);
        board.OnHit(ShortcutAction.MeetingRecord);

        // Interrupted wipes both the counters and the verdict, so nothing is left to show.
        board.OnEnded(ShortcutCheckEnd.Interrupted);

        Assert.False(board.Checking);
        Assert.Null(board.HitsFor(ShortcutAction.MeetingRecord));
        Assert.Null(board.LastEnd);
    }

    [Fact]
    public void A_meeting_starting_under_the_check_leaves_busy_without_a_verdict()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);

        // This ending is a busy circumstance rather than a verdict: Busy turns true and LastEnd
        // stays null.
        board.OnEnded(ShortcutCheckEnd.MeetingStarted);

        Assert.False(board.Checking);
        Assert.True(board.Busy);
        Assert.Null(board.LastEnd);
    }

    [Fact]
    public void A_refused_re_arm_clears_the_previous_verdict_and_leaves_busy()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);
        board.OnHit(ShortcutAction.TranscriptPage);
        board.OnEnded(ShortcutCheckEnd.UserFinished);

        // The refused re-arm still runs the clearing half of OnStart, so the old TranscriptPage
        // count and the UserFinished verdict disappear even though no new check began.
        board.OnStart(started: false);

        Assert.True(board.Busy);
        Assert.Null(board.LastEnd);
        Assert.Null(board.HitsFor(ShortcutAction.TranscriptPage));
    }

    [Fact]
    public void Row_notes_tell_arrived_rows_from_silent_ones()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);
        board.OnHit(ShortcutAction.MeetingRecord);
        board.OnEnded(ShortcutCheckEnd.UserFinished);

        // One hit takes the singular form because Plural(1) returns an empty suffix, so the text
        // reads "нажато 1 раз".
        Assert.Equal("Доходит до Ralsavex — нажато 1 раз. Запись и пауза во время проверки не срабатывают.",
            board.RowNote(ShortcutAction.MeetingRecord, "Ctrl+Shift+M", out var arrived));
        Assert.True(arrived);
        // MeetingPauseResume was never pressed, so once a verdict exists its row names its own
        // combo as not arrived and reports arrived as false.
        Assert.Equal("Нажатие Ctrl+Shift+F10 не пришло. Если вы нажимали — его перехватывает другая программа. Если не нажимали — проверьте ещё раз.",
            board.RowNote(ShortcutAction.MeetingPauseResume, "Ctrl+Shift+F10", out var mutedArrived));
        Assert.False(mutedArrived);
    }

    [Fact]
    public void A_silent_verdict_names_every_row()
    {
        var board = new ShortcutCheckBoard();
        board.OnStart(started: true);
        board.OnEnded(ShortcutCheckEnd.UserFinished);

        // With no hits at all, every configured row gets the not-arrived note with its own combo.
        Assert.Equal("Нажатие Ctrl+Shift+M не пришло. Если вы нажимали — его перехватывает другая программа. Если не нажимали — проверьте ещё раз.",
            board.RowNote(ShortcutAction.MeetingRecord, "Ctrl+Shift+M", out var arrived));
        Assert.False(arrived);
    }

    [Fact]
    public void Summary_speaks_the_checking_verdict_busy_verdict_and_two_minute_verdict()
    {
        var board = new ShortcutCheckBoard();

        Assert.Null(board.Summary(meetingRecording: false, recordCombo: "Ctrl+Shift+M"));

        board.OnStart(started: true);
        Assert.Equal("Идёт проверка. Нажимайте сочетания сколько угодно — запись и пауза не сработают, пока не нажмёте «Закончить проверку».",
            board.Summary(meetingRecording: false, recordCombo: "Ctrl+Shift+M"));

        board.OnEnded(ShortcutCheckEnd.MeetingStarted);
        // The busy text appears only when the caller says a meeting is recording; the next
        // assertion shows the same busy board giving null when meetingRecording is false.
        Assert.Equal("Идёт запись встречи — проверьте сочетания после неё: сейчас Ctrl+Shift+M должно её останавливать.",
            board.Summary(meetingRecording: true, recordCombo: "Ctrl+Shift+M"));
        Assert.Null(board.Summary(meetingRecording: false, recordCombo: "Ctrl+Shift+M"));

        board.OnStart(started: true);
        // Timeout is the only ending with its own summary line; UserFinished would leave the
        // summary null.
        board.OnEnded(ShortcutCheckEnd.Timeout);
        Assert.Equal("Проверка закончилась сама через 2 минуты — сочетания снова работают.",
            board.Summary(meetingRecording: false, recordCombo: "Ctrl+Shift+M"));
    }
}
