/*
 * Two small helpers of the own-server update flow. OwnUpdateRelease names a release by what the
 * user would get (version and installer digest), so a release that failed its check is never
 * downloaded again while a re-signed or re-built one is. UpdateVerification marks the exceptions
 * that mean "the file is not what the signed feed promised", as opposed to network or disk
 * failures that are simply retried.
 */
using Ralsavex.Core.Updates;

namespace Ralsavex.App.Lifecycle;

/// <summary>Ключ выпуска: версия и SHA-256 его установщика.</summary>
public static class OwnUpdateRelease
{
    /// <summary>"{version}|{sha256}"; the digest is compared in lower case.</summary>
    public static string Key(OwnUpdateDecision decision) =>
        decision.Version + "|" + decision.Sha256?.ToLowerInvariant();
}

/// <summary>Ошибки проверки скачанного установщика (подпись, контрольная сумма, размер).</summary>
public static class UpdateVerification
{
    private const string Marker = "Ralsavex.UpdateVerification";

    /// <summary>An exception that marks a failed check of the installer's bytes or signature.</summary>
    public static InvalidDataException Failure(string message)
    {
        var ex = new InvalidDataException(message);
        ex.Data[Marker] = true;
        return ex;
    }

    /// <summary>True when <paramref name="ex"/> came from <see cref="Failure"/>.</summary>
    public static bool IsFailure(Exception ex) =>
        ex is InvalidDataException && ex.Data.Contains(Marker);
}

/// <summary>
/// The installer was not started because a recording, its processing or a dictation began; the
/// update waits for the next quiet moment.
/// </summary>
public sealed class RecordingInProgressException : InvalidOperationException
{
    public RecordingInProgressException()
        : base("A recording or its processing is running; the installer was not started.")
    {
    }
}
