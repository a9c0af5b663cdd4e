/*
 * Stores the pairing method per server in the settings store and raises Changed when a server
 * response changes the resolved method. The persisted source keys MAX and Telegram flags, MAX bot
 * links and Telegram bot names by a normalized server URL. It reads these back for the current
 * server and passes them to PairingMethodPolicy. Every write goes through
 * ISettingsStore.QueueUpdate as a copy of the settings record. A fixed source keeps the same state
 * in memory only. PairingOptions carries the polling settings of the Pairing section.
 */
using System;
using System.Collections.Generic;
using Ralsavex.Core.App;
using Ralsavex.Core.Storage;

namespace Ralsavex.Core.Onboarding;

/// <summary>Текущий способ привязки устройства и запомненные по серверам сведения о ботах.</summary>
public interface IPairingMethodSource
{
    PairingMethod Current { get; }

    /// <summary>Адрес текущего сервера; по нему хранятся флаги способа привязки.</summary>
    string CurrentServerUrl { get; }

    /// <summary>Флаг Telegram-привязки из ответа сервера: null убирает запомненный флаг для этого сервера.
    /// Событие — только при реальном изменении метода.</summary>
    void Remember(bool? telegramPairingEnabled, string serverUrl);

    event EventHandler<PairingMethod>? Changed;

    /// <summary>Имя бота, запомненное для текущего сервера. null — не запомнено.</summary>
    string? KnownBotUsername => null;

    /// <summary>Запомнить имя бота для сервера (после нормализации); пустое имя игнорируется.</summary>
    void RememberBotUsername(string botUsername, string serverUrl)
    {
    }

    /// <summary>Прямая ссылка на бота MAX, запомненная для текущего сервера; null — не запомнено.</summary>
    string? KnownMaxBotLink => null;

    /// <summary>Флаг MAX-привязки и ссылка на бота из ответа сервера; null убирает запомненное значение
    /// для этого сервера.</summary>
    void RememberMax(bool? maxPairingEnabled, string? maxBotLink, string serverUrl)
    {
    }
}

/// <inheritdoc cref="IPairingMethodSource"/>
public sealed class PairingMethodSource : IPairingMethodSource
{
    private readonly ISettingsStore _settings;
    private readonly BuildProfile _profile;

    public PairingMethodSource(ISettingsStore settings) : this(settings, AppConstants.Profile) { }

    internal PairingMethodSource(ISettingsStore settings, BuildProfile profile)
    {
        _settings = settings;
        _profile = profile;
    }

    // Сравнение «до/после» и постановка обновления в очередь выполняются под одной блокировкой.
    private readonly object _gate = new();

    public event EventHandler<PairingMethod>? Changed;

    public PairingMethod Current
    {
        get
        {
            // Both flags are looked up under the normalized key of the current URL. A missing map
            // or key gives null, and Resolve then treats that server as having no flag.
            var key = Key(CurrentServerUrl);
            var settings = _settings.Current;
            bool? telegram = settings.TelegramPairingByServer is { } telegramMap &&
                             telegramMap.TryGetValue(key, out var telegramFlag)
                ? telegramFlag
                : null;
            bool? max = settings.MaxPairingByServer is { } maxMap &&
                        maxMap.TryGetValue(key, out var maxFlag)
                ? maxFlag
                : null;
            // The wizard and the settings remember only the MAX flag, so only it decides; a
            // Telegram flag stays cached for builds that pair through the Telegram bot.
            return telegram is null ? PairingMethodPolicy.Resolve(max) : PairingMethodPolicy.Resolve(telegram, _profile.IsCustomServerBuild, max);
        }
    }

