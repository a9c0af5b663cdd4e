/*
 * Returns the tab index: a requested tab's enum value, else the current index when already in
 * settings, else 0.
 */
namespace Ralsavex.App.Settings;

public static class SettingsTabSelection
{
    public static int IndexFor(SettingsTab? requested, bool alreadyOnSettings, int currentIndex)
    {
        if (requested.HasValue)
        {
            return (int)requested.Value;
        }

        return alreadyOnSettings ? currentIndex : 0;
    }
}
