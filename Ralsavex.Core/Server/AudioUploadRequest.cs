namespace Ralsavex.Core.Server;

/// <summary>
/// Запрос на загрузку аудио встречи. Mic — микрофон, System — системный звук (динамики/наушники).
/// ClientJobId — идентификатор попытки загрузки.
/// </summary>
public sealed record AudioUploadRequest(
    string MicPath,
    string? SystemPath,
    int DurationSeconds,
    string ClientJobId,
    string Language);