    public void Remember(bool? telegramPairingEnabled, string serverUrl)
    {
        PairingMethod before, after;
        lock (_gate)
        {
            before = Current;
            var key = Key(serverUrl);
            _settings.QueueUpdate(s =>
            {
                // The dictionary is copied rather than edited, so the record passed in stays
                // unchanged. The copy compares keys ignoring case.
                var rememberedStates = new Dictionary<string, bool>(
                    s.TelegramPairingByServer ?? new Dictionary<string, bool>(), StringComparer.OrdinalIgnoreCase);
                if (telegramPairingEnabled is { } enabled)
                {
                    // The same record s is returned when the flag is already stored or when the
                    // key to remove is absent, so the settings stay untouched. For example,
                    // storing true over an existing true for the same key changes nothing.
                    if (rememberedStates.TryGetValue(key, out var existing) && existing == enabled) return s;
                    rememberedStates[key] = enabled;
                }
                else if (!rememberedStates.Remove(key))
                {
                    return s;
                }
                return s with { TelegramPairingByServer = rememberedStates };
            });
            after = Current;
        }
        // Changed is raised after the lock is released, so handlers run without holding _gate.
        if (after != before) Changed?.Invoke(this, after);
    }

    public void RememberMax(bool? maxPairingEnabled, string? maxBotLink, string serverUrl)
    {
        PairingMethod before, after;
        lock (_gate)
        {
            before = Current;
            var key = Key(serverUrl);
            // The link is trimmed once before the update is queued. A null link removes the stored
            // link for this server, in the same way that a null flag removes the stored MAX flag.
            var link = maxBotLink?.Trim();
            _settings.QueueUpdate(s =>
            {
                var methods = WithEntry(
                    s.MaxPairingByServer, key, maxPairingEnabled.HasValue, maxPairingEnabled.GetValueOrDefault());
                // The flag and the link are updated independently. WithEntry returns null for a
                // map that would not change, and only changed maps replace the old ones. If
                // neither map changed, the same record is returned.
                var links = WithEntry(s.MaxBotLinkByServer, key, link != null, link ?? "");
                if (methods == null && links == null) return s;
                return s with
                {
                    MaxPairingByServer = methods ?? s.MaxPairingByServer,
                    MaxBotLinkByServer = links ?? s.MaxBotLinkByServer,
                };
            });
            after = Current;
        }
        if (after != before) Changed?.Invoke(this, after);
    }

    public string? KnownMaxBotLink
    {
        get
        {
            var map = _settings.Current.MaxBotLinkByServer;
            return map != null && map.TryGetValue(Key(CurrentServerUrl), out var link) ? link : null;
        }
    }

    /// <summary>
    /// Returns a case-insensitive copy of map with key set to value (present) or removed (not
    /// present), or null when that would change nothing. With map {"a": true}, setting "a" to true
    /// gives null, removing "b" gives null, and setting "a" to false gives a new map {"a": false}.
    /// </summary>
    private static Dictionary<string, T>? WithEntry<T>(
        IReadOnlyDictionary<string, T>? map, string key, bool present, T value)
    {
        var result = new Dictionary<string, T>(
            map ?? new Dictionary<string, T>(), StringComparer.OrdinalIgnoreCase);
        if (present)
        {
            if (result.TryGetValue(key, out var existing) &&
                EqualityComparer<T>.Default.Equals(existing, value))
                return null;
            result[key] = value;
        }
        else if (!result.Remove(key))
        {
            return null;
        }
        return result;
    }

    public string CurrentServerUrl
    {
        get
        {
            var settings = _settings.Current;
            // When the build profile pins the server, the stored URL goes through
            // ResolveServerUrl, so keys follow the resolved address rather than the raw setting.
            return _profile.PinsServerUrl ? _profile.ResolveServerUrl(settings.ServerUrl) : settings.ServerUrl;
        }
    }

    public string? KnownBotUsername
    {
        get
        {
            var map = _settings.Current.TelegramBotByServer;
            return map != null && map.TryGetValue(Key(CurrentServerUrl), out var name) && !string.IsNullOrEmpty(name)
                ? name
                : null;
        }
    }

