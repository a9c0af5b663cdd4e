/*
 * Picks a microphone for dictation, tracks push-to-talk and long dictation sessions as a state
 * machine, and builds the dictation toasts. Microphone choice reads endpoint properties into
 * metadata, then applies a pure rule in Choose that avoids a non-low-energy Bluetooth input when a
 * wired one exists. DictationModeMachine turns key events into start, stop or discard actions;
 * callers act on the returned action. The templates turn delivery and recognition outcomes into
 * localized notification text.
 */
using System.Threading.Channels;
using Ralsavex.Core.Notifications;
using Ralsavex.Core.Transcription;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Microsoft.Extensions.Logging;
using Ralsavex.Core.Models;
namespace Ralsavex.Core.Dictation;
/// <summary>
/// Carries the capture source alongside a separate disposable device, the chosen device id and an
/// optional hint about which microphone was picked.
/// </summary>
internal readonly record struct DictationCaptureParts(IWaveIn Capture, IDisposable Device, string DeviceId, bool IsBluetooth=false, string? SelectionHint=null);
public sealed record DictationCaptureFailure(int ClipId, DictationCaptureFailureKind Kind, Exception Error);
internal static class DictationMicrophoneSelection
{
    /// <summary>
    /// Keeps the requested device, with no hint, unless it is Bluetooth and not low energy.
    /// Otherwise it takes another wired input, preferring built-in ones and then the lowest id by
    /// ordinal order. For example, with wired "b" built-in and wired "a" not built-in, "b" wins. If
    /// no such input exists, it keeps the request with a warning hint.
    /// </summary>
    internal static DictationMicrophoneChoice Choose(DictationMicrophoneMetadata requested, IEnumerable<DictationMicrophoneMetadata> active)
    {
        if(!requested.Bluetooth || requested.LowEnergy)return new(requested.Id,null);
        var alternate=active.Where(x=>x.Id!=requested.Id&&x.Wired).OrderByDescending(x=>x.BuiltIn).ThenBy(x=>x.Id,StringComparer.Ordinal).FirstOrDefault();
        return alternate is null?new(requested.Id,"Диктовка использует Bluetooth-микрофон: другого входа нет. Во время записи качество звука в гарнитуре может снизиться."):new(alternate.Id,"Для диктовки выбран встроенный или проводной микрофон, чтобы звук в Bluetooth-гарнитуре не переключался в режим звонка.");
    }
    internal static MMDevice Resolve(MMDeviceEnumerator enumerator,MMDevice requested,out string? hint)
    {
        var metadata=Read(requested);
        if(!metadata.Bluetooth||metadata.LowEnergy){hint=null;return requested;}
        // Candidates are copied into metadata and every enumerated device is disposed in the
        // finally block, so no enumerated MMDevice outlives this method.
        MMDevice[] active=[.. enumerator.EnumerateAudioEndPoints(DataFlow.Capture,DeviceState.Active)];
        List<DictationMicrophoneMetadata> candidates=[];try{foreach(var device in active)candidates.Add(Read(device));}finally{foreach(var device in active)device.Dispose();}
        var choice=Choose(metadata,candidates);hint=choice.Hint;
        if(choice.Id==requested.ID)return requested;
        MMDevice alternate;
        try{alternate=enumerator.GetDevice(choice.Id);}
        catch{hint="Диктовка использует Bluetooth-микрофон: другой вход сейчас недоступен. Качество звука в гарнитуре может снизиться.";return requested;}
        // On a successful swap, the requested device is disposed and the caller owns only the
        // returned one. If the lookup fails, the requested device is returned instead with a
        // replaced hint.
        requested.Dispose();return alternate;
    }
    private static DictationMicrophoneMetadata Read(MMDevice device)
    {
        // Any property that is missing or throws reads as null, so one unreadable property never
        // stops the metadata read.
        object? read(Guid set,int id){try{return device.Properties[new PropertyKey(set,id)]?.Value;}catch{return null;}}
        var enumeratorName=read(new Guid("A45C254E-DF1C-4EFD-8020-67D146A850E0"),24) as string;
        var formFactor=read(new Guid("1DA5D803-D492-4EDD-8C23-E0C0FFEE7F0E"),0);
        var formatBytes=read(new Guid("F19F064D-082C-4E27-BC73-6882A1BB8E4C"),0) as byte[];
        return new(device.ID,enumeratorName,formFactor is uint formFactorValue?formFactorValue:null,SampleRateFromFormat(formatBytes));
    }
    /// <summary>
    /// Reads a little-endian uint at offset 4 of a buffer of at least 18 bytes. Only values from
    /// 8000 to 384000 are kept. A value of 48000 gives 48000, while 4000, a short buffer or null
    /// gives 0.
    /// </summary>
    internal static int SampleRateFromFormat(byte[]? format)=>format is {Length:>=18}&&BitConverter.ToUInt32(format,4) is >=8000 and <=384000 and var rate?checked((int)rate):0;
}
/// <summary>
/// A single instance holds the current mode, so calls are expected in key-event order. Not-holding
/// states ignore keys that do not apply and return None.
/// </summary>
public sealed class DictationModeMachine
{
    public static readonly TimeSpan LongSessionLimit=TimeSpan.FromHours(2);
    private enum State { Idle, Holding, Long, StoppingLong }
    private State _state=State.Idle;private DateTime _longStartedAt;
    public bool IsLong=>_state==State.Long;
    public bool IsHolding=>_state==State.Holding;
    public bool ConsumesEscape=>_state==State.Long;
    public DictationAction RightAltDown()=>_state switch
    {
        State.Idle=>Enter(State.Holding,DictationAction.StartClip),
        State.Long=>Enter(State.StoppingLong,DictationAction.StopClip),
        _=>DictationAction.None
    };
    public DictationAction RightAltUp()=>_state switch
    {
        State.Holding=>Enter(State.Idle,DictationAction.StopClip),
        State.StoppingLong=>Enter(State.Idle,DictationAction.None),
        _=>DictationAction.None
    };
    /// <summary>
    /// Only valid mid-hold: the clip keeps recording and only the mode becomes Long, starting the
    /// session clock.
    /// </summary>
    public DictationAction Combo(DateTime nowUtc)
    {
        if(_state!=State.Holding)return DictationAction.None;
        _state=State.Long;_longStartedAt=nowUtc;return DictationAction.None;
    }
    public DictationAction Cancel()=>_state switch
    {
        State.Holding=>Enter(State.Idle,DictationAction.DiscardClip),
        State.StoppingLong=>Enter(State.Idle,DictationAction.None),
        _=>DictationAction.None
    };
    public DictationAction Escape()
    {
        // Escape discards from every non-idle state, including StoppingLong, although only Long
        // reports ConsumesEscape.
        if(_state==State.Idle)return DictationAction.None;
        _state=State.Idle;return DictationAction.DiscardClip;
    }
    public bool ShouldRollOver(DateTime nowUtc,bool rightAltPhysicallyDown)
    {
        switch(_state)
        {
            // A hold whose key is no longer physically down drops to Idle, so a missed key-up
            // cannot keep recording.
            case State.Holding: if(rightAltPhysicallyDown)return true;_state=State.Idle;return false;
            // For example, a session started at 10:00 still rolls over at 11:59, but at 12:00 it
            // ends and returns to Idle.
            case State.Long: if(nowUtc-_longStartedAt<LongSessionLimit)return true;_state=State.Idle;return false;
            default: return false;
        }
    }
    public DictationAction Reset()
    {
        // StoppingLong yields None because its clip was already stopped on key-down.
        var wasCapturing=_state is State.Holding or State.Long;_state=State.Idle;
        return wasCapturing?DictationAction.StopClip:DictationAction.None;
    }
    private DictationAction Enter(State state,DictationAction action)
    {
        _state=state;
        return action;
    }
}
internal static class DictationNotificationTemplates
{
    internal static string DeliveryReason(DictationDeliveryReason reason)=>reason switch
    {
        DictationDeliveryReason.TargetChanged=>"Фокус окна изменился или не подтверждён.",
        DictationDeliveryReason.InputNotAllowed=>"Windows не разрешает автоматический ввод в это окно.",
        DictationDeliveryReason.RemoteApplication=>"Для удалённого окна используется копирование.",
        DictationDeliveryReason.ModifiersHeld=>"Не все клавиши-модификаторы отпущены.",
        DictationDeliveryReason.ApplicationCopyOnly=>"Для этого редактора или терминала используется копирование.",
        DictationDeliveryReason.ClipboardUnavailable=>"Не удалось записать текст в буфер обмена.",
        DictationDeliveryReason.InputRejected=>"Windows не приняла автоматическую вставку.",
        _=>"Автоматическая вставка не выполнена."
    };
    /// <summary>
    /// The title and the second sentence depend on whether the text was copied. The ticks in Cause
    /// make each delivery toast's cause distinct.
    /// </summary>
    public static ToastMessage Delivery(bool copied,DictationDeliveryReason reason,bool historyStored,bool sourceSaved=true)=>new(copied?"Диктовка в буфере":"Ralsavex — диктовка не вставлена",DeliveryReason(reason)+" "+(copied?"Текст скопирован. Вставьте его командой вставки этого приложения. Прежнее содержимое буфера заменено.":(historyStored?"Текст доступен в истории диктовок. ":"")+(sourceSaved?"Голосовая запись сохранена для повторного распознавания.":"Голосовая запись недоступна.")),"dictation"){Topic="dictation",Cause="dictation:delivery:"+DateTime.UtcNow.Ticks,Urgency=NotificationUrgency.Immediate};
    public static InteractiveToastMessage RecognitionFailed(string path,Exception? error=null,bool timeout=false)
    {
        // Checks run in order, so the timeout flag or a TimeoutException wins. Other I/O errors,
        // such as a missing file, fall to the IOException message.
        var detail=timeout||error is TimeoutException?"Распознавание не завершилось в отведённое время.":error is ModelNotAvailableException?"Модель распознавания недоступна. Проверьте её загрузку.":error is DllNotFoundException or BadImageFormatException or HardwareIncompatibleException?"Не удалось запустить модуль распознавания на этом компьютере.":error is UnauthorizedAccessException?"Нет доступа к файлу диктовки.":error is IOException?"Не удалось прочитать или подготовить файл диктовки.":"Не удалось распознать диктовку.";
        // File existence is checked when the toast is built. Cause uses the file name without
        // extension, so failures for the same clip share one cause.
        return new("Ralsavex — диктовка",detail+(File.Exists(path)?" Голосовой клип сохранён.":" Голосовой клип недоступен."),[new("Открыть","open-dictation-folder",null)],"open-dictation-folder","dictation-failed",null){Topic="dictation-failed",Cause="dictation-failed:"+Path.GetFileNameWithoutExtension(path),Urgency=NotificationUrgency.Immediate,Silent=true};
    }
}
