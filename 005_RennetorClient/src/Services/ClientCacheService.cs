using System.Collections.Generic;
using System.Threading.Tasks;
using Rennetor.Shared.Models;

namespace Rennetor.Client.Services
{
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

    /// <summary>
    /// Client-side cache for a connected session's DB-derived data, so views render instantly on revisit.
    /// Invalidated when the connection drops; never cleared by navigation.
    /// </summary>
    public class ClientCacheService
    {
        private readonly ClientService _svc;

        public Cached<List<Product>> Products { get; }
        public Cached<List<AppCategory>> AppCategories { get; }
        public Cached<List<ClientApp>> Apps { get; }

        public ClientCacheService(ClientService svc)
        {
            _svc = svc;
            Products = new Cached<List<Product>>(() => _svc.RequestProductListAsync());
            _svc.ProductListReceived += Products.SetData;

            // No request is sent here; this cache only fills when the service raises
            // AppCategoryListReceived, so GetAsync times out if none arrives.
            AppCategories = new Cached<List<AppCategory>>(() => Task.CompletedTask);
            _svc.AppCategoryListReceived += AppCategories.SetData;

            Apps = new Cached<List<ClientApp>>(() => Task.CompletedTask);
            _svc.AppListReceived += Apps.SetData;

            // A dropped connection forces every cache to fetch again on next access.
            _svc.Disconnected += InvalidateAll;
        }

        public void InvalidateAll()
        {
            Products.Invalidate();
            AppCategories.Invalidate();
            Apps.Invalidate();
        }
    }
}
