/*
 * Reports the machine name and a device label made from the manufacturer and model, read through
 * the WMI scripting COM objects. The query runs at most once, lazily, on a thread-pool task.
 * DeviceName waits up to one second for it and returns "Windows PC" if it is not done; a later
 * read gets the result once it finishes. Each failure path also yields "Windows PC", and COM
 * objects are released in finally blocks.
 */
using System.Runtime.InteropServices;

namespace Ralsavex.Core.Onboarding;

public sealed class DefaultEnvironmentInfo : IEnvironmentInfo
{
    private readonly Lazy<Task<string>> _model = new(() => Task.Run(ReadModel));

    public string MachineName => Environment.MachineName;

    public string DeviceName
    {
        get
        {
            // The first read starts the query. Each read blocks its caller for at most one second.
            if (!_model.Value.Wait(TimeSpan.FromSeconds(1)))
            {
                return "Windows PC";
            }

            return _model.Value.Result;
        }
    }

    internal static string ModelLabel(string? manufacturer, string? model)
    {
        // Case-insensitive Distinct drops a model that repeats the manufacturer, so ("Dell",
        // "dell") gives "Dell". Blank parts are skipped, so (" HP ", null) gives "HP".
        var parts = new[] { manufacturer?.Trim(), model?.Trim() }
            .Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.OrdinalIgnoreCase);
        var label = string.Join(" ", parts);

        // An empty join falls back to the generic label. Longer labels are cut to their first 128
        // characters.
        return label.Length == 0 ? "Windows PC" : label[..Math.Min(label.Length, 128)];
    }

    private static string ReadModel()
    {
        if (!OperatingSystem.IsWindows())
        {
            return "Windows PC";
        }

        return ReadWindowsModel();
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string ReadWindowsModel()
    {
        object? locator = null;
        object? service = null;
        object? result = null;
        try
        {
            var locatorType = Type.GetTypeFromProgID("WbemScripting.SWbemLocator");
            if (locatorType is null) return "Windows PC";
            locator = Activator.CreateInstance(locatorType);
            if (locator is null) return "Windows PC";

            dynamic dynamicLocator = locator;
            // "." targets the local machine in the root\cimv2 namespace.
            service = dynamicLocator.ConnectServer(".", "root\\cimv2");
            if (service is null) return "Windows PC";

            dynamic dynamicService = service;
            result = dynamicService.ExecQuery("SELECT Manufacturer, Model FROM Win32_ComputerSystem");
            if (result is not System.Collections.IEnumerable items) return "Windows PC";
            // Only the first row is used. Returning inside the try still runs the finally for the
            // item and the outer releases.
            foreach (var item in items)
            {
                try
                {
                    dynamic computerSystem = item;
                    // ModelLabel accepts null, so a null property value still yields a label.
                    return ModelLabel((string)computerSystem.Manufacturer, (string)computerSystem.Model);
                }
                finally
                {
                    Release(item);
                }
            }
        }
        catch (Exception)
        {
        }
        finally
        {
            Release(result);
            Release(service);
            Release(locator);
        }

        return "Windows PC";
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static void Release(object? value)
    {
        try
        {
            // Failures here are swallowed so that cleanup cannot replace the value already
            // returned.
            if (value != null && Marshal.IsComObject(value))
                Marshal.FinalReleaseComObject(value);
        }
        catch (Exception)
        {
        }
    }
}
