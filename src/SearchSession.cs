/*
 * Manages one site's refresh client: login and logout, single refreshes, and a randomized
 * auto-refresh loop, with all client work queued on one-slot Gate. Client calls go through Use,
 * which registers via Enter/Leave, waits for Gate, and checks that the version captured at entry
 * is unchanged before and after the call. LoginAsync, LogoutAsync, Dispose and failures bump that
 * version through InvalidateState, so results still in flight are thrown away. Changed and Message
 * handlers are never run while sync is held. Dispose defers final cleanup until the operation
 * count reaches zero, then completes WhenClosed.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;

internal sealed class SearchSession : IDisposable {
 internal string Key;
	internal string Title;
	/// <summary>
	/// Gets every Message through the subscription made in the constructor; FinishDispose removes
	/// it.
	/// </summary>
	internal readonly SessionJournal Journal = new SessionJournal();
  internal IRefreshClient Client;
 internal bool LoggedIn;
	internal AppVersionGate NetworkGate;
	internal event Action Changed;
	internal event Action<string> Message;
  /// <summary>
  /// One slot: Use holds it for the whole client call, and LoginAsync holds it for the whole login.
  /// </summary>
  internal readonly SemaphoreSlim Gate = new SemaphoreSlim(1, 1);
	private readonly object sync = new object();
	private readonly CancellationTokenSource lifetime = new CancellationTokenSource();
	private readonly Stopwatch sinceRefreshStart = new Stopwatch();
 private readonly Random random = new Random();
	private readonly TaskCompletionSource<bool> closed = new TaskCompletionSource<bool>();
	private CancellationTokenSource automatic;
	private Task automaticTask;
	private DateTime? nextRefresh;
	private int? previousSeconds;
	/// <summary>
	/// Registered in-flight callers; the auto-refresh loop holds one count for its whole life.
	/// Dispose leaves cleanup to the last Leave while this is above zero.
	/// </summary>
	private int operations;
  /// <summary>
  /// Bumped by InvalidateState; a caller that captured an older value treats its session as gone.
  /// </summary>
  private int version;
 private bool disposed;
 private bool loginPending;
	private bool cleanupStarted;

	internal SearchSession() : this("wfggw", "聊城钢管现货网") { }
 internal SearchSession(string key, string title) {
  // Only these three keys are accepted; "dqz" is the one IsPublic treats as public.
  if (key != "wfggw" && key != "myssp" && key != "dqz") throw new ArgumentException("未知站点。", "key");
	 Key = key;
	 Title = title;
	 Message += Journal.Add;
	}

internal bool VersionAllowed { get { return NetworkGate == null || NetworkGate.Allowed; } }
internal void DemandVersion() { if (NetworkGate != null) NetworkGate.Demand(); }
internal HttpMessageHandler GuardTransport(HttpMessageHandler inner) {
 if (NetworkGate != null) return new AppVersionHandler(NetworkGate, inner);
 return inner;
}
internal void AttachVersionGate(AppVersionGate gate) {
 NetworkGate = gate;
 // A blocked gate cancels auto-refresh through StopAutoRefresh.
 gate.Blocked += StopAutoRefresh;
}

internal bool IsPublic { get { return Key == "dqz"; } }
/// <summary>
/// The public site only needs a client; other sites also need a finished login.
/// </summary>
internal bool IsAvailable { get { lock (sync) return !disposed && Client != null && (IsPublic || LoggedIn) && !loginPending; } }
internal void EnablePublic(IRefreshClient client) {
 if (!IsPublic || client == null) throw new InvalidOperationException("仅公开平台可启用公开客户端。");
 // The client can be set only once and never after disposal.
 lock (sync) { if (disposed || Client != null) throw new InvalidOperationException("公开平台已初始化或关闭。"); Client = client; }
}
internal bool IsAutoRefreshing { get { lock (sync) return automatic != null; } }
internal bool IsLoggingIn { get { lock (sync) return loginPending; } }
internal bool IsLoggedIn {
get { lock (sync) return !disposed && LoggedIn && Client != null; }
}
internal DateTime? NextRefresh { get { lock (sync) return nextRefresh; } }
internal Task WhenClosed { get { return closed.Task; } }

	/// <summary>
	/// Returns the version snapshot the caller later compares against. Throws once disposed, so no
	/// new work registers during teardown.
	/// </summary>
	private int Enter() {
		lock (sync) {
			if (disposed) throw new ObjectDisposedException("SearchSession");
			operations++;
   return version;
		}
	}

	private void Leave() {
		bool complete;
		lock (sync) {
			operations--;
			complete = disposed && operations == 0;
		}
		// FinishDispose runs outside the lock, on whichever caller leaves last after Dispose.
		if (complete) FinishDispose();
	}

private static void DisposeClient(IRefreshClient client) {
 if (client == null) return;
 try { client.Dispose(); } catch { }
}

	private void Notify() {
		// A caller holding sync is re-queued to the thread pool so handlers never run under the
		// lock. Each handler is called separately so that one throwing does not skip the rest.
		if (Monitor.IsEntered(sync)) { ThreadPool.QueueUserWorkItem(delegate { Notify(); }); return; }
		Action action = Changed;
		if (action == null) return;
		foreach (Action item in action.GetInvocationList()) { try { item(); } catch { } }
	}

	private void Report(string text) {
		if (Monitor.IsEntered(sync)) { ThreadPool.QueueUserWorkItem(delegate { Report(text); }); return; }
		Action<string> action = Message;
		if (action == null) return;
		foreach (Action<string> item in action.GetInvocationList()) { try { item(text); } catch { } }
	}

	/// <summary>
	/// Callers hold sync. The auto-refresh token is only cancelled here; RunAutomatic's finally
	/// clears the automatic field.
	/// </summary>
	private void InvalidateState() {
		  LoggedIn = false;
		  version++;
		nextRefresh = null;
		if (automatic != null) automatic.Cancel();
	}

	private void ClearClient() {
		IRefreshClient old;
		lock (sync) {
			old = Client;
			Client = null;
		}
		DisposeClient(old);
	}

  internal Task<T> Use<T>(Func<IRefreshClient, Task<T>> action, CancellationToken token) {
   if (action == null) throw new ArgumentNullException("action");
   // Adapter that drops the linked token for actions that do not take one.
   return Use(delegate(IRefreshClient current, CancellationToken ignored) { return action(current); }, token);
  }
 internal async Task<T> Use<T>(Func<IRefreshClient, CancellationToken, Task<T>> action, CancellationToken token) {
  if (action == null) throw new ArgumentNullException("action");
  DemandVersion();
  int operation = Enter();
  bool entered = false;
  CancellationTokenSource operationTokens = null;
  try {
   // Cancels on the caller's token or on Dispose, plus whatever the gate's Link adds.
   operationTokens = NetworkGate == null ? CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token) : NetworkGate.Link(token, lifetime.Token);
   await Gate.WaitAsync(operationTokens.Token).ConfigureAwait(false);
   entered = true;
   DemandVersion();
   IRefreshClient current;
   lock (sync) {
    // A version mismatch means a login, logout or failure invalidated the session while this call
    // waited for the slot.
    if (disposed || operation != version || ((!LoggedIn && !IsPublic) || Client == null)) throw new InvalidOperationException("请先重新登录此站点。");
    current = Client;
   }
   operationTokens.Token.ThrowIfCancellationRequested();
   // Version and hours exceptions pass through unchanged. A parse failure stops auto-refresh but
   // keeps the login. Other failures, and cancellation that did not come from the linked tokens,
   // clear the session through FailWhileHeld. A failure after our own cancellation is reported as
   // cancellation.
   T result;
   try { result = await action(current, operationTokens.Token).ConfigureAwait(false); }
   catch (AppVersionException) { throw; }
   catch (RefreshHoursException) { throw; }
   catch (SearchResponseException) { StopAutoRefresh(); Report("搜索响应无法解析，查询不完整；保留已核验的登录及已加载结果，自动刷新已停止，不重试。请核对官网搜索权限与状态。"); throw; }
   catch (OperationCanceledException) { if (!operationTokens.IsCancellationRequested) FailWhileHeld(); throw; }
   catch { if (operationTokens.IsCancellationRequested) throw new OperationCanceledException(operationTokens.Token); FailWhileHeld(); throw; }
   operationTokens.Token.ThrowIfCancellationRequested();
   // Rechecked after the call, because the session may have been invalidated while the action ran.
   lock (sync) if (disposed || version != operation || ((!LoggedIn && !IsPublic))) throw new InvalidOperationException("会话已注销或失效，已丢弃操作结果。");
   return result;
  } finally {
			if (entered) Gate.Release();
   if (operationTokens != null) operationTokens.Dispose();
			Leave();
		}
	}

	/// <summary>
	/// Runs while the caller still holds Gate. The public site keeps its client; other sites lose
	/// login and client.
	/// </summary>
	private void FailWhileHeld() {
  if (IsPublic) { Report("公开查询失败，本站停止，不自动重试；已加载结果保留，不代表无货。"); return; }
		lock (sync) InvalidateState();
		ClearClient();
		Report("操作失败，会话已清除，自动刷新已停止；请到官网核对权限、限制和操作结果后重新登录。不会自动重试。");
		Notify();
	}

 internal async Task LoginAsync(IRefreshClient candidate, string account, string password, CancellationToken token) {
  if (candidate == null) throw new ArgumentNullException("candidate");
  // The candidate is owned by this method, so it is disposed on every early failure unless it is
  // already the live client.
  try { DemandVersion(); } catch { if (!object.ReferenceEquals(candidate, Client)) DisposeClient(candidate); throw; }
  if (IsPublic) { DisposeClient(candidate); throw new InvalidOperationException("公开平台无需登录。"); }
  bool previousLoggedIn = false;
  bool ownSlot = false;
  bool failed = false;
  int operation;
  try {
   lock (sync) {
    if (disposed) throw new ObjectDisposedException("SearchSession");
    if (object.ReferenceEquals(candidate, Client)) throw new ArgumentException("登录需要独立的新客户端。", "candidate");
    if (loginPending) throw new InvalidOperationException("登录正在进行。");
    operations++;
    loginPending = true;
    previousLoggedIn = LoggedIn;
    // Invalidating before waiting makes running Use calls discard their results and cancels
    // auto-refresh. previousLoggedIn is kept so a gate-caused failure can restore it.
    InvalidateState();
				operation = version;
   }
  } catch { if (!object.ReferenceEquals(candidate, Client)) DisposeClient(candidate); throw; }
  Notify();
  CancellationTokenSource operationTokens = null;
			try {
    operationTokens = NetworkGate == null ? CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token) : NetworkGate.Link(token, lifetime.Token);
    // No token is passed here, so cancellation is only observed once the slot is held.
    await Gate.WaitAsync();
    ownSlot = true;
    operationTokens.Token.ThrowIfCancellationRequested();
    lock (sync) if (disposed || version != operation) throw new OperationCanceledException();
				// Without a gate, the old client is dropped before logging in. With a gate, it is
				// kept until the swap so a gate failure can fall back to it.
				if (NetworkGate == null) ClearClient();
    await candidate.Login(account, password, operationTokens.Token);
    operationTokens.Token.ThrowIfCancellationRequested();
				IRefreshClient previous;
				lock (sync) {
					if (disposed || version != operation) throw new OperationCanceledException();
					previous = Client;
					Client = candidate;
			  // Nulling the local stops the finally block from disposing the now-live client.
			  candidate = null;
					LoggedIn = true;
				}
				DisposeClient(previous);
				Report("登录成功。仅建立共享会话，尚未刷新。");
			} catch (Exception ex) {
    // failed is true only when a gate exists and the error is a version block, or a cancellation
    // raised by the gate rather than by the caller or Dispose.
    failed = NetworkGate != null && (ex is AppVersionException || (operationTokens != null && operationTokens.IsCancellationRequested && !token.IsCancellationRequested && !lifetime.IsCancellationRequested));
    // A gate failure restores the earlier login if a client survived; any other failure
    // invalidates the session again.
    lock (sync) if (version == operation && !disposed) { if (failed) LoggedIn = previousLoggedIn && Client != null; else InvalidateState(); }
				throw;
			} finally {
				password = account = null;
				DisposeClient(candidate);
				bool notLoggedIn;
				lock (sync) notLoggedIn = !LoggedIn;
    // When login did not end logged in, any leftover client is released while the slot is still
    // held.
    if (ownSlot && notLoggedIn) ClearClient();
    if (ownSlot) Gate.Release();
    if (operationTokens != null) operationTokens.Dispose();
				lock (sync) loginPending = false;
				Notify();
				Leave();
			}
		}

internal async Task LogoutAsync() {
  int operation;
  bool acquired = false;
  bool cleanup = false;
  // Invalidates first, so running work discards its results and auto-refresh stops without
  // waiting.
  lock (sync) { if (disposed) return; operations++; InvalidateState(); operation = version; }
			Notify();
  try {
   await Gate.WaitAsync().ConfigureAwait(false);
   acquired = true;
   bool match;
   // Waiting for the slot lets a running call finish. The client is cleared only if no newer login
   // has bumped the version, or if disposed.
   lock (sync) match = operation == version || disposed;
   cleanup = match;
			if (cleanup) ClearClient();
  } finally { if (acquired) Gate.Release(); Leave(); }
	  Report("已注销此站点。已停止调度并清除内存会话；已保存的密码需单独清除。");
			Notify();
 }

	/// <summary>
	/// 1,860,000 ms is 31 minutes from the last refresh start. If 10 minutes have passed, this
	/// returns 1,260,000; if no refresh has started, it returns 0.
	/// </summary>
	private double CooldownMilliseconds() { lock (sync) return sinceRefreshStart.IsRunning ? Math.Max(0, 1860000 - sinceRefreshStart.Elapsed.TotalMilliseconds) : 0; }
 /// <summary>
 /// Moves the target time to RefreshHours.NextAllowed and returns the delay from now. nextRefresh
 /// is published only while an uncancelled auto-refresh loop exists.
 /// </summary>
 private double Plan(double milliseconds) {
  DateTimeOffset now = DateTimeOffset.UtcNow;
  DateTimeOffset allowed = RefreshHours.NextAllowed(now.AddMilliseconds(milliseconds));
  double delay = Math.Max(0, (allowed - now).TotalMilliseconds);
  bool notify = false;
  lock (sync) if (!disposed && automatic != null && !automatic.IsCancellationRequested) { nextRefresh = allowed.LocalDateTime; notify = true; }
  if (notify) Notify();
  return delay;
 }
 private static double UntilOpeningMilliseconds() { DateTimeOffset now = DateTimeOffset.UtcNow; return Math.Max(0, (RefreshHours.NextAllowed(now) - now).TotalMilliseconds); }

 internal async Task RefreshAsync(CancellationToken token) {
  if (IsPublic) throw new InvalidOperationException("公开平台不提供刷新功能。");
  Enter();
    CancellationTokenSource linked = null;
    // Linking lifetime makes Dispose cancel a running refresh; Enter/Leave make Dispose wait for
    // it.
    try { linked = CancellationTokenSource.CreateLinkedTokenSource(token, lifetime.Token); await RefreshCore(linked.Token).ConfigureAwait(false); }
				finally { if (linked != null) linked.Dispose(); Leave(); }
}

private async Task RefreshCore(CancellationToken token) {
 while (true) {
  token.ThrowIfCancellationRequested();
  // The wait happens outside the slot. The callback below checks again, because another refresh
  // may have started in the meantime.
  double wait = Math.Max(CooldownMilliseconds(), UntilOpeningMilliseconds());
  if (wait > 0) { wait = Plan(wait); await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(wait)), token).ConfigureAwait(false); }
  double milliseconds;
  try {
   milliseconds = await Use(async delegate(IRefreshClient current, CancellationToken operationToken) {
    double value = Math.Max(CooldownMilliseconds(), UntilOpeningMilliseconds());
    // A positive value skips the refresh; the loop waits that long and tries again.
    if (value > 0) return value;
    // The cooldown restarts under the lock before the request, so other callers see it right away.
    lock (sync) { operationToken.ThrowIfCancellationRequested(); if (disposed || !LoggedIn) throw new InvalidOperationException("会话已失效。"); sinceRefreshStart.Restart(); nextRefresh = null; }
    Task task = current.Refresh(operationToken, delegate {});
    Notify(); Report("开始一次刷新并核对结果。不会自动重发刷新请求。");
    await task.ConfigureAwait(false);
    Report("本次刷新已通过既有客户端的结果核对（仅其支持的列表范围）。");
    return 0;
   }, token).ConfigureAwait(false);
  } catch (RefreshHoursException) {
   Report("已到更新时段边界，本次变更请求未发送；等待下次允许时段，保留登录。");
   // At least 1 ms, because 0 would end the loop as if a refresh had run.
   milliseconds = Math.Max(1, UntilOpeningMilliseconds());
  }
  // 0 is returned only after a refresh completed.
  if (milliseconds <= 0) return;
  milliseconds = Plan(milliseconds);
  await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(milliseconds)), token).ConfigureAwait(false);
 }
}

	internal bool StartAutoRefresh(int min, int max) {
  DemandVersion();
  if (IsPublic) throw new InvalidOperationException("公开平台不提供刷新功能。");
			// 31 to 1440 minutes; for example, min 40 with max 35 is rejected.
			if (min < 31 || min > 1440 || max < 31 || max > 1440 || min > max) throw new ArgumentOutOfRangeException("min", "间隔须为 31 至 1440 分钟，且最小值不大于最大值。");
			var ready = new TaskCompletionSource<bool>();
			lock (sync) {
				if (disposed) throw new ObjectDisposedException("SearchSession");
				if (!LoggedIn || Client == null || loginPending) throw new InvalidOperationException("请先登录。");
				// Returns false rather than starting a second loop.
				if (automatic != null) return false;
				operations++;
				CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
				automatic = cts;
    // The loop waits on ready, which completes only after the lock is released and automatic is
    // set.
    automaticTask = Task.Run(async delegate { await ready.Task.ConfigureAwait(false); await RunAutomatic(min, max, cts).ConfigureAwait(false); });
			}
			ready.SetResult(true);
			Notify();
			return true;
	}

	private async Task RunAutomatic(int min, int max, CancellationTokenSource cts) {
		try {
			while (true) {
				int seconds;
				lock (sync) {
					// Under the lock because random and previousSeconds are shared state.
					seconds = RandomRefreshInterval.PickSeconds(min, max, previousSeconds, random);
					previousSeconds = seconds;
				}
				// For example, 1,900 seconds gives 1,900,000 ms, unless the remaining cooldown is
				// longer.
				double wait = Math.Max(seconds * 1000.0, CooldownMilliseconds());
				wait = Plan(wait);
				Report("已抽取等待 " + seconds + " 秒；首次也等待，不立即刷新。若超出北京时间08:00–20:00，计划顺延至下一次08:00；休眠后不补发遗漏轮次。");
				await Task.Delay(TimeSpan.FromMilliseconds(Math.Ceiling(wait)), cts.Token).ConfigureAwait(false);
				await RefreshAsync(cts.Token).ConfigureAwait(false);
			}
		} catch (OperationCanceledException) {
			// A cancelled cts means an intentional stop; any other cancellation means a request
			// was cancelled or timed out.
			Report(cts.IsCancellationRequested ? "自动刷新已停止。停止本身不注销登录。" : "请求取消或超时，自动刷新已停止；请核对官网后重新登录。");
		} catch (Exception) {
		 Report("自动刷新已停止，不重试。请核对官网状态和当前登录。");
		} finally {
			// Clears the fields only if they still belong to this loop's cts.
			lock (sync) if (ReferenceEquals(automatic, cts)) { automatic = null; nextRefresh = null; }
			cts.Dispose();
			Notify();
    Leave();
   }
	}

	internal void StopAutoRefresh() {
		lock (sync) {
			nextRefresh = null;
			if (automatic != null) automatic.Cancel();
		}
		Notify();
	}

 /// <summary>
 /// Returns the loop's task so callers can await the stop; returns a completed task if no loop was
 /// ever started.
 /// </summary>
 internal Task StopAutoRefreshAsync() { Task task; lock (sync) { task = automaticTask; nextRefresh = null; if (automatic != null) automatic.Cancel(); } Notify(); return task ?? Task.FromResult(0); }

	public void Dispose() {
		bool complete;
		lock (sync) {
			if (disposed) return;
			disposed = true;
			InvalidateState();
			  lifetime.Cancel();
			// Running work keeps cleanup pending until the last Leave.
			complete = operations == 0;
		}
		Notify();
		if (complete) FinishDispose();
	}

	private void FinishDispose() {
		lock (sync) {
			// cleanupStarted makes cleanup happen once, even if Dispose and the last Leave race.
			if (cleanupStarted || !disposed || operations != 0) return;
			cleanupStarted = true;
			Message -= Journal.Add;
			if (NetworkGate != null) NetworkGate.Blocked -= StopAutoRefresh;
		}
		ClearClient();
		Gate.Dispose();
		lifetime.Dispose();
		closed.TrySetResult(true);
	}
}
