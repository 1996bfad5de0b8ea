/*
 * Keeps one process-wide volatile flag. While it is set, every request built by
 * ApiClient.CreateRequest throws SecurityModeBlockedException before any message exists. Activate
 * and Deactivate flip the flag, mirror it in Preferences and raise StateChanged only on an actual
 * change. ClearPersistedOnLaunch resets both without raising the event.
 */
namespace PelbeTro.Service.Security;

/// <summary>
/// 安全模式拦截时抛出，供前端统一提示「网络已断开，请求未发出」。
/// 调用方原本就要处理 <see cref="HttpRequestException"/>，这里不继承它以避免
/// <see cref="ApiClient"/> 的重试策略把它当成可恢复瞬时错误。
/// </summary>
public sealed class SecurityModeBlockedException : Exception
{
	public SecurityModeBlockedException()
		: base("安全模式已开启：网络已断开，本次请求未发出。文件处理完成后会自动恢复网络。")
	{
	}
}

/// <summary>
/// 安全模式闸门：全局控制所有 Web 访问。
/// 开启后 <see cref="ApiClient.CreateRequest"/> 内置拦截，一次性覆盖
/// GET/POST/PUT/DELETE/SendRaw 等全部 HTTP 出口，新增接口天然生效，无需逐个管理。
/// 关闭后立即解除拦截。
/// 状态通过 MAUI Preferences 持久化至磁盘。
/// 典型用法：文档处理前 <see cref="Activate"/> 断网，处理完成后 <see cref="Deactivate"/> 恢复网络。
/// </summary>
public static class SecurityModeGate
{
	private const string PrefKey = "SecurityModeActive";

	private static volatile bool _active;

	/// <summary>当前是否处于安全模式（线程安全：仅 volatile 读）。</summary>
	public static bool IsActive => _active;

	/// <summary>安全模式发生变化时触发（可在此刷新界面）。</summary>
	public static event Action? StateChanged;

	/// <summary>
	/// 开启安全模式（断网）：持久化状态，所有 Web 访问将被拦截。
	/// 文件处理前调用（如 <c>RequestProcessService.SendAsync</c>）。
	/// 重复调用无副作用。
	/// </summary>
	public static void Activate()
	{
		if (_active)
			return;

		// The flag is set before persisting, so requests are blocked even if the Preferences write
		// fails.
		_active = true;
		try
		{
			Microsoft.Maui.Storage.Preferences.Set(PrefKey, true);
		}
		catch
		{
			// Preferences 不可用时仅保持内存状态，避免影响主流程。
		}
		// Handlers run synchronously on the calling thread, after the flag has already changed.
		StateChanged?.Invoke();
	}

	/// <summary>
	/// 关闭安全模式（恢复联网）：清除持久化状态并解除拦截。
	/// 文件处理完成后调用（如 <c>RequestProcessService.SendAsync</c> 的 finally 块）。
	/// 重复调用无副作用；Preferences 残留时也会在此清除，确保状态一致。
	/// </summary>
	public static void Deactivate()
	{
		if (!_active)
		{
			// 内存已是关闭态，但持久化可能残留 → 仍尝试清除以保证一致性（避免下次启动误判）。
			try
			{
				if (Microsoft.Maui.Storage.Preferences.ContainsKey(PrefKey))
					Microsoft.Maui.Storage.Preferences.Remove(PrefKey);
			}
			catch
			{
			}
			return;
		}

		// Network access resumes as soon as the flag clears, before the stored key is removed.
		_active = false;
		try
		{
			Microsoft.Maui.Storage.Preferences.Remove(PrefKey);
		}
		catch
		{
		}
		StateChanged?.Invoke();
	}

	/// <summary>
	/// 文件处理结束后恢复网络的便捷入口：仅在安全模式开启时调用 <see cref="Deactivate"/>。
	/// </summary>
	public static void DeactivateAfterProcessing()
	{
		// Returning early when inactive also skips the leftover-key cleanup that Deactivate
		// performs in that case.
		if (!_active)
			return;

		Deactivate();
	}

	/// <summary>冷启动时清理持久化的安全模式标记：界面只公开「进入」，不应恢复已结束的断网态。</summary>
	public static void ClearPersistedOnLaunch()
	{
		// No StateChanged is raised here, so existing subscribers are not told of the reset.
		_active = false;
		try
		{
			Microsoft.Maui.Storage.Preferences.Remove(PrefKey);
		}
		catch
		{
		}
	}

	/// <summary>
	/// 请求总闸：由 <see cref="ApiClient.CreateRequest"/> 在**每个**请求出口前调用，
	/// 安全模式开启时直接拒发，一次性拦截全部 Web 访问。重复调用开销极小（一个 volatile 读）。
	/// </summary>
	/// <exception cref="SecurityModeBlockedException">安全模式已开启。</exception>
	public static void EnsureNetworkAllowed()
	{
		if (_active)
			throw new SecurityModeBlockedException();
	}
}
