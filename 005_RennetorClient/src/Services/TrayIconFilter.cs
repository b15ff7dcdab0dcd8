using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using ManagedShell.WindowsTray;

namespace Rennetor.Client.Services
{
    internal static class TrayIconFilter
    {
        private static HashSet<string> _hidden = new(StringComparer.OrdinalIgnoreCase);
        private static bool _subscribed;

        public static void SetHidden(string raw)
        {
            _hidden = (raw ?? "")
                .Split(new[] { ',', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(s => s.Length > 0)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);
            EnsureSubscribed();
            ApplyToAll();
        }

        private static void EnsureSubscribed()
        {
            if (_subscribed) return;
            if (App.Shell?.NotificationArea?.UnpinnedIcons is not INotifyCollectionChanged coll) return;
            coll.CollectionChanged += OnIconsChanged;
            _subscribed = true;
        }

        private static void OnIconsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            if (e.NewItems == null) return;
            try
            {
                foreach (var it in e.NewItems)
                    if (it is NotifyIcon ni) ApplyHidden(ni);
            }
            catch { }
        }

        private static void ApplyToAll()
        {
            if (App.Shell?.NotificationArea?.UnpinnedIcons is not System.Collections.IEnumerable coll) return;
            try
            {
                foreach (var it in coll)
                    if (it is NotifyIcon ni) ApplyHidden(ni);
            }
            catch { }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void ApplyHidden(NotifyIcon icon) => icon.IsHidden = IsBlocked(icon);

        private static bool IsBlocked(NotifyIcon icon)
        {
            if (string.IsNullOrWhiteSpace(icon.Path)) return false;
            string fileName = Path.GetFileName(icon.Path);
            return _hidden.Contains(fileName);
        }
    }
}
