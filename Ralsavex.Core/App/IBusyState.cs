using System;

namespace Ralsavex.Core.App;

/// <summary>
/// Единое представление "сейчас звук занят другим режимом": запись, обработка,
/// диктовка или загрузка. Об изменениях сообщает событие Changed.
/// </summary>
public interface IBusyState
{
    /// <summary>
    /// These four flags are the members every implementation must provide; the call and upload
    /// flags below have a default of false, so older implementations keep compiling.
    /// </summary>
    bool IsRecording { get; }
    bool IsProcessing { get; }
    bool IsDictating { get; }
    bool IsDownloading { get; }

    /// <summary>Идёт звонок. По умолчанию — false.</summary>
    bool IsCallActive => false;

    /// <summary>Идёт отправка на сервер. По умолчанию — false.</summary>
    bool IsUploading => false;

    /// <summary>Изменилось состояние любого из этих флагов.</summary>
    event EventHandler? Changed;
}

/// <summary>
/// Заглушка для сборок, в которых подсистем записи и диктовки нет.
/// Просто сообщает, что всегда свободно.
/// </summary>
public sealed class IdleBusyState : IBusyState
{
    /// <summary>
    /// One shared instance; the private constructor prevents any other from being made.
    /// </summary>
    public static readonly IdleBusyState Instance = new();

#pragma warning disable CS0067 // событие никогда не возбуждается — заглушка
    /// <summary>
    /// Empty accessors store no handlers, so subscribing and unsubscribing cost nothing and nothing
    /// is ever raised.
    /// </summary>
    public event EventHandler? Changed
    {
        add { }
        remove { }
    }
#pragma warning restore CS0067

    public bool IsRecording => false;
    public bool IsProcessing => false;
    public bool IsDictating => false;
    public bool IsDownloading => false;

    private IdleBusyState() { }
}
