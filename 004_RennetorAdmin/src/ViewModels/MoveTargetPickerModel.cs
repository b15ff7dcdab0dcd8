/*
 * Keeps a list of move targets, copied once when the model is built, and the target the user
 * picks; TryConfirm hands back that pick and reports success only when one is set.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rennetor.Admin.ViewModels;

public sealed class MoveTargetPickerModel<T> where T : class
{
    public MoveTargetPickerModel(IEnumerable<T> targets)
    {
        Targets = targets.ToList();
    }

    public IReadOnlyList<T> Targets { get; }

    public T? SelectedTarget { get; set; }

    public bool CanConfirm => SelectedTarget != null;

    public bool TryConfirm(out T? selectedTarget)
    {
        selectedTarget = SelectedTarget;
        return selectedTarget != null;
    }
}
