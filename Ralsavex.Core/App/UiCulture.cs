using System.Globalization;

namespace Ralsavex.Core.App;

/// <summary>
/// Культура интерфейса — ru-RU независимо от культуры ОС.
/// </summary>
public static class UiCulture
{
    public const string Name = "ru-RU";

    /// <summary>Культура ru-RU.</summary>
    public static CultureInfo Russian => CultureInfo.GetCultureInfo(Name);

    /// <summary>
    /// The defaults cover threads created later; the current thread has already started and is set
    /// separately.
    /// </summary>
    public static void Apply()
    {
        var russian = Russian;
        // Задаём и для текущего потока, и для потоков по умолчанию.
        CultureInfo.DefaultThreadCurrentCulture = russian;
        CultureInfo.DefaultThreadCurrentUICulture = russian;
        CultureInfo.CurrentCulture = russian;
        CultureInfo.CurrentUICulture = russian;
    }
}
