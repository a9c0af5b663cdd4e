/*
 * Process-wide level switch that starts at Warning, so only warnings and above pass until
 * LogLevelController applies the setting.
 */
using Serilog;
using Serilog.Core;
using Serilog.Events;

namespace Ralsavex.Core.Logging;

/// <summary>
/// The single <see cref="LoggingLevelSwitch"/> shared by the logging pipeline;
/// <see cref="LogLevelController"/> changes its level at run time.
/// </summary>
public static class LoggingLevelSwitchHolder
{
    public static readonly LoggingLevelSwitch Switch = new(LogEventLevel.Warning);
}