    public void RememberBotUsername(string botUsername, string serverUrl)
    {
        // The name is normalized first, and an empty result is dropped without touching settings.
        // Unlike Remember, this update takes no lock and raises no event, because it does not
        // affect the method.
        var bot = BotUsernameSanitizer.NormalizeOrFallback(botUsername, "");
        if (bot.Length == 0) return;
        var key = Key(serverUrl);
        _settings.QueueUpdate(s =>
        {
            var map = s.TelegramBotByServer;
            if (map != null && map.TryGetValue(key, out var existing) && existing == bot) return s;
            var updated = new Dictionary<string, string>(
                s.TelegramBotByServer ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase)
            { [key] = bot };
            return s with { TelegramBotByServer = updated };
        });
    }

    /// <summary>
    /// Trims spaces and strips every trailing slash, so " host// " and "host" map to the same key;
    /// a null URL becomes the empty key.
    /// </summary>
    private static string Key(string? url) => (url ?? "").Trim().TrimEnd('/');
}

/// <summary>
/// Источник с заданным при создании способом привязки; флаги сервера меняют его только в памяти.
/// </summary>
public sealed class FixedPairingMethodSource : IPairingMethodSource
{
    private PairingMethod _withoutMax;   // Telegram или AdminCode
    private bool _max;

    public FixedPairingMethodSource(PairingMethod method, string? maxBotLink = null)
    {
        // Example: new FixedPairingMethodSource(PairingMethod.Max) sets _max to true and
        // _withoutMax to Telegram. A later RememberMax(false, …) makes Current Telegram and raises
        // Changed.
        _max = method == PairingMethod.Max;
        _withoutMax = _max ? PairingMethod.Telegram : method;
        KnownMaxBotLink = maxBotLink;
    }

    public PairingMethod Current => _max ? PairingMethod.Max : _withoutMax;

    // Без привязки к серверу.
    public string CurrentServerUrl => "";

    public string? KnownMaxBotLink { get; private set; }

    public void Remember(bool? telegramPairingEnabled, string serverUrl)
    {
        var before = Current;
        // A null flag keeps the current choice, so Notify raises nothing. serverUrl is ignored
        // because this source is not keyed by server.
        if (telegramPairingEnabled is { } flag) _withoutMax = flag ? PairingMethod.Telegram : PairingMethod.AdminCode;
        Notify(before);
    }

    public void RememberMax(bool? maxPairingEnabled, string? maxBotLink, string serverUrl)
    {
        // A null MAX flag returns before anything changes and keeps both the flag and the link.
        // Otherwise the link is replaced, even by null.
        if (maxPairingEnabled is not { } flag) return;
        var before = Current;
        _max = flag;
        KnownMaxBotLink = maxBotLink?.Trim();
        Notify(before);
    }

    private void Notify(PairingMethod before)
    {
        var current = Current;
        if (current != before) Changed?.Invoke(this, current);
    }

    public event EventHandler<PairingMethod>? Changed;
}

/// <summary>Конфигурация фонового опроса привязки (секция Pairing).</summary>
public sealed class PairingOptions
{
    public const string SectionName = "Pairing";

    public TimeSpan PollInterval { get; set; } = TimeSpan.FromSeconds(5);

    /// <summary>Сколько раз опрашивать сервер.</summary>
    public int MaxPollAttempts { get; set; } = 17_280;   // ≈ 24 часа при интервале в 5 секунд

    /// <summary>Имя бота до прихода флагов сервера.</summary>
    public string FallbackBotUsername { get; set; } = "ralsavex_bot";

    public string Platform { get; set; } = "windows";

    /// <summary>Сколько ждать одобрения заявки, секунд.</summary>
    public int PairingTimeoutSeconds { get; set; } = 86_400;

    /// <summary>Первый интервал опроса результата и интервал после ответа «ещё ждём», секунд.</summary>
    public int PollInitialSeconds { get; set; } = 2;

    /// <summary>Предел интервала опроса, который удваивается после каждой ошибки, секунд.</summary>
    public int PollMaxSeconds { get; set; } = 30;

    /// <summary>Заменять идентификатор установки, если неизвестно, дошёл ли запрос до сервера.</summary>
    public bool ReplaceInstallIdAfterRequestLoss { get; set; } = true;
}
