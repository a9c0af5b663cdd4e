/*
 * Describes the host; implementers that don't override DeviceName get the generic label.
 */
namespace Ralsavex.Core.Onboarding;

public interface IEnvironmentInfo
{
    string MachineName { get; }
    string DeviceName => "Windows PC";
}
