/*
 * Builds one row view model per engine in MiniModels.Engines and marks as the dictation choice
 * only the row whose engine equals MiniModels.Choice. A radio click asks MiniModels.Select, then
 * re-reads the choice, so a refused selection snaps back. Changed events re-sync the radios
 * through the UI dispatcher. Closing unsubscribes and disposes every row.
 */
using System.Windows;
using System.Windows.Controls;
using Ralsavex.App.Onboarding;
using Ralsavex.App.Settings.ViewModels;
using Ralsavex.Core;
using Ralsavex.Core.App;
using Ralsavex.Core.Recognition;
using Ralsavex.Core.Settings;
using Ralsavex.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace PelbeRel;

/// <summary>Lists the downloadable recognition models; radio picks what dictation uses.</summary>
public partial class MiniModelWindow : Window
{
    private readonly MiniModels _models;
    private readonly IUiDispatcher _dispatcher;
    private readonly LocalModelRowViewModel[] _rows;
    /// <summary>
    /// Set while ShowChoice writes IsDictationChoice, so radio events raised by those writes are
    /// ignored in OnChoose.
    /// </summary>
    private bool _showingChoice;

    public MiniModelWindow(
        MiniModels models,
        IUiDispatcher dispatcher,
        IConfirmationDialog dialog,
        ILogger log)
    {
        InitializeComponent();
        _models = models;
        _dispatcher = dispatcher;

        _rows = MiniModels.Engines.Select(engine => new LocalModelRowViewModel(
            engine,
            models.Installer!,
            dispatcher,
            dialog,
            () => ModelDownloadPolicy.Blocked,
            models.OnDeleted,
            log)).ToArray();
        Rows.ItemsSource = _rows;

        // When downloads are blocked, a message is shown; the same policy is also passed to each
        // row.
        if (ModelDownloadPolicy.Blocked)
        {
            BlockedText.Text = ModelDownloadPolicy.BlockedMessageFor(isCustomServerBuild: ModelDownloadPolicy.DisabledByBuild);
            BlockedText.Visibility = Visibility.Visible;
        }

        ShowChoice();
        _models.Changed += OnModelsChanged;
        Closed += (_, _) =>
        {
            _models.Changed -= OnModelsChanged;
            foreach (var row in _rows)
                row.Dispose();
        };
    }

    private void ShowChoice()
    {
        var choice = _models.Choice;
        _showingChoice = true;
        try
        {
            foreach (var row in _rows)
                row.IsDictationChoice = row.Engine == choice;
        }
        finally
        {
            _showingChoice = false;
        }
    }

    private void OnModelsChanged() => _dispatcher.InvokeAsync(ShowChoice);

    private void OnChoose(object sender, RoutedEventArgs e)
    {
        if (_showingChoice)
            return;
        if (sender is RadioButton { Tag: LocalModelRowViewModel row })
            _models.Select(row.Engine);
        // Runs even when Select refused, restoring the radio to the real choice.
        ShowChoice();
    }

    private void OnClose(object sender, RoutedEventArgs e) => Close();
}
