/*
 * Bridges a PairingFlow state machine to WPF bindings for the pairing wizard. The flow owns the
 * state: its StateChanged event is marshalled onto the UI thread through IUiDispatcher, and
 * ApplyState copies step, method, name, code, warning and failure message into observable
 * properties and re-evaluates command availability. User actions go the other way as commands that
 * call the flow. Each command is wrapped in GuardedAsync or Guarded, so an unexpected exception
 * goes to ReportUnexpectedFailure instead of escaping to WPF. One CancellationTokenSource is
 * shared by code submission and Dispose, and Dispose also abandons a pending approval wait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Ralsavex.Core.Onboarding;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace Ralsavex.App.Onboarding;

public sealed partial class SetupWizardViewModel : ObservableObject, IDisposable
{
    private readonly PairingFlow _flow;
    private readonly IMaxLinkLauncher _launcher;
    private readonly IUiDispatcher _dispatcher;
    /// <summary>
    /// Replaced on each code submission, which cancels the previous one; the name step borrows its
    /// token if one exists, and Dispose cancels it.
    /// </summary>
    private CancellationTokenSource? _commandCts;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(StepIndex))]
    [NotifyPropertyChangedFor(nameof(ShowStepIndicator))]
    [NotifyPropertyChangedFor(nameof(ShowWizardHeader))]
    [NotifyPropertyChangedFor(nameof(CanClose))]
    private PairingStep _step;
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAdminCode))]
    [NotifyPropertyChangedFor(nameof(IsMax))]
    [NotifyPropertyChangedFor(nameof(EnterCodeTitle))]
    [NotifyPropertyChangedFor(nameof(WaitingApprovalTitle))]
    [NotifyPropertyChangedFor(nameof(WaitingApprovalBody))]
    [NotifyPropertyChangedFor(nameof(StepIndex))]
    [NotifyPropertyChangedFor(nameof(StepTotal))]
    private PairingMethod _method;
    /// <summary>
    /// Plain field mirrored from the flow state, so ApplyState raises ShowStepIndicator itself when
    /// it flips.
    /// </summary>
    private bool _pairingMethodKnown;
    /// <summary>
    /// The flow's name as last copied by ApplyState; only a change of it is copied again, so a
    /// state change while the user types on the name step keeps the typed text.
    /// </summary>
    private string? _flowUserName;
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ContinueNameCommand))]
    private string _userName = "";
    /// <summary>
    /// Backing field for the hand-written PairingCode property; ApplyState writes it directly so
    /// the flow's own value is not sent back to the flow.
    /// </summary>
    private string _pairingCode = "";
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(SubmitCodeCommand))]
    private bool _isBusy;
    [ObservableProperty] private string? _errorMessage;
    [ObservableProperty] private string? _postPairingWarning;

    public bool IsAdminCode => Method == PairingMethod.AdminCode;
    public bool IsMax => Method == PairingMethod.Max;
    public string AdminInstruction =>
        "Код привязки выдаёт администратор: панель → «Пользователи» → сотрудник → «Выдать код привязки». Введите его ниже.";
    public string MaxInstruction => "Откройте бота Ralsavex в MAX и отправьте /start — бот пришлёт код привязки";
    public string OpenMaxButton => "Открыть MAX";
    public string EnterCodeTitle => PairingTexts.EnterCodeTitle(Method);
    public string WaitingApprovalTitle => PairingTexts.WaitingApprovalTitle(Method);
    public string WaitingApprovalBody => PairingTexts.WaitingApprovalBody(Method);
    /// <summary>
    /// Read live from the flow, so no attribute refreshes it; ApplyState raises HasMaxLink and
    /// LacksMaxLink on every state change.
    /// </summary>
    public bool HasMaxLink => _flow.MaxLinkToOpen is not null;
    public bool LacksMaxLink => !HasMaxLink;

    public int StepIndex => WizardStepCounter.IndexFor(Step, Method);

    public int StepTotal => WizardStepCounter.TotalFor(Method);

    internal static int StepIndexFor(PairingStep step, PairingMethod method) =>
        WizardStepCounter.IndexFor(step, method);

    public bool CanClose => Step != PairingStep.Pairing;

    public bool ShowWizardHeader => Step != PairingStep.Done;

    /// <summary>
    /// Hidden until the flow reports the pairing method as known, and on the terminal Done and
    /// Failed steps.
    /// </summary>
    public bool ShowStepIndicator =>
        _pairingMethodKnown && Step is not PairingStep.Done and not PairingStep.Failed;

    public Task LoadPairingMethodAsync() => _flow.BeginPublicConfigRefresh();

    public string PairingCode
    {
        get => _pairingCode;
        set
        {
            var sanitized = PairingCodeSanitizer.Sanitize(value);
            if (SetProperty(ref _pairingCode, sanitized))
            {
                _flow.UpdatePairingCode(sanitized);
                // SubmitCode needs exactly six characters, so its availability is re-checked
                // whenever the sanitized code changes.
                SubmitCodeCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public IAsyncRelayCommand ContinueNameCommand { get; }
    public IAsyncRelayCommand OpenBotCommand { get; }
    public IAsyncRelayCommand SubmitCodeCommand { get; }
    public IRelayCommand BackCommand { get; }
    public IRelayCommand RetryCommand { get; }
    public IRelayCommand CancelWaitingCommand { get; }
    public IRelayCommand CompleteCommand { get; }

    public event EventHandler? CompletedRequested;

    public SetupWizardViewModel(PairingFlow flow, IMaxLinkLauncher launcher, IUiDispatcher dispatcher)
    {
        _flow = flow;
        _launcher = launcher;
        _dispatcher = dispatcher;
        _flow.StateChanged += OnFlowStateChanged;
        ContinueNameCommand = new AsyncRelayCommand(
            () => GuardedAsync(ContinueNameAsync),
            () => !string.IsNullOrWhiteSpace(UserName));
        OpenBotCommand = new AsyncRelayCommand(() => GuardedAsync(OpenBotAsync));
        SubmitCodeCommand = new AsyncRelayCommand(
            () => GuardedAsync(SubmitCodeAsync),
            () => PairingCode.Length == 6 && !IsBusy);
        BackCommand = new AsyncRelayCommand(
            () => GuardedAsync(() => _flow.BackAsync(CancellationToken.None)),
            () => _flow.CanGoBack);
        RetryCommand = new RelayCommand(
            () => Guarded(() => _flow.RetryAfterFailure()),
            () => _flow.State.Step == PairingStep.Failed);
        CancelWaitingCommand = new RelayCommand(
            () => Guarded(CancelWaiting));
        CompleteCommand = new RelayCommand(
            () => Guarded(() => CompletedRequested?.Invoke(this, EventArgs.Empty)));
        // ApplyState runs once the commands exist: a saved user name sets UserName here, and its
        // generated setter notifies ContinueNameCommand.
        ApplyState(_flow.State);
    }

    private async Task GuardedAsync(Func<Task> command)
    {
        try
        {
            await command();
        }
        catch (OperationCanceledException)
        {
            // The command was replaced, or the wizard was closed while waiting.
        }
        catch (Exception error)
        {
            // Any exception other than cancellation becomes a flow failure rather than propagating
            // out of the command.
            _flow.ReportUnexpectedFailure(error);
        }
    }

    /// <summary>
    /// Synchronous counterpart of GuardedAsync; it has no cancellation case, so an
    /// OperationCanceledException here is also reported as a failure.
    /// </summary>
    private void Guarded(Action command)
    {
        try
        {
            command();
        }
        catch (Exception error)
        {
            _flow.ReportUnexpectedFailure(error);
        }
    }

    private void CancelWaiting()
    {
        // Outside WaitingApproval the click does nothing, which covers a button pressed after the
        // flow has moved on.
        if (_flow.State.Step != PairingStep.WaitingApproval)
        {
            return;
        }

        try
        {
            _flow.CancelWaitingApproval();
        }
        catch (InvalidOperationException)
        {
            // The machine won the race and left waiting between the check and command.
        }
    }

    private void OnFlowStateChanged(object? sender, PairingState state)
    {
        // The event's state argument is ignored: the flow is read again on the UI thread, so each
        // queued callback applies the state current when it runs rather than a stale snapshot.
        _ = _dispatcher.InvokeAsync(() => ApplyState(_flow.State));
    }

    private void ApplyState(PairingState s)
    {
        Method = s.Method;
        Step = s.Step;
        // The machine owns the display form.
        if (_flowUserName != s.UserName)
        {
            _flowUserName = s.UserName;
            UserName = s.UserName;
        }
        OnPropertyChanged(nameof(StepIndex));
        OnPropertyChanged(nameof(StepTotal));
        if (_pairingMethodKnown != s.PairingMethodKnown)
        {
            _pairingMethodKnown = s.PairingMethodKnown;
            OnPropertyChanged(nameof(ShowStepIndicator));
        }
        OnPropertyChanged(nameof(HasMaxLink));
        OnPropertyChanged(nameof(LacksMaxLink));
        // Written to the field, not the setter, so the flow's code is shown without being
        // sanitized again or pushed back to the flow.
        _pairingCode = s.PairingCode;
        OnPropertyChanged(nameof(PairingCode));
        PostPairingWarning = s.PostPairingWarning;
        ErrorMessage = s.FailureMessage;
        // A reported failure clears IsBusy right away, so SubmitCode can be enabled before the
        // awaiting command's finally block runs.
        if (s.FailureCode is not null && IsBusy)
        {
            IsBusy = false;
        }
        ContinueNameCommand?.NotifyCanExecuteChanged();
        SubmitCodeCommand?.NotifyCanExecuteChanged();
        BackCommand?.NotifyCanExecuteChanged();
        RetryCommand?.NotifyCanExecuteChanged();
    }

    private async Task ContinueNameAsync()
    {
        IsBusy = true;
        try
        {
            // Uses the token of the last code submission if there was one; before any submission
            // the name step cannot be cancelled.
            await _flow.SubmitNameAsync(UserName, _commandCts?.Token ?? CancellationToken.None);
        }
        finally
        {
            IsBusy = false;
        }
    }

    private Task OpenBotAsync()
    {
        var link = _flow.MaxLinkToOpen;
        if (link is not null)
        {
            // Whatever the launcher does, the wizard then moves on to code entry.
            _launcher.TryOpenMaxLink(link);
        }

        _flow.EnterCodeStep();
        return Task.CompletedTask;
    }

    private async Task SubmitCodeAsync()
    {
        IsBusy = true;
        // Cancelling first signals any earlier submission still awaiting the flow before the new
        // one starts.
        _commandCts?.Cancel();
        _commandCts?.Dispose();
        _commandCts = new CancellationTokenSource();
        try
        {
            await _flow.SubmitCodeAsync(_commandCts.Token);
        }
        finally
        {
            IsBusy = false;
        }
    }

    public void Dispose()
    {
        // Unsubscribing first keeps state changes caused by the cancellations below from being
        // dispatched to this disposed view model.
        _flow.StateChanged -= OnFlowStateChanged;
        _commandCts?.Cancel();
        _commandCts?.Dispose();
        try
        {
            if (_flow.State.Step == PairingStep.WaitingApproval)
            {
                _flow.CancelWaitingApproval();
            }
        }
        catch (InvalidOperationException)
        {
            // The machine settled between the check and command.
        }
    }
}
