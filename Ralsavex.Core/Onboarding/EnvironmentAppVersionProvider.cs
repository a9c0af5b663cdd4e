/*
 * Reports this assembly's version as major.minor.build, or "0.0.0" when none is set.
 */
namespace Ralsavex.Core.Onboarding;

public sealed class EnvironmentAppVersionProvider : IAppVersionProvider
{
    public string CurrentVersion =>
        typeof(EnvironmentAppVersionProvider).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
}
