namespace Ralsavex.Core.Recognition;

/// <summary>
/// Where an utterance is recognized: on the server, on the local model, or nowhere.
/// </summary>
public static class RecognitionRoutePolicy
{
    /// <summary>
    /// Server recognition enabled for this server wins. Otherwise a downloaded model
    /// means local. With neither, the closed build falls back to the server only while
    /// the server has given no answer yet; an explicit refusal leaves nothing to
    /// recognize with.
    /// </summary>
    public static RecognitionRoute Resolve(
        bool? serverAsrEnabled,
        bool localEngineAvailable,
        bool isCustomServerBuild)
    {
        if (serverAsrEnabled == true)
        {
            return RecognitionRoute.Server;
        }

        if (localEngineAvailable)
        {
            return RecognitionRoute.Local;
        }

        // A pinned build with no answer yet tries the server; an explicit false, or the regular
        // build, has nothing to recognize with.
        return serverAsrEnabled is null && isCustomServerBuild ? RecognitionRoute.Server : RecognitionRoute.Unavailable;
    }
}
