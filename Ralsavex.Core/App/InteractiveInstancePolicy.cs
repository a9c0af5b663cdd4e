using System.Runtime.CompilerServices;
using System.Threading;

namespace Ralsavex.Core.App;

/// <summary>
/// Разрешены ли этому процессу интерактивные обязанности (микрофон, хоткей, автозапись звонков).
/// </summary>
public static class InteractiveInstancePolicy
{
    /// <summary>
    /// Stored as an int (1 = allowed, 0 = denied) so Volatile can read and write it across threads;
    /// the process starts as allowed.
    /// </summary>
    private static int _allow = 1;

    /// <summary>true — интерактивные обязанности разрешены и не идёт обслуживание обновления.</summary>
    public static bool AllowBackgroundCapture
    {
        // Even when this process is allowed, update maintenance suspends capture for as long as
        // the gate is held.
        get => Volatile.Read(ref _allow) == 1 && !Updates.UpdateMaintenanceGate.IsHeld;
        set => Volatile.Write(ref _allow, value ? 1 : 0);
    }

    /// <summary>
    /// Reads only the flag, not the update gate, so an update in progress is not reported as
    /// another build holding interaction.
    /// </summary>
    public static bool OtherBuildHoldsInteraction => Volatile.Read(ref _allow) == 0;
}

/// <summary>
/// Сообщение о том, что интерактивные обязанности держит другая сборка; показывается один раз.
/// </summary>
public sealed class OtherBuildNotice
{
    public const string MainBody = "Уже запущена другая сборка Ralsavex. В этой сборке горячие клавиши, диктовка и автоматическая запись выключены до перезапуска.";
    public const string MiniBody = "Уже запущена другая сборка Ralsavex. Диктовка Mini выключена до перезапуска.";
    public const string TrayLine = "Горячие клавиши и диктовка выключены: работает другая сборка Ralsavex";
    public const string MiniTrayLine = "Диктовка выключена: запущена другая сборка Ralsavex. Закройте её и перезапустите Mini";

    /// <summary>
    /// Becomes 1 after the first successful claim and never goes back, so the notice appears at
    /// most once per instance.
    /// </summary>
    private int _claimed;

    /// <summary>true — только при первом вызове, когда другая сборка держит интерактивность.</summary>
    public bool TryClaim(bool otherBuildHoldsInteraction) =>
        otherBuildHoldsInteraction && Interlocked.Exchange(ref _claimed, 1) == 0;

    /// <summary>Строка для меню трея или null, если другая сборка не мешает.</summary>
    public static string? TrayLineFor(bool otherBuildHoldsInteraction, bool mini = false) =>
        otherBuildHoldsInteraction ? (mini ? MiniTrayLine : TrayLine) : null;
}
