/*
 * Holds one immutable snapshot of the wizard window: step, pairing code, bot name or MAX link,
 * chosen method and whether the server has confirmed it, model variant choice, download progress
 * and failure. A change is made with the record's with expression, which copies every property and
 * replaces only the named ones.
 */
using System;
using System.Collections.Generic;

namespace Ralsavex.Core.Onboarding;

/// <summary>Состояние окна мастера. Неизменяемый снимок; каждое изменение порождает новый.</summary>
public sealed record PairingState
{
    public PairingStep Step { get; init; }

    public string UserName { get; init; } = "";

    /// <summary>Код привязки в человекочитаемом виде.</summary>
    public string PairingCode { get; init; } = "";

    /// <summary>Имя бота, если уже известно.</summary>
    public string BotUsername { get; init; } = "";

    /// <summary>Способ привязки; тексты окна выбираются по нему.</summary>
    public PairingMethod Method { get; init; } = PairingMethod.Telegram;

    /// <summary>Прямая ссылка на бота MAX, если уже известна; пусто — неизвестна.</summary>
    public string MaxBotLink { get; init; } = "";

    /// <summary>Сервер прислал флаги способа привязки; до этого <see cref="Method"/> — значение по умолчанию.</summary>
    public bool PairingMethodKnown { get; init; }

    /// <summary>Предупреждение для окна успеха после привязки; null — предупреждать не о чем.</summary>
    public string? PostPairingWarning { get; init; }

    /// <summary>Рекомендованный сервером вариант модели; null — сервер его не назвал.</summary>
    public string? RecommendedModelVariant { get; init; }

    /// <summary>Выбранный вариант модели; null — не выбран.</summary>
    public string? SelectedModelVariant { get; init; }

    /// <summary>Доступные варианты модели.</summary>
    public IReadOnlyList<string> AvailableVariants { get; init; } = Array.Empty<string>();

    public double DownloadProgress { get; init; }

    public bool GigaAmModelStep { get; init; }

    /// <summary>Код ошибки мастера; null — ошибки нет.</summary>
    public PairingErrorCode? FailureCode { get; init; }

    /// <summary>Текст ошибки для показа.</summary>
    public string? FailureMessage { get; init; }
}
