/*
 * Reports whether the installer-bundled GigaAM model is usable. The constructor peeks at the
 * status synchronously and applies it. Only if that peek still says Checking does it start a
 * background retry loop, which then applies the final status on the UI thread. Dispose only sets a
 * flag that the loop checks; it does not stop the loop.
 */
using Ralsavex.App.Onboarding;
using Ralsavex.Core.Transcription;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;

namespace Ralsavex.App.Settings.ViewModels;

public sealed record LanguageOption(string Code, string Display)
{
	/// <summary>
	/// Returning Display lets WPF controls without a template show the readable name.
	/// </summary>
	public override string ToString() => Display;
}

public partial class ModelTabViewModel : ObservableObject, IDisposable
{
	private readonly IUiDispatcher _dispatcher;
	private readonly ILogger<ModelTabViewModel> _log;
	private int _disposed;

	/// <summary>
	/// Stays completed unless the constructor started a check, so awaiting it returns at once after
	/// a conclusive first peek.
	/// </summary>
	internal Task GigaAmCheck { get; private set; } = Task.CompletedTask;

	[ObservableProperty] private bool _gigaAmAvailable;
	[ObservableProperty] private bool _gigaAmChecking;

	internal const string GigaAmCheckingText = "Проверяю модель…";

	[ObservableProperty] private string _gigaAmStatusText = "";

	[ObservableProperty] private string _gigaAmLocation = "";

	public ModelTabViewModel(IUiDispatcher dispatcher, ILogger<ModelTabViewModel> log)
	{
		_dispatcher = dispatcher;
		_log = log;
		GigaAmModelStatus status = GigaAmModel.PeekStatus(out string? located);
		ApplyStatus(status, located);
		if (status == GigaAmModelStatus.Checking)
			GigaAmCheck = FinishCheckAsync();
	}

	#region GigaAmCheck

	private async Task FinishCheckAsync()
	{
		GigaAmModelStatus status = GigaAmModelStatus.Checking;
		string? located = null;
		try
		{
			// Runs at most three LocateAsync passes and stops early on any non-Checking status. If
			// all three passes still say Checking, that status is applied as is.
			for (int pass = 0; pass < 3 && status == GigaAmModelStatus.Checking; pass++)
			{
				await GigaAmModel.LocateAsync().ConfigureAwait(false);
				status = GigaAmModel.PeekStatus(out located);
			}
		}
		catch (Exception ex)
		{
			_log.LogWarning(ex, "GigaAM model verification failed");
			status = GigaAmModelStatus.Failed;
		}

		if (Volatile.Read(ref _disposed) != 0) return; // диалог закрыли во время проверки → не трогаем свойства
		// The flag is read again on the UI thread because Dispose can run while this call waits in
		// the dispatcher queue.
		await _dispatcher.InvokeAsync(() => { if (Volatile.Read(ref _disposed) == 0) ApplyStatus(status, located); }).ConfigureAwait(false);
	}

	public void Dispose() => Interlocked.Exchange(ref _disposed, 1);

	private void ApplyStatus(GigaAmModelStatus status, string? located)
	{
		GigaAmChecking = status == GigaAmModelStatus.Checking;
		GigaAmAvailable = status == GigaAmModelStatus.Available;
		GigaAmLocation = GigaAmAvailable ? located ?? "" : "";
		// Every status except Checking and Available reaches the last arm. There the fault
		// recorded by GigaAmModel chooses the checksum message over the not-found one.
		GigaAmStatusText = status switch
		{
			GigaAmModelStatus.Checking =>
				GigaAmCheckingText,
			GigaAmModelStatus.Available =>
				"✓ готова — встроена в установщик, скачивать не нужно",
			_ => GigaAmModel.PeekFault() == GigaAmModelFault.ChecksumMismatch
				? "Повреждена — переустановите Ralsavex"
				: "Не найдена — переустановите Ralsavex",
		};
	}

	#endregion
}
