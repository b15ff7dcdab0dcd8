/*
 * Product group with an optional parent link. Name, ParentId and ParentName raise PropertyChanged
 * so bound views refresh, and ToString returns Name.
 */
namespace Rennetor.Shared.Models;

using System.ComponentModel;
using System.Runtime.CompilerServices;

public class ProductGroup : INotifyPropertyChanged {
    public event PropertyChangedEventHandler? PropertyChanged;
    private void Notify([CallerMemberName] string? p = null) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(p));

    public int Id { get; set; }
    private string _name = string.Empty;
    public string Name { get => _name; set { _name = value; Notify(); } }
    private int? _parentId;
    public int? ParentId { get => _parentId; set { _parentId = value; Notify(); } }
    /// <summary>
    /// Id and SortOrder are plain auto-properties, so changing them raises no notification.
    /// </summary>
    public int SortOrder { get; set; }
    private string _parentName = string.Empty;
    public string ParentName { get => _parentName; set { _parentName = value; Notify(); } }
    public override string ToString() => Name;
}
