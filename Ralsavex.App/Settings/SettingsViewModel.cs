/*
 * Bundles the four settings tab view models injected by the container into one object for the
 * settings UI. Its Dispose leaves the injected tabs untouched.
 */
using Ralsavex.App.Settings.ViewModels;

namespace Ralsavex.App.Settings;

public sealed class SettingsViewModel : IDisposable
{
    public GeneralTabViewModel General { get; }
    public RecordingTabViewModel Recording { get; }
    public ModelTabViewModel Model { get; }
    public ConnectionTabViewModel Connection { get; }

    public SettingsViewModel(
        GeneralTabViewModel general,
        RecordingTabViewModel recording,
        ModelTabViewModel model,
        ConnectionTabViewModel connection)
    {
        General = general;
        Recording = recording;
        Model = model;
        Connection = connection;
    }

    public void Dispose()
    {
    }
}
