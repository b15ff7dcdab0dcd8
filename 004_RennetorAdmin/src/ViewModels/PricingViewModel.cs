/*
 * Backs the admin screen that edits pricing profiles and daily cap rules. Selecting a profile or
 * cap copies its values into separate editor fields, the save commands build a fresh object from
 * those fields, and every server call goes through the AdminService. Lists are rebuilt only when
 * the service raises its list events, and the handlers run the rebuild on the UI dispatcher. The
 * editors track the record being edited through private nullable ids, where null means the next
 * save creates a new record.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using Rennetor.Admin.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Admin.ViewModels;

public class PricingViewModel : BaseViewModel
{
    private readonly AdminService _svc;

    private PricingProfile? _selected;
    public PricingProfile? SelectedProfile
    {
        get => _selected;
        // Selecting null leaves the editor fields as they were, because EditFromSelected returns
        // early on null.
        set { Set(ref _selected, value); EditFromSelected(); }
    }

    private DailyCapRule? _selectedCap;
    public DailyCapRule? SelectedCap
    {
        get => _selectedCap;
        set { Set(ref _selectedCap, value); EditCapFromSelected(); }
    }

    // Editor fields
    public string EditName { get => _editName; set => Set(ref _editName, value); }
    public decimal EditBaseRate                { get => _editBaseRate;                set => Set(ref _editBaseRate, value); }
    public decimal EditExtraPlayerRate         { get => _editExtraPlayerRate;         set => Set(ref _editExtraPlayerRate, value); }
    public decimal EditStartFee                { get => _editStartFee;                set => Set(ref _editStartFee, value); }
    public decimal EditMinCost                 { get => _editMinCost;                 set => Set(ref _editMinCost, value); }
    public int     EditBillingBlock            { get => _editBillingBlock;            set => Set(ref _editBillingBlock, value); }
    public int     EditGracePeriod             { get => _editGracePeriod;             set => Set(ref _editGracePeriod, value); }
    public int     EditRoundingUnit            { get => _editRoundingUnit;            set => Set(ref _editRoundingUnit, value); }
    public int     EditRoundingDirection       { get => _editRoundingDirection;       set => Set(ref _editRoundingDirection, value); }
    public decimal EditCarryInThreshold        { get => _editCarryInThreshold;        set => Set(ref _editCarryInThreshold, value); }
    public int     EditCarryInDiscount         { get => _editCarryInDiscount;         set => Set(ref _editCarryInDiscount, value); }

    /// <summary>
    /// Rules are added to and removed from this collection directly, and SaveProfileCommand copies
    /// it into the saved profile.
    /// </summary>
    public ObservableCollection<PricingTimeRule> EditTimeRules { get; } = new();

    /// <summary>
    /// This is computed from the private fields, so every method that changes them raises its
    /// change notice by hand.
    /// </summary>
    public bool IsEditing => _editId.HasValue || !string.IsNullOrEmpty(_editName);
    public string EditorTitle => _editId.HasValue ? $"Edit Profile — {_editName}" : "New Profile";

    // Daily cap editor
    public string CapEditName { get => _capEditName; set => Set(ref _capEditName, value); }
    public decimal CapEditAmount { get => _capEditAmount; set => Set(ref _capEditAmount, value); }
    public string CapEditDeviceTypeIds { get => _capEditDeviceTypeIds; set => Set(ref _capEditDeviceTypeIds, value); }
    public string CapEditorTitle => _capEditId.HasValue ? $"Edit Cap — {_capEditName}" : "New Daily Cap";

    public ObservableCollection<PricingProfile> Profiles { get; } = new();
    public ObservableCollection<DailyCapRule> DailyCaps { get; } = new();

    // Commands
    public AsyncRelayCommand RefreshCommand { get; }
    public RelayCommand NewProfileCommand { get; }
    public AsyncRelayCommand SaveProfileCommand { get; }
    public AsyncRelayCommand DeleteProfileCommand { get; }
    public RelayCommand AddTimeRuleCommand { get; }
    public RelayCommand RemoveTimeRuleCommand { get; }
    public RelayCommand NewCapCommand { get; }
    public AsyncRelayCommand SaveCapCommand { get; }
    public AsyncRelayCommand DeleteCapCommand { get; }

    public PricingViewModel(AdminService svc)
    {
        _svc = svc;

        // When Application.Current is null the update is skipped and the list stays as it was.
        _svc.PricingProfileListReceived += list =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                // The selection is remembered by Id because the incoming list holds new objects;
                // the match is set on the field rather than through SelectedProfile, so
                // EditFromSelected does not run and fields the user has not saved survive a
                // refresh. If the Id is gone, _selected keeps the old object.
                var selId = _selected?.Id;
                Profiles.Clear();
                foreach (var p in list) Profiles.Add(p);
                if (selId != null)
                {
                    var match = Profiles.FirstOrDefault(p => p.Id == selId);
                    if (match != null) { _selected = match; OnPropertyChanged(nameof(SelectedProfile)); }
                }
            });
        _svc.DailyCapRuleListReceived += list =>
            System.Windows.Application.Current?.Dispatcher.Invoke(() =>
            {
                DailyCaps.Clear();
                foreach (var c in list) DailyCaps.Add(c);
            });
        _svc.ErrorMessage   += msg => AdminToast.Show(msg, isError: true);
        _svc.SuccessMessage += msg => AdminToast.Show(msg, isError: false);

        RefreshCommand = new(async _ =>
        {
            // Awaited in turn, so the cap request is made only after the profile request finishes.
            await _svc.GetPricingProfilesAsync();
            await _svc.GetDailyCapRulesAsync();
        });

        NewProfileCommand = new(_ =>
        {
            // Clearing the id marks the editor as new, so a save goes out with Id 0 and the title
            // reads "New Profile".
            _editId = null;
            EditName = "New Profile";
            EditBaseRate = 0; EditExtraPlayerRate = 0; EditStartFee = 0; EditMinCost = 0;
            EditBillingBlock = 0; EditGracePeriod = 0; EditRoundingUnit = 0;
            EditRoundingDirection = 0; EditCarryInThreshold = 0; EditCarryInDiscount = 0;
            EditTimeRules.Clear();
            OnPropertyChanged(nameof(IsEditing));
            OnPropertyChanged(nameof(EditorTitle));
        });

        SaveProfileCommand = new(async _ =>
        {
            if (string.IsNullOrWhiteSpace(EditName))
            {
                AdminToast.Show("Profile name is required.", isError: true);
                return;
            }

            // The editor is not reset after saving, so a later save of a new profile still sends
            // Id 0.
            var profile = new PricingProfile
            {
                Id                      = _editId ?? 0,
                Name                    = EditName,
                BaseRatePerHour         = EditBaseRate,
                ExtraPlayerRatePerHour  = EditExtraPlayerRate,
                StartFee                = EditStartFee,
                MinimumTimeCost         = EditMinCost,
                BillingBlockMinutes     = EditBillingBlock,
                GracePeriodSeconds      = EditGracePeriod,
                RoundingUnit            = EditRoundingUnit,
                RoundingDirection       = (RoundingDirection)EditRoundingDirection,
                CarryInThreshold        = EditCarryInThreshold,
                CarryInDiscountPct      = EditCarryInDiscount,
                TimeRules               = new System.Collections.Generic.List<PricingTimeRule>(EditTimeRules)
            };

            await _svc.SavePricingProfileAsync(profile);
        });

        DeleteProfileCommand = new(async _ =>
        {
            // The profile to delete comes from the selection and not from the editor id, so it may
            // differ from what the editor shows.
            if (_selected == null) return;
            var confirm = DarkMessageBox.Show(
                $"Delete profile '{_selected.Name}'?\n\nDevice types using this profile will have no pricing.",
                "Delete Profile",
                MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirm != MessageBoxResult.Yes)
                return;
            await _svc.DeletePricingProfileAsync(_selected.Id);
            // With the id null and the name empty, IsEditing turns false. The other editor fields
            // keep their values.
            _editId = null;
            EditName = "";
            OnPropertyChanged(nameof(IsEditing));
        });

        AddTimeRuleCommand = new(_ =>
            EditTimeRules.Add(new PricingTimeRule
            {
                Label       = "Rule",
                DaysOfWeek  = 127,
                StartMinute = 0,
                EndMinute   = 1440,
                RatePerHour = EditBaseRate,
                SortOrder   = EditTimeRules.Count
            }));

        RemoveTimeRuleCommand = new(param =>
        {
            // The command parameter is expected to be the rule to remove, and any other value is
            // ignored.
            if (param is PricingTimeRule rule)
                EditTimeRules.Remove(rule);
        });

        NewCapCommand = new(_ =>
        {
            _capEditId = null;
            CapEditName = "Daily Cap";
            CapEditAmount = 0;
            CapEditDeviceTypeIds = "";
            OnPropertyChanged(nameof(CapEditorTitle));
        });

        SaveCapCommand = new(async _ =>
        {
            // Only the amount is checked: 0 or a negative amount stops the save, while an empty
            // name is still sent.
            if (CapEditAmount <= 0) { AdminToast.Show("Amount must be > 0.", isError: true); return; }
            var rule = new DailyCapRule
            {
                Id            = _capEditId ?? 0,
                Name          = CapEditName,
                Amount        = CapEditAmount,
                DeviceTypeIds = CapEditDeviceTypeIds
            };
            await _svc.SaveDailyCapRuleAsync(rule);
            // Clearing the id after a save means a second save with no new selection sends Id 0,
            // for example an edit of cap 5 followed by another save.
            _capEditId = null;
            OnPropertyChanged(nameof(CapEditorTitle));
        });

        DeleteCapCommand = new(async _ =>
        {
            // Deleting does not clear the cap editor, so its fields still show the deleted cap.
            if (_selectedCap == null) return;
            var confirm = DarkMessageBox.Show($"Delete cap '{_selectedCap.Name}'?",
                "Delete Cap", MessageBoxButton.YesNo);
            if (confirm != MessageBoxResult.Yes) return;
            await _svc.DeleteDailyCapRuleAsync(_selectedCap.Id);
        });
    }

    /// <summary>
    /// Fills each editor field from the selected profile so the editor matches it, and it runs
    /// every time the selection is set to a profile.
    /// </summary>
    private void EditFromSelected()
    {
        if (_selected == null) return;
        _editId                 = _selected.Id;
        EditName                = _selected.Name;
        EditBaseRate            = _selected.BaseRatePerHour;
        EditExtraPlayerRate     = _selected.ExtraPlayerRatePerHour;
        EditStartFee            = _selected.StartFee;
        EditMinCost             = _selected.MinimumTimeCost;
        EditBillingBlock        = _selected.BillingBlockMinutes;
        EditGracePeriod         = _selected.GracePeriodSeconds;
        EditRoundingUnit        = _selected.RoundingUnit;
        EditRoundingDirection   = (int)_selected.RoundingDirection;
        EditCarryInThreshold    = _selected.CarryInThreshold;
        EditCarryInDiscount     = _selected.CarryInDiscountPct;

        // The editor list is rebuilt from the profile's rules, which replaces any rules that were
        // added before and not saved.
        EditTimeRules.Clear();
        foreach (var r in _selected.TimeRules)
            EditTimeRules.Add(r);

        OnPropertyChanged(nameof(IsEditing));
        OnPropertyChanged(nameof(EditorTitle));
    }

    /// <summary>
    /// Works like EditFromSelected for caps, and setting the id makes the next SaveCapCommand
    /// update this cap.
    /// </summary>
    private void EditCapFromSelected()
    {
        if (_selectedCap == null) return;
        _capEditId           = _selectedCap.Id;
        CapEditName          = _selectedCap.Name;
        CapEditAmount        = _selectedCap.Amount;
        CapEditDeviceTypeIds = _selectedCap.DeviceTypeIds;
        OnPropertyChanged(nameof(CapEditorTitle));
    }

    private string           _editName = "";
    /// <summary>
    /// Null means the editor holds a new profile, and a value is the Id of the profile being
    /// edited.
    /// </summary>
    private int?             _editId;
    private decimal          _editBaseRate;
    private decimal          _editExtraPlayerRate;
    private decimal          _editStartFee;
    private decimal          _editMinCost;
    private int              _editBillingBlock;
    private int              _editGracePeriod;
    private int              _editRoundingUnit;
    private int              _editRoundingDirection;
    private decimal          _editCarryInThreshold;
    private int              _editCarryInDiscount;

    private string           _capEditName = "";
    /// <summary>
    /// Null means the cap editor holds a new cap, and SaveCapCommand sets this back to null after
    /// each save.
    /// </summary>
    private int?             _capEditId;
    private decimal          _capEditAmount;
    private string           _capEditDeviceTypeIds = "";
}
