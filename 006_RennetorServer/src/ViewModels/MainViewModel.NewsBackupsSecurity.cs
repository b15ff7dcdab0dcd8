/*
 * Command handlers for the server's admin window, covering bulk offer assignment, news, backups,
 * admin device scopes, milestones, security profiles and personal-file entries. Most handlers
 * follow the same path: check the matching selected-item field or form fields, ask for
 * confirmation through DarkMessageBox, write through _db, mirror the change in the bound
 * observable collection, then call AddLog. The Can* predicates read the same selection fields, so
 * a command stays disabled until its handler has something to act on. News edits and admin device
 * scope changes are also pushed to connected clients through _tcpServer, but only while IsRunning
 * is true.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Server.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Assigns the selected package to every active member with one database call per member. A
        /// member counts as assigned only when the call returns zero or more. For example, with 10
        /// active members and 2 calls returning a negative value, the log reads "8/10".
        /// </summary>
        private void OnAssignOfferToAll(object _)
        {
            // The property pattern binds the non-null selection to a local, so the rest of the
            // method uses that one package.
            if (_selectedOfferPackage is not { } package) return;
            if (DarkMessageBox.Show($"Assign '{package.Name}' to ALL members?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            var memberIds = _db.GetActiveMemberIds();
            int count = 0;
            foreach (var id in memberIds)
                if (_db.AssignOfferToMember(id, package.Id, -1, _currentEmployee?.Id) >= 0) count++;
            AddLog($"Offer '{package.Name}' assigned to {count}/{memberIds.Count} members");
            DarkMessageBox.Show($"Assigned to {count} of {memberIds.Count} members.", "Done", MessageBoxButton.OK, MessageBoxImage.None);
        }

        /// <summary>
        /// Gates the assign command on there being a selected offer package; the handler repeats
        /// this check.
        /// </summary>
        private bool CanAssignOfferToAll(object _) => _selectedOfferPackage != null;

        private void OnUnassignOfferFromAll(object _)
        {
            if (_selectedOfferPackage is not { } package) return;
            if (DarkMessageBox.Show($"Remove '{package.Name}' from ALL members?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            // Unlike assignment, removal is one bulk call, so no per-member success count is
            // available to report.
            _db.UnassignOfferFromAllMembers(package.Id, _currentEmployee?.Id);
            AddLog($"Offer '{package.Name}' unassigned from all members");
            DarkMessageBox.Show("Offer removed from all members.", "Done", MessageBoxButton.OK, MessageBoxImage.None);
        }

        private bool CanUnassignOfferFromAll(object _) => _selectedOfferPackage != null;

        private void OnAddNews(object _)
        {
            // BuildNewsFromForm validates the form and supplies the error text; on failure nothing
            // is written or broadcast.
            if (!BuildNewsFromForm(out NewsItem item, out string error))
            {
                DarkMessageBox.Show(error, "Invalid", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The id returned by AddNews is stored before the item enters the list, so later saves
            // and deletes through the list use the database id.
            item.Id = _db.AddNews(item);
            // Inserting at index 0 puts the newest item at the top of the list.
            NewsItems.Insert(0, item);
            ClearNewsForm();
            AddLog("News '" + item.Title + "' added");
            // The broadcast task is discarded and not awaited, so its exceptions are not observed
            // here; it is skipped entirely when the server is stopped.
            if (IsRunning) _ = _tcpServer.BroadcastNewsAsync();
        }

        private void OnSaveNews(object _)
        {
            var existing = _selectedNewsItem;
            if (existing == null) return;
            // The form is built into a fresh item, and only four of its fields are copied, so the
            // existing item keeps its Id and any other fields.
            if (!BuildNewsFromForm(out NewsItem item, out string error))
            {
                DarkMessageBox.Show(error, "Invalid", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            existing.Title = item.Title;
            existing.Body = item.Body;
            existing.IsActive = item.IsActive;
            existing.ExpiresAt = item.ExpiresAt;
            _db.UpdateNews(existing);
            int idx = NewsItems.IndexOf(existing);
            // Removing and reinserting at the same index raises collection-change notifications,
            // so bound lists redraw the edited row in place. If the item is no longer in the list,
            // IndexOf returns -1 and this step is skipped.
            if (idx >= 0) { NewsItems.RemoveAt(idx); NewsItems.Insert(idx, existing); }
            AddLog("News '" + existing.Title + "' saved");
            if (IsRunning) _ = _tcpServer.BroadcastNewsAsync();
        }

        private bool CanModifyNews(object _) => _selectedNewsItem != null;

        private void OnDeleteNews(object _)
        {
            if (_selectedNewsItem == null) return;
            if (DarkMessageBox.Show($"Delete news '{_selectedNewsItem.Title}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            // The database row is deleted before the item leaves the list. The selection is then
            // cleared through its property setter, and the form is cleared after that.
            _db.DeleteNews(_selectedNewsItem.Id);
            NewsItems.Remove(_selectedNewsItem);
            SelectedNewsItem = null;
            ClearNewsForm();
            AddLog("News deleted");
            if (IsRunning) _ = _tcpServer.BroadcastNewsAsync();
        }

        private bool CanDeleteNews(object _) => _selectedNewsItem != null;

        // Flips IsActive on the news item the user clicked the toggle for (not
        // necessarily the list selection).
        private void OnToggleNews(object param)
        {
            // The item arrives as the command parameter from the clicked row, so anything else
            // passed in is ignored.
            if (param is not NewsItem item) return;
            item.IsActive = !item.IsActive;
            _db.UpdateNews(item);
            int idx = NewsItems.IndexOf(item);
            if (idx >= 0) { NewsItems.RemoveAt(idx); NewsItems.Insert(idx, item); }
            // Runs the SelectedNewsItem setter again with the same object when it is the current
            // selection, so whatever that setter refreshes picks up the new IsActive value.
            if (ReferenceEquals(SelectedNewsItem, item)) SelectedNewsItem = item;
            AddLog("News '" + item.Title + "' " + (item.IsActive ? "activated" : "deactivated"));
            if (IsRunning) _ = _tcpServer.BroadcastNewsAsync();
        }

        // ── Backup commands ───────────────────────────────────────────────
        private void OnBackupNow(object _)
        {
            // Creates a backup tagged "manual", then reloads the list. LastBackupAtDisplay gets a
            // change notification because it is a derived value with no setter call of its own
            // here.
            _backupService.RunBackup("manual");
            RefreshBackupsList();
            OnChanged(nameof(LastBackupAtDisplay));
            AddLog("Manual backup created.");
            DarkMessageBox.Show("Backup created.", "Backup", MessageBoxButton.OK, MessageBoxImage.None);
        }

        private void OnOpenBackupFolder(object _)
        {
            // UseShellExecute hands the folder path to the shell, which opens it in a file browser
            // instead of trying to run it as a program.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = BackupFolderPath,
                UseShellExecute = true
            });
        }

        private void OnCopyHardwareId(object _) => Clipboard.SetText(LicenseHardwareId);

        private void OnRestoreBackup(object _)
        {
            if (_selectedBackup == null) return;
            // Restore asks for confirmation first, then for the password, and stops at whichever
            // step the user declines.
            if (DarkMessageBox.Show($"Restore backup '{_selectedBackup.FileName}'? This will stop the server and overwrite the current database. The application must be restarted afterwards.", "Confirm Restore", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;

            // Restoring swaps in a whole database, so it's gated on the
            // signed-in employee re-approving their own password.
            var entered = DarkMessageBox.PromptPassword("Enter your password to confirm this action.", "Confirm Identity");
            // A null result means the password prompt was cancelled, so the restore ends without
            // showing an error.
            if (entered == null) return;
            // Validation fails both when no employee is signed in and when ValidateEmployee
            // returns null for the entered password.
            if (CurrentEmployee == null || _db.ValidateEmployee(CurrentEmployee.Username, entered) == null)
            {
                DarkMessageBox.Show("Incorrect password.", "Error", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // The server is stopped before the restore runs, so it is not serving while the
            // database file is replaced.
            if (IsRunning) StopServer();

            // On failure, RestoreBackup reports its reason through the out message, which is shown
            // to the user.
            if (_backupService.RestoreBackup(_selectedBackup.FileName, out string message))
                DarkMessageBox.Show("Backup restored. Please restart the application.", "Restore Complete", MessageBoxButton.OK, MessageBoxImage.None);
            else
                DarkMessageBox.Show("Restore failed: " + message, "Error", MessageBoxButton.OK, MessageBoxImage.None);
        }

        private bool CanRestoreBackup(object _) => _selectedBackup != null;

        private void OnDeleteBackup(object _)
        {
            if (_selectedBackup == null) return;
            if (DarkMessageBox.Show($"Delete backup '{_selectedBackup.FileName}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            // The file is deleted first, then the entry is removed from the list and the selection
            // is cleared through its setter.
            _backupService.DeleteBackup(_selectedBackup.FileName);
            Backups.Remove(_selectedBackup);
            SelectedBackup = null;
            AddLog("Backup deleted.");
        }

        private bool CanDeleteBackup(object _) => _selectedBackup != null;

        private void OnDeleteSelectedBackups(object param)
        {
            // The parameter is the list's multi-selection as an IList; Cast throws if any element
            // is not a BackupFileInfo, and a null or empty selection ends the command.
            var selected = (param as System.Collections.IList)?.Cast<BackupFileInfo>().ToList();
            if (selected == null || selected.Count == 0) return;
            if (DarkMessageBox.Show($"Are you sure you want to delete {selected.Count} backup file{(selected.Count == 1 ? "" : "s")}?",
                    "Confirm Delete", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;

            // The loop walks a copy, so removing entries from Backups cannot disturb the
            // enumeration even if the selection list is tied to that collection.
            foreach (var backup in selected.ToList())
            {
                _backupService.DeleteBackup(backup.FileName);
                Backups.Remove(backup);
            }
            SelectedBackup = null;
            AddLog($"Deleted {selected.Count} backup file(s).");
        }

        private void OnRefreshBackupsList(object _) => RefreshBackupsList();

        // ── Admin device commands ──────────────────────────────────────────
        private void OnSaveAdminDevicePcs(object param)
        {
            // An explicitly passed device takes priority, and the current selection is the
            // fallback.
            var device = param as AdminDevice ?? _selectedAdminDevice;
            if (device == null) return;
            var selected = AdminDeviceComputerSelections.Where(c => c.IsSelected).ToList();
            // Selecting no computers and selecting all of them both store an empty string. For
            // example, with five computers, ticking numbers 2 and 4 stores "2,4", while ticking
            // all five stores "".
            device.AllowedComputers = (selected.Count == 0 || selected.Count == AdminDeviceComputerSelections.Count)
                ? ""
                : string.Join(",", selected.Select(c => c.Number));
            _db.SaveAdminDeviceScope(device.DeviceId, device.Label, device.AllowedComputers);
            AddLog($"Admin device '{device.DeviceId}' scope saved.");
            // The running server reloads admin device scopes after the save, so the new scope
            // takes effect without a restart.
            if (IsRunning) _tcpServer.RefreshAdminDeviceScopes();
        }

        private void OnRemoveAdminDevice(object _)
        {
            if (_selectedAdminDevice == null) return;
            if (DarkMessageBox.Show($"Remove admin device '{_selectedAdminDevice.DeviceId}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            _db.DeleteAdminDevice(_selectedAdminDevice.DeviceId);
            AdminDevices.Remove(_selectedAdminDevice);
            SelectedAdminDevice = null;
            AddLog("Admin device removed.");
            if (IsRunning) _tcpServer.RefreshAdminDeviceScopes();
        }

        private bool CanRemoveAdminDevice(object _) => _selectedAdminDevice != null;

        private void OnRefreshAdminDevices(object _)
        {
            // Clears and reloads the whole list from the database instead of merging it.
            AdminDevices.Clear();
            foreach (var device in _db.GetAdminDevices())
                AdminDevices.Add(device);
        }

        // ── Milestone commands ──────────────────────────────────────────────
        private void OnAddMilestone(object _)
        {
            // A blank name makes the command do nothing, while a bad threshold or a missing
            // package shows a message. The threshold must parse as an integer greater than zero,
            // so "0" or "abc" is rejected.
            if (string.IsNullOrWhiteSpace(MsName)) return;
            if (!int.TryParse(MsThreshold, out int thr) || thr <= 0) { DarkMessageBox.Show("Enter valid threshold value.", "Invalid", MessageBoxButton.OK, MessageBoxImage.None); return; }
            if (MsRewardPackage == null) { DarkMessageBox.Show("Select a reward offer package.", "Invalid", MessageBoxButton.OK, MessageBoxImage.None); return; }

            // The ids of the ticked user groups are stored as a comma-joined string. For example,
            // groups 3 and 7 become "3,7", and no ticked groups become "".
            var selectedGroupIds = MsUserGroupSelections.Where(i => i.IsSelected).Select(i => i.Group.Id).ToList();
            var cfg = new MilestoneConfig
            {
                Name = MsName.Trim(), Description = MsDesc.Trim(), Metric = MsMetric,
                ThresholdValue = thr, RewardOfferPackageId = MsRewardPackage.Id,
                IsActive = MsActive, IsRepeatable = MsRepeatable,
                RewardOfferPackageName = MsRewardPackage.Name,
                AllowedUserGroupIds = string.Join(",", selectedGroupIds)
            };
            // The new id is assigned before the pre-award call, so that call receives a config
            // that already carries its database id.
            cfg.Id = _db.AddMilestoneConfig(cfg);
            // Members who already qualify are awarded right after the milestone is created.
            _db.PreAwardMilestoneToExistingMembers(cfg);
            // ResolveUgNames fills in the group display names before the config is added to the
            // bound list.
            ResolveUgNames(cfg);
            MilestoneConfigs.Add(cfg);
            // Resets the form and rebuilds the group checkboxes, so the next milestone starts with
            // no groups ticked.
            MsName = ""; MsDesc = ""; MsThreshold = ""; MsRewardPackage = null;
            RefreshMsUserGroupSelections();
            AddLog("Milestone '" + cfg.Name + "' added");
        }

        private void OnSaveMilestone(object param)
        {
            var existing = _selectedMilestone;
            if (existing == null) return;
            if (!int.TryParse(MsThreshold, out int thr) || thr <= 0) { DarkMessageBox.Show("Enter valid threshold value.", "Invalid", MessageBoxButton.OK, MessageBoxImage.None); return; }
            if (MsRewardPackage == null) { DarkMessageBox.Show("Select a reward offer package.", "Invalid", MessageBoxButton.OK, MessageBoxImage.None); return; }

            // Every form field is copied onto the selected config, and the group names are
            // resolved before the database update.
            existing.Name = MsName.Trim(); existing.Description = MsDesc.Trim(); existing.Metric = MsMetric;
            existing.ThresholdValue = thr; existing.RewardOfferPackageId = MsRewardPackage.Id;
            existing.IsActive = MsActive; existing.IsRepeatable = MsRepeatable;
            existing.RewardOfferPackageName = MsRewardPackage.Name;
            var selectedGroupIds = MsUserGroupSelections.Where(i => i.IsSelected).Select(i => i.Group.Id).ToList();
            existing.AllowedUserGroupIds = string.Join(",", selectedGroupIds);
            ResolveUgNames(existing);
            _db.UpdateMilestoneConfig(existing);
            int idx = MilestoneConfigs.IndexOf(existing);
            if (idx >= 0) { MilestoneConfigs.RemoveAt(idx); MilestoneConfigs.Insert(idx, existing); }
            AddLog("Milestone '" + existing.Name + "' saved");
        }

        private bool CanModifyMilestone(object _) => _selectedMilestone != null;

        private void OnDeleteMilestone(object _)
        {
            if (_selectedMilestone == null) return;
            if (DarkMessageBox.Show($"Delete milestone '{_selectedMilestone.Name}'?", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            // The config is deleted from the database before it leaves the list. The selection is
            // then cleared through the SelectedMilestoneConfig setter.
            _db.DeleteMilestoneConfig(_selectedMilestone.Id);
            MilestoneConfigs.Remove(_selectedMilestone);
            SelectedMilestoneConfig = null;
            AddLog("Milestone deleted");
        }

        private bool CanDeleteMilestone(object _) => _selectedMilestone != null;

        private void OnAddSecurityProfile(object _)
        {
            if (string.IsNullOrWhiteSpace(NewSecurityProfileName)) return;
            // A new profile starts with the default built-in kill set and an empty custom list;
            // its other settings keep the SecurityProfile defaults.
            var profile = new SecurityProfile
            {
                Name = NewSecurityProfileName.Trim(),
                BuiltInKills = SecurityProfile.DefaultBuiltInKills(),
                CustomKills = new List<string>()
            };
            // The return value of SaveSecurityProfile is used as the new profile's id; the later
            // save call in this file ignores that return value.
            profile.Id = _db.SaveSecurityProfile(profile);
            SecurityProfiles.Add(profile);
            // SecurityProfilesWithNone is derived from SecurityProfiles, so it needs an explicit
            // change notification after every add, edit or removal.
            OnChanged(nameof(SecurityProfilesWithNone));
            SelectedSecurityProfile = profile;
            NewSecurityProfileName = "";
            AddLog("Security profile '" + profile.Name + "' created");
        }

        private void OnSaveSecurityProfile(object _)
        {
            var sp = _selectedSecProfile;
            if (sp == null || string.IsNullOrWhiteSpace(EditSpName)) return;

            sp.Name = EditSpName.Trim();
            // Copy the flag toggles back onto the profile.
            sp.CAD_DisableTaskManager = SpCAD_DisableTaskManager;
            sp.CAD_DisableChangePassword = SpCAD_DisableChangePassword;
            sp.CAD_DisableLock = SpCAD_DisableLock;
            sp.CAD_NoWinKeys = SpCAD_NoWinKeys;
            sp.CAD_NoLogoff = SpCAD_NoLogoff;
            sp.CAD_HideFastUserSwitch = SpCAD_HideFastUserSwitch;
            sp.CAD_HideNetworkUI = SpCAD_HideNetworkUI;
            sp.CAD_BlockAccessibility = SpCAD_BlockAccessibility;
            sp.DisableAutorun = SpDisableAutorun;
            sp.DisableRunDialog = SpDisableRunDialog;
            sp.BlockFileDialogs = SpBlockFileDialogs;
            sp.ClearCookiesOnLogout = SpClearCookiesOnLogout;
            // Built-in kills are rebuilt as a name-to-enabled map; ToDictionary throws if two
            // entries share a name.
            sp.BuiltInKills = SpBuiltInKills.ToDictionary(k => k.Name, k => k.IsEnabled);
            // Entries that are blank or whitespace are dropped from all three lists before saving,
            // and the remaining names are stored as entered.
            sp.CustomKills = SpCustomKills.Select(k => k.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            sp.WebsiteBlockList = SpWebsiteBlockList.Select(k => k.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();
            sp.LogoutAllowedApps = SpLogoutAllowedApps.Select(k => k.Name).Where(n => !string.IsNullOrWhiteSpace(n)).ToList();

            _db.SaveSecurityProfile(sp);
            int idx = SecurityProfiles.IndexOf(sp);
            if (idx >= 0) { SecurityProfiles.RemoveAt(idx); SecurityProfiles.Insert(idx, sp); }
            // This writes the backing field directly, so the SelectedSecurityProfile setter does
            // not run at this point.
            _selectedSecProfile = sp;
            OnChanged(nameof(SecurityProfilesWithNone));

            // Device types that use this profile get the new name in memory, and each one's
            // profile is then pushed through _tcpServer by device type number. The pushes are not
            // awaited.
            var assignedTypes = DeviceTypeDefinitions.Where(d => d.SecurityProfileId == sp.Id).ToList();
            foreach (var dt in assignedTypes)
                dt.SecurityProfileName = sp.Name;
            foreach (var dt in assignedTypes)
                _ = _tcpServer.PushSecurityProfileForDeviceTypeAsync(dt.DeviceTypeInt);

            AddLog("Security profile '" + sp.Name + "' saved");
            DarkMessageBox.Show("Security profile saved.", "Saved", MessageBoxButton.OK, MessageBoxImage.None);
        }

        private bool CanModifySecurityProfile(object _) => _selectedSecProfile != null;

        private void OnDeleteSecurityProfile(object _)
        {
            // The default profile cannot be deleted; CanDeleteSecurityProfile applies the same
            // rule, so the command is disabled for it.
            if (_selectedSecProfile == null || _selectedSecProfile.IsDefault) return;
            if (DarkMessageBox.Show($"Delete profile '{_selectedSecProfile.Name}'?\nDevice types using it will revert to all-on defaults.", "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None) != MessageBoxResult.Yes) return;
            // Device types holding this profile's id are set to no profile in memory before the
            // profile row is deleted.
            foreach (var dt in DeviceTypeDefinitions.Where(d => d.SecurityProfileId == _selectedSecProfile.Id))
                dt.SecurityProfileId = null;
            _db.DeleteSecurityProfile(_selectedSecProfile.Id);
            SecurityProfiles.Remove(_selectedSecProfile);
            OnChanged(nameof(SecurityProfilesWithNone));
            SelectedSecurityProfile = null;
            AddLog("Security profile deleted");
        }

        private bool CanDeleteSecurityProfile(object _) =>
            _selectedSecProfile != null && !_selectedSecProfile.IsDefault;

        private void OnAddCustomKill(object _)
        {
            // Custom kills, website blocks and logout-allowed apps only change the edit lists
            // here, and reach the profile only when OnSaveSecurityProfile copies them back.
            if (string.IsNullOrWhiteSpace(NewCustomKillName)) return;
            SpCustomKills.Add(new SecKillEntry { Name = NewCustomKillName.Trim() });
            NewCustomKillName = "";
        }

        private void OnRemoveCustomKill(object _)
        {
            if (_selectedCustomKill != null) SpCustomKills.Remove(_selectedCustomKill);
        }

        private bool CanRemoveCustomKill(object _) => _selectedCustomKill != null;

        private void OnAddWebsiteBlock(object _)
        {
            if (string.IsNullOrWhiteSpace(NewWebsiteBlock)) return;
            // Website entries are trimmed and lowercased, so "Example.COM " is stored as
            // "example.com"; the other list entries are only trimmed.
            SpWebsiteBlockList.Add(new SecKillEntry { Name = NewWebsiteBlock.Trim().ToLowerInvariant() });
            NewWebsiteBlock = "";
        }

        private void OnRemoveWebsiteBlock(object _)
        {
            if (_selectedWebsiteBlock != null) SpWebsiteBlockList.Remove(_selectedWebsiteBlock);
        }

        private bool CanRemoveWebsiteBlock(object _) => _selectedWebsiteBlock != null;

        private void OnAddLogoutAllowedApp(object _)
        {
            if (string.IsNullOrWhiteSpace(NewLogoutAllowedApp)) return;
            SpLogoutAllowedApps.Add(new SecKillEntry { Name = NewLogoutAllowedApp.Trim() });
            NewLogoutAllowedApp = "";
        }

        private void OnRemoveLogoutAllowedApp(object _)
        {
            if (_selectedLogoutAllowedApp != null) SpLogoutAllowedApps.Remove(_selectedLogoutAllowedApp);
        }

        private bool CanRemoveLogoutAllowedApp(object _) => _selectedLogoutAllowedApp != null;


        /// <summary>
        /// Adds a new Personal Files entry, or — when <paramref name="cfg"/>
        /// already has an Id (an existing entry being edited) — updates that
        /// entry in place. Returns the saved entry, or null when nothing
        /// was saved (a duplicate name or an error).
        /// </summary>
        private PersonalFileConfig? UpsertPersonalFile(PersonalFileConfig cfg)
        {
            try
            {
                // An Id of 0 means a new entry. A non-zero Id that is not found in PersonalFiles
                // also falls through to the add branch, which then gets a new id from the
                // database.
                var existing = cfg.Id != 0
                    ? PersonalFiles.FirstOrDefault(p => p.Id == cfg.Id)
                    : null;

                if (existing != null)
                {
                    // Rename must not collide with a *different* entry.
                    if (PersonalFiles.Any(p => p.Id != existing.Id &&
                                               p.Name.Equals(cfg.Name, StringComparison.OrdinalIgnoreCase)))
                    {
                        DarkMessageBox.Show($"An entry named '{cfg.Name}' already exists.",
                            "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.None);
                        return null;
                    }

                    // Every editable field is copied onto the object already in the list, so
                    // bindings to that object see the changes without it being replaced.
                    existing.Name = cfg.Name;
                    existing.IsActive = cfg.IsActive;
                    existing.Type = cfg.Type;
                    existing.Directory = cfg.Directory;
                    existing.IncludeFiles = cfg.IncludeFiles;
                    existing.ExcludeFiles = cfg.ExcludeFiles;
                    existing.IncludeSubfolders = cfg.IncludeSubfolders;
                    existing.DeleteLocalAtLogout = cfg.DeleteLocalAtLogout;
                    existing.KeyPath = cfg.KeyPath;
                    existing.ValueName = cfg.ValueName;
                    existing.MaxSizeMb = cfg.MaxSizeMb;
                    existing.GuestDefaultPath = cfg.GuestDefaultPath;
                    existing.SyncEverything = cfg.SyncEverything;
                    existing.IncludeFolders = cfg.IncludeFolders;

                    _db.UpdatePersonalFileConfig(existing);
                    // The guest default cache is rebuilt after each update and each add, so it
                    // reflects the saved settings.
                    _tcpServer.BuildGuestDefaultCache(existing);
                    AddLog($"Personal Files entry '{existing.Name}' updated");
                    return existing;
                }

                // New entry.
                if (PersonalFiles.Any(p => p.Name.Equals(cfg.Name, StringComparison.OrdinalIgnoreCase)))
                {
                    DarkMessageBox.Show($"An entry named '{cfg.Name}' already exists.",
                        "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.None);
                    return null;
                }

                // The database id is assigned before the entry enters the list and becomes the
                // selection.
                cfg.Id = _db.AddPersonalFileConfig(cfg);
                PersonalFiles.Add(cfg);
                SelectedPersonalFile = cfg;
                _tcpServer.BuildGuestDefaultCache(cfg);
                AddLog($"Personal Files entry '{cfg.Name}' added");
                return cfg;
            }
            catch (Exception ex)
            {
                // Any exception thrown while saving is shown to the user, and the method returns
                // null, the same result as a duplicate name.
                DarkMessageBox.Show("Could not save this entry: " + ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None);
                return null;
            }
        }
    }
}
