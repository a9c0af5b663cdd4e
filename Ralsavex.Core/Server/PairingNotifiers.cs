/*
 * Two app-wide signals about pairing. IPairingStateNotifier tells every listener (tray, main
 * window, poll worker) that the device became paired or lost its pairing. IReauthorizationNotifier
 * tells the toast listener that the server revoked the device and the user must pair again; it
 * stays "required" until a new pairing resets it.
 */
namespace Ralsavex.Core.Server;

/// <summary>Сообщает приложению, что устройство привязано или привязка потеряна.</summary>
public interface IPairingStateNotifier
{
    event EventHandler<bool>? PairingStateChanged;

    void NotifyPairingStateChanged(bool isPaired);
}

/// <summary><see cref="IPairingStateNotifier"/>, который раздаёт событие подписчикам.</summary>
public sealed class PairingStateNotifier : IPairingStateNotifier
{
    public event EventHandler<bool>? PairingStateChanged;

    public void NotifyPairingStateChanged(bool isPaired) => PairingStateChanged?.Invoke(this, isPaired);
}

/// <summary>Notifier that tells no one, for components built without one.</summary>
public sealed class NoOpPairingStateNotifier : IPairingStateNotifier
{
    public static readonly NoOpPairingStateNotifier Instance = new();

    private NoOpPairingStateNotifier()
    {
    }

    public event EventHandler<bool>? PairingStateChanged
    {
        add { }
        remove { }
    }

    public void NotifyPairingStateChanged(bool isPaired)
    {
    }
}

/// <summary>Сервер отозвал устройство: нужна повторная привязка.</summary>
public interface IReauthorizationNotifier
{
    /// <summary>Raised on every <see cref="NotifyRequired"/>; listeners throttle it themselves.</summary>
    event EventHandler? ReauthorizationRequired;

    void NotifyRequired();

    /// <summary>A new pairing succeeded: re-pairing is no longer required.</summary>

    void Reset();
}

/// <inheritdoc cref="IReauthorizationNotifier"/>
public sealed class ReauthorizationNotifier : IReauthorizationNotifier
{
    private int _required;

    public event EventHandler? ReauthorizationRequired;

    /// <summary>True from a revocation until a new pairing calls <see cref="Reset"/>.</summary>
    public bool IsRequired => Volatile.Read(ref _required) != 0;

    public void NotifyRequired()
    {
        Volatile.Write(ref _required, 1);
        ReauthorizationRequired?.Invoke(this, EventArgs.Empty);
    }

    public void Reset() => Volatile.Write(ref _required, 0);
}
