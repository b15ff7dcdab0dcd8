/*
 * Command handlers for the server's admin window: applications, app categories, global settings,
 * auto-login, client theme, bookings, payment methods, permission groups and offer packages. Most
 * handlers follow the same path. They read the form-bound properties, reject blank or invalid
 * input, write through _db, then update the matching in-memory collection, reset the form and log
 * with AddLog. The selected-item properties (SelectedApp, SelectedCategory, SelectedPermGroup,
 * _selectedOfferPackage and others) choose what an edit or delete acts on, and the Can* predicates
 * enable those commands only while something is selected. When IsRunning is true, saved settings
 * and themes are also pushed to connected machines through _tcpServer without awaiting the sends.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Threading;
using System.IO;
using Rennetor.Shared.Models;
using Rennetor.Shared.Helpers;
using Rennetor.Server.Services;
using Rennetor.Shared.Constants;
using System.Windows.Forms;
using System.Text.Json;
using Application = System.Windows.Application;
using MessageBox = System.Windows.MessageBox;
using Rennetor.Server;

namespace Rennetor.Server.ViewModels
{
    // ═══════════════════════════════════════
    // VIEWMODEL
    // ═══════════════════════════════════════
    public partial class MainViewModel : INotifyPropertyChanged
    {
        // -- Apps ---------------------------------------------------

        private void AddApp(object? p)
        {
            // An app needs a name and at least one way to start it, either an executable path or a
            // launch URI; otherwise the command does nothing and shows no message.
            if (string.IsNullOrWhiteSpace(AppName)) return;
            if (string.IsNullOrWhiteSpace(AppExePath) && string.IsNullOrWhiteSpace(AppLaunchUri)) return;
            // Selected categories are flattened three ways: ids joined by commas, names joined by
            // ", ", and the first id as the primary category. For example, selecting Games (id 3)
            // and Racing (id 7) gives CategoryIds "3,7", CategoryName "Games, Racing" and
            // CategoryId 3; with none selected the name becomes "Uncategorized" and the ids string
            // is empty.
            var selCats = EditAppCategorySelections.Where(c => c.IsSelected).ToList();
            var ids = string.Join(",", selCats.Select(c => c.Category.Id));
            var names = selCats.Count == 0 ? "Uncategorized"
                : string.Join(", ", selCats.Select(c => c.Category.Name));
            var firstCatId = selCats.FirstOrDefault()?.Category.Id;
            // A sort order that fails to parse leaves sort at 0, so blank or non-numeric input
            // adds the app with order 0.
            int.TryParse(AppSortOrder, out var sort);
            var a = new ClientApp
            {
                Name = AppName,
                ExePath = AppExePath,
                AltExePaths = AppAltExePaths,
                LaunchParams = AppParams,
                Description = AppDesc,
                ImagePath = AppImagePath,
                WorkingDir = AppWorkingDir,
                LaunchUri = AppLaunchUri,
                ProcessName = AppProcessName,
                SortOrder = sort,
                IsEnabled = AppEnabled,
                AllowLeaderboard = AppAllowLeaderboard,
                DisableSecurity = AppDisableSecurity,
                AllowExclusiveFullscreen = AppAllowExclusiveFullscreen,
                SuspendShellOnLaunch = AppSuspendShellOnLaunch,
                SecurityProfileId = AppSecurityProfileObj?.Id,
                CategoryId = firstCatId,
                CategoryIds = ids,
                CategoryName = names,
                Type = NewAppType,
            };
            // The id returned by the insert is put on the object before it joins Apps, so later
            // updates and deletes from the list address the stored row.
            a.Id = _db.AddApp(a);
            Apps.Add(a);
            if (!string.IsNullOrWhiteSpace(AppLaunchUri) && string.IsNullOrWhiteSpace(AppExePath))
                AddLog($"Warning: '{a.Name}' has no Exe Path — sidebar icon and play-time tracking will not work.");
            // Clearing the selection resets the edit form for the next entry.
            SelectedApp = null;
            AddLog($"Program '{a.Name}' Added");
        }

        private void UpdateApp(object? p)
        {
            // The form's values go onto the selected app only when the name and at least one of
            // exe path or launch URI are present. The save below runs either way.
            var sel = SelectedApp;
            if (sel != null && !string.IsNullOrWhiteSpace(AppName))
            {
                if (!string.IsNullOrWhiteSpace(AppExePath) || !string.IsNullOrWhiteSpace(AppLaunchUri))
                {
                    sel.Name = AppName;
                    sel.ExePath = AppExePath;
                    sel.AltExePaths = AppAltExePaths;
                    sel.LaunchParams = AppParams;
                    sel.Description = AppDesc;
                    sel.ImagePath = AppImagePath;
                    var selCats = EditAppCategorySelections.Where(c => c.IsSelected).ToList();
                    sel.CategoryId = selCats.FirstOrDefault()?.Category.Id;
                    sel.CategoryIds = string.Join(",", selCats.Select(c => c.Category.Id));
                    sel.CategoryName = selCats.Count == 0 ? "Uncategorized"
                        : string.Join(", ", selCats.Select(c => c.Category.Name));
                    sel.WorkingDir = AppWorkingDir;
                    sel.LaunchUri = AppLaunchUri;
                    sel.ProcessName = AppProcessName;
                    sel.IsEnabled = AppEnabled;
                    sel.AllowLeaderboard = AppAllowLeaderboard;
                    sel.DisableSecurity = AppDisableSecurity;
                    sel.Type = NewAppType;
                    sel.AllowExclusiveFullscreen = AppAllowExclusiveFullscreen;
                    sel.SuspendShellOnLaunch = AppSuspendShellOnLaunch;
                    sel.SecurityProfileId = AppSecurityProfileObj?.Id;
                    // Unlike AddApp, an unparsable sort order here keeps the app's previous
                    // SortOrder instead of setting 0.
                    if (int.TryParse(AppSortOrder, out var srt)) sel.SortOrder = srt;
                    var idx = Apps.IndexOf(sel);
                    // Removing and reinserting the same object at the same index raises collection
                    // change events, so views watching Apps redraw the edited row in place.
                    if (idx >= 0) { Apps.RemoveAt(idx); Apps.Insert(idx, sel); }
                }
            }
            // Every app in Apps is written back, not only the edited one, so edits made straight
            // on list items are stored too.
            foreach (var app in Apps) _db.UpdateApp(app);
            SelectedApp = null;
            AddLog("Apps saved");
            DarkMessageBox.Show("Applications saved.", "Save", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }

        private void DeleteApp(object? p)
        {
            // The delete runs with no confirmation dialog. The name is read first so the log
            // message still has it after the app leaves the list.
            if (SelectedApp == null) return;
            var n = SelectedApp.Name;
            _db.DeleteApp(SelectedApp.Id);
            Apps.Remove(SelectedApp);
            AddLog($"Program '{n}' Removed");
        }

        /// <summary>
        /// Clearing SelectedApp is the whole form reset here, and it also disables the edit and
        /// delete commands through CanEditDelete.
        /// </summary>
        private void ClearAppForm(object? p) => SelectedApp = null;
        private bool CanEditDelete(object? p) => SelectedApp != null;

        // -- App Categories ---------------------------------------------------

        private void AddAppCategory(object? p)
        {
            if (string.IsNullOrWhiteSpace(NewCategoryName)) return;
            // At most one category may be marked as the sidebar category. HasSidebarCategory is
            // checked before anything is written.
            if (NewCategoryIsSidebar && HasSidebarCategory)
            {
                DarkMessageBox.Show("A sidebar category already exists. Only one is allowed.", "Not Allowed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                return;
            }
            // NoParentCategory is the placeholder choice meaning top level, so it maps to a null
            // parent just like no selection at all.
            var parent = SelectedParentCategory != null && SelectedParentCategory != NoParentCategory
                ? SelectedParentCategory : null;
            var cat = new AppCategory
            {
                Name = NewCategoryName.Trim(),
                ParentId = parent?.Id,
                IsActive = true,
                IsSidebar = NewCategoryIsSidebar,
            };
            cat.Id = _db.AddAppCategory(cat);
            // ParentName is filled in only on the in-memory object after the insert, so the list
            // can show the parent without a reload.
            if (parent != null) cat.ParentName = parent.Name;
            AppCategories.Add(cat);
            NewCategoryName = "";
            SelectedParentCategory = NoParentCategory;
            NewCategoryIsSidebar = false;
            // HasSidebarCategory is re-raised by hand so bindings notice a new sidebar category.
            // The three refreshes then rebuild the parent picker, the per-app category checkboxes
            // and the tree from AppCategories.
            OnChanged(nameof(HasSidebarCategory));
            RefreshParentCategoryOptions();
            RefreshEditAppCategorySelections();
            RefreshAppCategoryTree();
            AddLog($"App category '{cat.Name}' added");
        }

        private void DeleteAppCategory(object? p)
        {
            if (SelectedCategory == null) return;
            var confirm = DarkMessageBox.Show(
                $"Delete category '{SelectedCategory.Name}'?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (confirm != MessageBoxResult.Yes) return;
            // A false result from the database delete is shown as the sidebar refusal. In that
            // case the category stays in AppCategories and nothing is refreshed.
            if (!_db.DeleteAppCategory(SelectedCategory.Id))
            {
                DarkMessageBox.Show("Sidebar categories cannot be deleted.", "Not Allowed", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            AppCategories.Remove(SelectedCategory);
            RefreshParentCategoryOptions();
            RefreshEditAppCategorySelections();
            RefreshAppCategoryTree();
        }

        private void UpdateAppCategory(object? p)
        {
            // Editing works on EditingAppCategory, not on SelectedCategory, and a blank name
            // cancels the save with no message.
            if (EditingAppCategory == null || string.IsNullOrWhiteSpace(NewCategoryName)) return;
            var cat = EditingAppCategory;
            // The sidebar check leaves out the category being edited, so re-saving the current
            // sidebar category with the flag still set is allowed.
            if (NewCategoryIsSidebar && AppCategories.Any(c => c.IsSidebar && c.Id != cat.Id))
            {
                DarkMessageBox.Show("A sidebar category already exists. Only one is allowed.", "Not Allowed", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
                return;
            }
            var parent = SelectedParentCategory != null && SelectedParentCategory != NoParentCategory
                ? SelectedParentCategory : null;
            cat.Name = NewCategoryName.Trim();
            cat.ParentId = parent?.Id;
            // When the parent is cleared, ParentName becomes an empty string instead of null.
            cat.ParentName = parent?.Name ?? "";
            cat.IsSidebar = NewCategoryIsSidebar;
            // The object is changed in place before the update call, so AppCategories already
            // holds the new values and is not reloaded.
            _db.UpdateAppCategory(cat);
            NewCategoryName = "";
            EditingAppCategory = null;
            SelectedParentCategory = NoParentCategory;
            NewCategoryIsSidebar = false;
            OnChanged(nameof(HasSidebarCategory));
            RefreshParentCategoryOptions();
            RefreshEditAppCategorySelections();
            RefreshAppCategoryTree();
            AddLog($"App category '{cat.Name}' updated");
        }

        /// <summary>
        /// Save is enabled only while a category is loaded for editing. Adding new categories goes
        /// through AddAppCategory instead.
        /// </summary>
        private bool CanSaveAppCategory(object? p) => EditingAppCategory != null;

        private void ClearAppCategoryForm(object? p)
        {
            // These are the same four resets that follow a successful add or update, without
            // touching the database.
            NewCategoryName = "";
            EditingAppCategory = null;
            SelectedParentCategory = NoParentCategory;
            NewCategoryIsSidebar = false;
        }

        // -- Settings ---------------------------------------------------

        private void SaveSettings(object? p)
        {
            // Every setting is stored as a string. Booleans are written as "1" or "0", null text
            // as "", and numbers with ToString.
            _db.SetSetting("SecretHotkey", SecretHotkey);
            _db.SetSetting("AllowEmployeeFreeLogin", AllowEmpFreeLogin ? "1" : "0");
            _db.SetSetting("AutoShutdownMinutes", AutoShutdownMinutes.ToString());
            _db.SetSetting("AdminTimeoutMinutes", AdminTimeoutMinutes.ToString());
            _db.SetSetting("AutoScreenOffMinutes", AutoScreenOffMinutes.ToString());

            _db.SetSetting("ClientBookingReminder", ClientBookingReminder ? "1" : "0");
            _db.SetSetting("AllowBalanceTransfer", AllowBalanceTransfer ? "1" : "0");
            _db.SetSetting("EnableNews", EnableNews ? "1" : "0");
            _db.SetSetting("EnableLeaderboard", EnableLeaderboard ? "1" : "0");
            _db.SetSetting("DefaultLeaderboardGameId", DefaultLeaderboardGameId.ToString());
            _db.SetSetting("ClientShowTransactions", ClientShowTransactions ? "1" : "0");
            _db.SetSetting("ClientShowMilestones", ClientShowMilestones ? "1" : "0");
            _db.SetSetting("ClientShowHardwareInfo", ClientShowHardwareInfo ? "1" : "0");
            _db.SetSetting("ClientShowBookSeat", ClientShowBookSeat ? "1" : "0");
            _db.SetSetting("ClientShowGiftOffer", ClientShowGiftOffer ? "1" : "0");
            _db.SetSetting("ClientShowGameWish", ClientShowGameWish ? "1" : "0");
            _db.SetSetting("ClientShowProductOrdering", ClientShowProductOrdering ? "1" : "0");
            _db.SetSetting("ClientShowOnlineMembers", ClientShowOnlineMembers ? "1" : "0");
            _db.SetSetting("ClientShowHelpRequest", ClientShowHelpRequest ? "1" : "0");
            _db.SetSetting("HiddenTrayIcons", HiddenTrayIcons ?? "");
            _db.SetSetting("EnableSoundRemaining10m", EnableSoundRemaining10m ? "1" : "0");
            _db.SetSetting("EnableSoundMessageFromAdmin", EnableSoundMessageFromAdmin ? "1" : "0");
            _db.SetSetting("EnableSoundBooking30m", EnableSoundBooking30m ? "1" : "0");
            _db.SetSetting("EnableSoundBooking10m", EnableSoundBooking10m ? "1" : "0");
            _db.SetSetting("AllowReplyToMessages", AllowReplyToMessages ? "1" : "0");
            _db.SetSetting("EnableBroadcast", EnableBroadcast ? "1" : "0");
            _db.SetSetting("RequireRulesAcceptance", RequireRulesAcceptance ? "1" : "0");
            _db.SetSetting("ClientRulesText", ClientRulesText ?? "");
            _db.SetSetting("CenterName", CenterName ?? "");
            _db.SetSetting("ClientShowRulesButton", ClientShowRulesButton ? "1" : "0");
            // Broadcast is started or stopped right away only while the server runs, using the
            // current Port rather than the newly saved PortSetting.
            if (IsRunning)
            {
                if (EnableBroadcast) _udp.Start(Port);
                else _udp.Stop();
            }
            _db.SetSetting("BackupIntervalValue", BackupIntervalValue.ToString());
            _db.SetSetting("BackupIntervalUnit", BackupIntervalUnit);
            _db.SetSetting("BackupRetentionDays", BackupRetentionDays.ToString());
            _db.SetSetting("LanguageServer", LanguageServer);
            _db.SetSetting("LanguageAdmin", LanguageAdmin);
            _db.SetSetting("LanguageClient", LanguageClient);
            _db.SetSetting("Currency", Currency);
            _db.SetSetting("CalendarSystem", CalendarSystem);
            _db.SetSetting("ServerPort", PortSetting.ToString());
            // Tax options are saved as one TaxSettings object through their own call, separate
            // from the key-value settings above.
            _db.SaveTaxSettings(new TaxSettings
            {
                Enabled = TaxEnabled,
                SessionRate = SessionTaxRate,
                SessionMode = SessionTaxMode,
                ProductRate = ProductTaxRate,
                ProductMode = ProductTaxMode,
            });

            // Push to running services so changes take effect immediately
            if (IsRunning)
            {
                // The reminder is stopped and restarted so the new toggle applies.
                // BookingWarningMinutes is read from storage with a default of "60" and is not
                // written by this method. When reminders are off it starts with 0 minutes, and an
                // unparsable value also gives 0.
                _bookingReminder.Stop();
                int.TryParse(_db.GetSetting("BookingWarningMinutes", "60"), out var mins);
                _bookingReminder.Start(ClientBookingReminder ? mins : 0);
                // The broadcasts are fire-and-forget. The dialog below can appear before they
                // finish, and their failures are not seen by this method.
                _ = _tcpServer.BroadcastFeatureFlagsAsync();
                _ = _tcpServer.BroadcastCurrencyAsync(Currency);
                _ = _tcpServer.BroadcastLanguageToAdminsAsync(LanguageAdmin);
                _ = _tcpServer.BroadcastLanguageToClientsAsync(LanguageClient);
                _ = _tcpServer.BroadcastCalendarAsync(CalendarSystem);
                _ = _tcpServer.BroadcastSettingsAsync();
            }
            AddLog("Settings saved.");
            // Port takes effect only at server startup — tell the user proactively.
            if (PortSetting != Port)
                DarkMessageBox.Show(
                    $"Port changed to {PortSetting}. Restart the server to apply the new port.",
                    "Settings Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
            else
                DarkMessageBox.Show(
                    "Settings saved.",
                    "Save", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }

        /// <summary>
        /// Only flips whether the rules editor is shown; nothing is saved.
        /// </summary>
        private void ToggleRulesEditor(object? p) => RulesEditorOpen = !RulesEditorOpen;

        private void SaveAutoLogin(object? p)
        {
            // The trimmed username is written back to the property so the form shows what was
            // stored.
            AutoLoginUsername = AutoLoginUsername.Trim();
            _db.SetSetting("AutoLoginUsername", AutoLoginUsername);
            // The database gets the result of ProtectPassword, while the clients below get the
            // password as entered inside the JSON payload.
            _db.SetSetting("AutoLoginPassword", ProtectPassword(AutoLoginPassword));
            AddLog("Global AutoLogin settings saved");

            // A blank username still saves the settings, but no AUTOLOGIN command is sent.
            if (!string.IsNullOrWhiteSpace(AutoLoginUsername))
            {
                var json = System.Text.Json.JsonSerializer.Serialize(
                    new { username = AutoLoginUsername, password = AutoLoginPassword });
                // Only computers marked connected get the command, sent as "AUTOLOGIN::" followed
                // by JSON with username and password fields. Machines offline now receive nothing
                // from this save.
                foreach (var pc in Computers.Where(c => c.IsConnected))
                    SendCommandToDevice(pc.Number, $"AUTOLOGIN::{json}");
            }

            DarkMessageBox.Show("AutoLogin settings saved.", "Save", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }

        private void SetAccentColor(object? p)
        {
            // The two accent colours are kept distinct. If the chosen hex equals the other accent,
            // that other accent moves to the first palette entry that differs. For example, with
            // palette [A, B, C], ThemeAccentColor2 = A and A chosen here, ThemeAccentColor2
            // becomes B and ThemeAccentColor becomes A.
            var hex = (string)p!;
            if (hex == ThemeAccentColor2)
                ThemeAccentColor2 = _accentPalette.First(c => c != hex);
            ThemeAccentColor = hex;
        }

        private void SetAccentColor2(object? p)
        {
            // This mirrors SetAccentColor with the roles swapped: a clash pushes ThemeAccentColor
            // to the first other palette entry.
            var hex = (string)p!;
            if (hex == ThemeAccentColor)
                ThemeAccentColor = _accentPalette.First(c => c != hex);
            ThemeAccentColor2 = hex;
        }

        private void SaveTheme(object? p)
        {
            // If user selected a new background image, copy it to server data dir
            var bgImageRelPath = "";
            var bgImageChecksum = "";
            // A path to a missing file leaves the image name and checksum empty, so the saved
            // theme then has no background image.
            if (!string.IsNullOrWhiteSpace(ThemeImagePath) && File.Exists(ThemeImagePath))
            {
                var bgDir = Path.Combine(AppPaths.ServerData, "BackgroundImages");
                Directory.CreateDirectory(bgDir);
                // Only the file name goes into the theme config. A file with the same name already
                // in BackgroundImages is overwritten.
                bgImageRelPath = Path.GetFileName(ThemeImagePath);
                var destPath = Path.Combine(bgDir, bgImageRelPath);
                // The copy is skipped when the source is already the destination, compared
                // case-insensitively on full paths. That happens on every save after the first,
                // because ThemeImagePath is pointed at the copied file below.
                if (!Path.GetFullPath(ThemeImagePath).Equals(Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
                    File.Copy(ThemeImagePath, destPath, true);
                // The checksum is taken from the stored copy and also kept in _themeImageChecksum.
                bgImageChecksum = ComputeFileChecksum(destPath);
                _themeImageChecksum = bgImageChecksum;
                ThemeImagePath = destPath;  // store local path going forward
            }

            // Copy video if a new one was selected
            string bgVideoRelPath = "", bgVideoChecksum = "";
            // Videos follow the same copy-and-checksum steps as images, into BackgroundVideos, but
            // their checksum is not kept in a field.
            if (!string.IsNullOrWhiteSpace(ThemeVideoPath) && File.Exists(ThemeVideoPath))
            {
                var vidDir = Path.Combine(AppPaths.ServerData, "BackgroundVideos");
                Directory.CreateDirectory(vidDir);
                bgVideoRelPath = Path.GetFileName(ThemeVideoPath);
                var destPath = Path.Combine(vidDir, bgVideoRelPath);
                if (!Path.GetFullPath(ThemeVideoPath).Equals(Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
                    File.Copy(ThemeVideoPath, destPath, true);
                bgVideoChecksum = ComputeFileChecksum(destPath);
                ThemeVideoPath = destPath;
            }

            // Build the allowed-colours list from the current picker palette
            var orderedPalette = new System.Collections.Generic.List<string>(_accentPalette);

            // Most visual values come from PreviewTheme, while SessionBackground comes from
            // ThemeSessionBackground. Image and video are carried as file name plus checksum, not
            // as full paths.
            var themeConfig = new ClientThemeConfig
            {
                Background = PreviewTheme.Background,
                SessionBackground = ThemeSessionBackground,
                AccentColor = PreviewTheme.AccentColor,
                AccentColor2 = PreviewTheme.AccentColor2,
                Glow = PreviewTheme.Glow,
                PulseGlow = PreviewTheme.PulseGlow,
                Speed = PreviewTheme.Speed,
                Scanlines = PreviewTheme.Scanlines,
                ButtonFx = PreviewTheme.ButtonFx,
                TileFx = PreviewTheme.TileFx,
                ImagePath = bgImageRelPath,
                ImageChecksum = bgImageChecksum,
                VideoPath = bgVideoRelPath,
                VideoChecksum = bgVideoChecksum,
                VideoDim = PreviewTheme.VideoDim,
                AllowedAccentColors = orderedPalette,
            };

            // The whole theme is stored as one Newtonsoft JSON string under ClientTheme. The
            // colour-picker flag is a separate setting and reaches clients through the
            // feature-flag broadcast.
            _db.SetSetting("ClientTheme", Newtonsoft.Json.JsonConvert.SerializeObject(themeConfig));
            _db.SetSetting("ClientShowAccentColorPicker", ClientShowAccentColorPicker ? "1" : "0");

            // Push to running clients if server is live
            if (IsRunning)
            {
                _ = _tcpServer.BroadcastClientThemeAsync(themeConfig);
                _ = _tcpServer.BroadcastFeatureFlagsAsync();
            }

            AddLog("Client theme saved and pushed to connected clients.");
            DarkMessageBox.Show("Theme saved and applied to clients.", "Save", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }

        // -- Bookings ---------------------------------------------------

        private void CancelBooking(object? p)
        {
            if (SelectedBooking == null) return;
            // The booking is looked up again after the dialog, so a selection that changed while
            // the dialog was open would be the one cancelled.
            var result = DarkMessageBox.Show($"Cancel '{SelectedBooking.CustomerName}'?", "Accept", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (result != MessageBoxResult.Yes) return;
            // The status is set both in storage and on the object, and the booking is then removed
            // from Bookings. Its name is copied first for the log.
            _db.UpdateBookingStatus(SelectedBooking.Id, BookingStatus.Cancelled);
            SelectedBooking.Status = BookingStatus.Cancelled;
            var nm = SelectedBooking.CustomerName;
            Bookings.Remove(SelectedBooking);
            AddLog($"Booking '{nm}' Cancelled");
        }

        // -- Payment Methods ---------------------------------------------------

        private void AddPaymentMethod(object? p)
        {
            if (string.IsNullOrWhiteSpace(NewPmName)) return;
            // The form index maps onto this order, 0 for Pos and 1 for MobileTransfer. Out-of-range
            // indexes are clamped, for example 5 gives MobileTransfer and -1 gives Pos.
            var types = new[] { PaymentMethodType.Pos, PaymentMethodType.MobileTransfer };
            var pm = new PaymentMethod
            {
                Name = NewPmName.Trim(),
                Type = types[Math.Clamp(NewPmTypeIndex, 0, types.Length - 1)],
                BankAccount = string.IsNullOrWhiteSpace(NewPmBankAccount) ? null : NewPmBankAccount.Trim(),
                IsActive = NewPmIsActive,
                FullAccessOnly = NewPmFullAccessOnly,
            };
            pm.Id = _db.AddPaymentMethod(pm);
            PaymentMethods.Add(pm);
            // After an add the form returns to its defaults: active, not full-access-only, first
            // type.
            NewPmName = ""; NewPmBankAccount = ""; NewPmTypeIndex = 0; NewPmIsActive = true; NewPmFullAccessOnly = false;
            AddLog($"Payment method '{pm.Name}' added{(pm.FullAccessOnly ? " (full access only)" : "")}");
        }

        private void DeletePaymentMethod(object? p)
        {
            if (SelectedPaymentMethod == null) return;
            // Protected and system-default methods are refused before the confirmation dialog
            // appears.
            if (SelectedPaymentMethod.IsDeleteProtected || SelectedPaymentMethod.IsSystemDefault)
            {
                DarkMessageBox.Show($"'{SelectedPaymentMethod.Name}' is a required payment method and cannot be deleted.",
                    "Protected", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            var r = DarkMessageBox.Show($"Delete payment method '{SelectedPaymentMethod.Name}'?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (r != MessageBoxResult.Yes) return;
            var name = SelectedPaymentMethod.Name;
            _db.DeletePaymentMethod(SelectedPaymentMethod.Id);
            PaymentMethods.Remove(SelectedPaymentMethod);
            AddLog($"Payment method '{name}' deleted");
        }

        private void SavePaymentMethods(object? p)
        {
            // Every listed method is written back, so changes made directly on list rows are
            // stored by this one command.
            foreach (var pm in PaymentMethods)
                _db.UpdatePaymentMethod(pm);
            AddLog("Payment methods saved");
            DarkMessageBox.Show("Payment methods saved.", "Saved", MessageBoxButton.OK, MessageBoxImage.None);
        }

        // -- Admin Permissions ---------------------------------------------------

        private void AddPermGroup(object? p)
        {
            if (string.IsNullOrWhiteSpace(NewGroupName)) return;
            // The new group is selected at once, so its permissions can be edited straight after
            // it is created.
            var g = new EmployeeGroup { Name = NewGroupName.Trim() };
            g.Id = _db.AddEmployeeGroup(g);
            EmployeeGroups.Add(g);
            SelectedPermGroup = g;
            NewGroupName = "";
            AddLog($"Permission group '{g.Name}' added");
        }

        private void SavePermGroup(object? p)
        {
            if (SelectedPermGroup == null) return;
            _db.UpdateEmployeeGroup(SelectedPermGroup);
            // If the signed-in admin belongs to this group, the new permission string is applied
            // to them at once and tab visibility is recalculated.
            if (_currentEmployee?.GroupId == SelectedPermGroup.Id)
            {
                _currentEmployee.Permissions = SelectedPermGroup.Permissions;
                NotifyTabVisibility();
            }
            // Disconnect affected employees so they reconnect with updated permissions.
            _ = _tcpServer.ForceLogoutGroupMembers(SelectedPermGroup.Id);
            AddLog($"Permission group '{SelectedPermGroup.Name}' saved — Permissions='{SelectedPermGroup.Permissions}'");
            DarkMessageBox.Show("Group saved.", "Saved", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.None);
        }

        private bool CanEditGroup(object? p) => SelectedPermGroup != null;

        private void DeletePermGroup(object? p)
        {
            if (SelectedPermGroup == null) return;
            var r = DarkMessageBox.Show($"Delete group '{SelectedPermGroup.Name}'?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (r != MessageBoxResult.Yes) return;
            var g = SelectedPermGroup;   // capture before deselect
            var nm = g.Name;
            _db.DeleteEmployeeGroup(g.Id);
            EmployeeGroups.Remove(g);
            // Clear GroupId on any employee that belonged to the deleted group
            foreach (var emp in Employees.Where(e => e.GroupId == g.Id).ToList())
            { emp.GroupId = null; emp.GroupName = ""; }
            SelectedPermGroup = null;
            AddLog($"Permission group '{nm}' deleted");
        }

        private bool CanDeleteGroup(object? p) => SelectedPermGroup != null;

        // -- Offers ---------------------------------------------------

        private void AddOfferPackage(object? p)
        {
            if (string.IsNullOrWhiteSpace(NewOpName)) return;
            // Validation and parsing are done by BuildOfferPackageFromForm. Its error text is
            // shown as is and nothing is stored.
            if (!BuildOfferPackageFromForm(out var op, out var err)) { DarkMessageBox.Show(err, "Invalid", MessageBoxButton.OK, MessageBoxImage.None); return; }
            op.Id = _db.AddOfferPackage(op);
            OfferPackages.Add(op);
            ClearOfferPackageForm();
            AddLog($"Offer package '{op.Name}' added ({op.Type}, {MoneyFormatter.Format(op.Price, Currency)})");
        }

        private void SaveOfferPackage(object? p)
        {
            var op = _selectedOfferPackage;
            if (op == null) return;

            // The form is parsed into a new object first, so a validation failure leaves the
            // existing package untouched.
            if (!BuildOfferPackageFromForm(out var updated, out var err))
            {
                DarkMessageBox.Show(err, "Invalid", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            // Preserve id and runtime counters
            updated.Id = op.Id;
            updated.SoldCount = op.SoldCount;
            updated.CreatedAt = op.CreatedAt;

            // Copy fields onto the existing observed object so UI doesn't re-bind
            op.Name = updated.Name;
            op.Description = updated.Description;
            op.Type = updated.Type;
            op.AmountValue = updated.AmountValue;
            op.PercentValue = updated.PercentValue;
            op.AppliesToSessions = updated.AppliesToSessions;
            op.AppliesToProducts = updated.AppliesToProducts;
            op.CashbackBonusAppliesToSessions = updated.CashbackBonusAppliesToSessions;
            op.CashbackBonusAppliesToProducts = updated.CashbackBonusAppliesToProducts;
            op.IsStackable = updated.IsStackable;
            op.Priority = updated.Priority;
            op.MaxSoldCount = updated.MaxSoldCount;
            op.MaxDays = updated.MaxDays;
            op.MaxCoverAmount = updated.MaxCoverAmount;
            op.AllowDynamicStartDate = updated.AllowDynamicStartDate;
            op.AllowDynamicEndDate = updated.AllowDynamicEndDate;
            op.AvailableFrom = updated.AvailableFrom;
            op.AvailableTo = updated.AvailableTo;
            op.IsBirthdayOffer = updated.IsBirthdayOffer;
            op.RecurringInterval = updated.RecurringInterval;
            op.AllowPayLater = updated.AllowPayLater;
            op.Price = updated.Price;
            op.IsActive = updated.IsActive;
            op.DeviceTypeRestriction = updated.DeviceTypeRestriction;
            _db.UpdateOfferPackage(op);
            var idx = OfferPackages.IndexOf(op);
            // The remove and reinsert at the same index make views of OfferPackages redraw the
            // changed row.
            if (idx >= 0) { OfferPackages.RemoveAt(idx); OfferPackages.Insert(idx, op); }
            AddLog($"Offer package '{op.Name}' saved");
        }

        private bool CanSaveOfferPackage(object? p) => _selectedOfferPackage != null;

        private void DeleteOfferPackage(object? p)
        {
            if (_selectedOfferPackage == null) return;

            // Milestone-aware deletion: refuse while any milestone targets this card.
            var allMilestones = _db.GetMilestoneConfigs();
            var blockingMs = allMilestones.FirstOrDefault(m => m.RewardOfferPackageId == _selectedOfferPackage.Id);
            if (blockingMs != null)
            {
                DarkMessageBox.Show(
                    $"Cannot delete '{_selectedOfferPackage.Name}' — it is used as the reward for milestone '{blockingMs.Name}'.\n\n" +
                    $"Remove or reassign the milestone reward first.",
                    "Delete Blocked",
                    MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            var r = DarkMessageBox.Show($"Delete offer '{_selectedOfferPackage.Name}'?",
                "Confirm", MessageBoxButton.YesNo, MessageBoxImage.None);
            if (r != MessageBoxResult.Yes) return;

            // Separately ask about assignment fate so the admin isn't surprised by silently deleted records
            var fate = DarkMessageBox.Show(
                "Mark current assignees as 'finished' (used/consumed)?\n\n" +
                "Yes = mark finished, No = leave as-is.",
                "Mark Assignments",
                MessageBoxButton.YesNo, MessageBoxImage.None);
            // Answering No here still deletes the package; it only leaves existing member
            // assignments as they are. Marking them consumed is done before the package delete.
            if (fate == MessageBoxResult.Yes)
                _db.MarkAllMemberOffersConsumedForPackage(_selectedOfferPackage.Id);

            _db.DeleteOfferPackage(_selectedOfferPackage.Id);
            OfferPackages.Remove(_selectedOfferPackage);
            // The property setter is used for the reset so anything bound to the selection is
            // notified, after the field was used directly for the removal.
            SelectedOfferPackage = null;
            ClearOfferPackageForm();
            AddLog("Offer package deleted");
        }

        /// <summary>
        /// Delete is enabled only while a package is selected, the same rule as
        /// CanSaveOfferPackage.
        /// </summary>
        private bool CanDeleteOfferPackage(object? p) => _selectedOfferPackage != null;
    }
}
