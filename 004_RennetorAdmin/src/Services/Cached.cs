namespace Rennetor.Admin.Services;

/// <summary>
/// Async cached value with in-flight request dedup. Data is fetched on demand and stays warm
/// until a disconnect, a refresh, or an explicit invalidate.
/// </summary>
public class Cached<T>
{
    private readonly System.Func<Task> _fetch;
    private TaskCompletionSource<bool> _pending;

    public T Data { get; private set; }
    public bool IsLoaded { get; private set; }

    public Cached(System.Func<Task> fetch) => _fetch = fetch;

    public void SetData(T data)
    {
        Data = data;
        IsLoaded = true;
        // Wakes every GetAsync waiter; data pushed with no request pending still marks the
        // cache loaded.
        _pending?.TrySetResult(true);
        _pending = null;
    }

    /// <summary>
    /// Replaces Data with what the patch makes of it. Nothing is held yet, nothing is patched.
    /// </summary>
    public void Patch(System.Func<T, T> patch)
    {
        if (Data is null) return;
        Data = patch(Data);
    }

    /// <summary>
    /// Keeps Data and any pending request, so callers already waiting still get the next
    /// result.
    /// </summary>
    public void Invalidate() => IsLoaded = false;

    // Drop the loaded value and fetch fresh data (pull-to-refresh).
    public Task<T> RefreshAsync()
    {
        Invalidate();
        return GetAsync();
    }

    public async Task<T> GetAsync()
    {
        if (IsLoaded)
            return Data;
        // Capture instance so a timeout only clears the request it started or joined.
        var mine = _pending;
        if (mine == null)
        {
            mine = new TaskCompletionSource<bool>();
            _pending = mine;
            // Only the caller that creates the pending request starts the fetch; concurrent
            // callers await the same task instead of sending duplicate requests.
            _fetch();
        }
        try
        {
            // After ten seconds this throws TimeoutException to the caller; the fetch itself
            // is not cancelled, and a late SetData still fills the cache.
            await mine.Task.WaitAsync(System.TimeSpan.FromSeconds(10));
        }
        catch (System.TimeoutException)
        {
            // A newer request may already have replaced _pending after an invalidate, so only
            // the caller's own request is cleared, letting the next call start a fresh fetch.
            if (ReferenceEquals(_pending, mine))
                _pending = null;
            throw;
        }
        return Data;
    }
}
