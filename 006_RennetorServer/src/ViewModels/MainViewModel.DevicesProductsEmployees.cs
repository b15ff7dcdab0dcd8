/*
 * Command handlers for the server's device, product, product-category, employee and user-group
 * screens, forming one part of the main view model. Each handler reads the bound input properties,
 * checks them, writes through `_db`, then updates the matching observable collection and logs the
 * action with `AddLog`. Device changes also go to `_tcpServer`, in a fixed order: database write,
 * rate sync from pricing profiles, server refresh, then a broadcast of the computer list to
 * clients. The `Can*` methods are command predicates that gate these actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using Rennetor.Server.Data;
using Rennetor.Server.Services;
using Rennetor.Shared.Models;

namespace Rennetor.Server.ViewModels
{
    public partial class MainViewModel : INotifyPropertyChanged
    {
        /// <summary>
        /// Stops early on a blank name, on the license device cap (for example `MaxDevices` 5 with
        /// 5 devices already listed), or on a case-insensitive clash with the trimmed name. With no
        /// current license, the cap is not checked.
        /// </summary>
        private void AddDevice(object? p)
        {
            if (string.IsNullOrWhiteSpace(NewDeviceName)) return;

            // License device limit check
            if (_license.CurrentLicense != null && Computers.Count >= _license.CurrentLicense.MaxDevices)
            {
                DarkMessageBox.Show(
                    $"Your license allows up to {_license.CurrentLicense.MaxDevices} device(s). Remove a device or upgrade your license to add more.",
                    "Device Limit Reached", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // Prevent duplicate device names
            if (Computers.Any(c => string.Equals(c.Name, (NewDeviceName ?? "").Trim(), StringComparison.OrdinalIgnoreCase)))
            {
                // The clash test compares the trimmed input against each stored name as it is, so
                // "Xbox " typed in matches an existing "xbox".
                DarkMessageBox.Show(
                    $"A device named '{(NewDeviceName ?? "").Trim()}' already exists.",
                    "Duplicate Name", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // An index outside the definitions list falls back to PlayStation5.
            var typeDef = DeviceTypeDefinitions.ElementAtOrDefault(NewDeviceTypeIndex);
            var deviceType = typeDef != null ? (Rennetor.Shared.Models.DeviceType)typeDef.DeviceTypeInt : Rennetor.Shared.Models.DeviceType.PlayStation5;
            var rate = 0m; // Rate now comes from pricing profiles

            try
            {
                // The row is inserted with a zero rate, then the rate sync runs at once so the
                // stored rate follows the pricing profiles before the server and clients are
                // refreshed below.
                int newId = _db.AddComputer(NewDeviceNumber, NewDeviceName.Trim(), deviceType, rate);
                _db.SyncComputerRatesFromPricingProfiles();
                var _computer = new Computer
                {
                    Id = newId,
                    Number = NewDeviceNumber,
                    Name = NewDeviceName.Trim(),
                    DeviceTypeName = GetDeviceTypeName(deviceType),
                    DeviceType = deviceType,
                    RatePerHour = rate,
                    Status = ComputerStatus.Free
                };
                // Sorting runs before `SaveDeviceOrder`, so the order it writes already places the
                // new device by number.
                Computers.Add(_computer);
                SortComputersByNumber();
                SaveDeviceOrder();
                // The TCP server's list receives the same `Computer` instance that the UI
                // collection holds.
                _tcpServer.AddComputerToInternalList(_computer);
                _tcpServer.RefreshComputerRates();
                RefreshComputerRates();
                // The broadcast task is discarded and not awaited, so a failure inside it does not
                // reach the catch block below.
                _ = _tcpServer.BroadcastComputerListAsync();
                AddLog($"Device '{NewDeviceName.Trim()}' Added");
                // The form is cleared only after every step succeeds, and the next device number
                // is then recomputed for the following add.
                NewDeviceName = "";
                RefreshNextDeviceNumber();
            }
            catch (Exception ex)
            {
                // Steps that finished before the exception stay done. For example, if
                // `AddComputer` succeeded and a later call threw, the database row remains.
                DarkMessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Asks for confirmation. The database deletes by `Id`, while the TCP server's list removes
        /// by `Number`, so both values are read from the selection.
        /// </summary>
        private void RemoveDevice(object? p)
        {
            if (SelectedDevice == null) return;
            if (DarkMessageBox.Show($"Delete '{SelectedDevice.Name}'?", "Accept", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            // Name and number are read before the item leaves the collection, so the TCP removal
            // and the log use the values of the deleted device.
            var deviceName = SelectedDevice.Name;
            var deviceNumber = SelectedDevice.Number;
            _db.DeleteComputer(SelectedDevice.Id);
            Computers.Remove(SelectedDevice);
            SaveDeviceOrder();
            _tcpServer.RemoveComputerFromInternalList(deviceNumber);
            _ = _tcpServer.BroadcastComputerListAsync();
            AddLog($"Device '{deviceName}' Deleted");
        }

        /// <summary>
        /// The remove command stays disabled while the selected device is in use.
        /// </summary>
        private bool CanRemoveDevice(object? p) => SelectedDevice != null && !SelectedDevice.IsInUse;

        /// <summary>
        /// Two checks run before anything is written: duplicate device numbers, then devices whose
        /// number and name would give the same guest username. Guest accounts are renamed before
        /// device rows are updated, because the rename needs the old names still stored in the
        /// database.
        /// </summary>
        private void SaveDevices(object? p)
        {
            // Pre-validate device IDs and names
            var duplicateIds = Computers.GroupBy(c => c.Number).Where(g => g.Count() > 1).Select(g => g.Key.ToString()).ToList();
            if (duplicateIds.Any())
            {
                DarkMessageBox.Show($"Duplicate device IDs: {string.Join(", ", duplicateIds)}. Fix before saving.",
                    "Duplicate IDs", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            // Device identity drives the guest account, so two devices sharing
            // a name would also share one account.
            var duplicateNames = Computers
                .Where(c => !string.IsNullOrWhiteSpace(c.Name))
                .GroupBy(c => Rennetor.Shared.Helpers.GuestIdentity.UsernameFor(c.Number, c.Name), StringComparer.OrdinalIgnoreCase) // case-insensitive
                .Where(g => g.Count() > 1)
                .Select(g => string.Join(" / ", g.Select(c => c.Name.Trim()).Distinct()))
                .ToList();
            if (duplicateNames.Any())
            {
                DarkMessageBox.Show(
                    $"These devices would share one guest account: {string.Join(", ", duplicateNames)}. " +
                    "Give them distinct names before saving.",
                    "Duplicate Device Names", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }

            try
            {
                // Snapshot current DB names to detect renamed devices
                var dbComputers = _db.GetComputers();

                // A guest account that cannot be renamed is reported rather than guessed at.
                var renameFailures = new List<string>();
                foreach (var c in Computers)
                {
                    // Devices with no stored row, and devices whose name is unchanged, need no
                    // account rename.
                    var old = dbComputers.FirstOrDefault(x => x.Id == c.Id);
                    if (old == null || old.Name == c.Name) continue;

                    var oldUser = Rennetor.Shared.Helpers.GuestIdentity.UsernameFor(c.Number, old.Name);
                    var newUser = Rennetor.Shared.Helpers.GuestIdentity.UsernameFor(c.Number, c.Name);
                    // A rename that leaves the derived username the same does not touch the
                    // account.
                    if (oldUser == newUser) continue;

                    // With a blank name, the full name falls back to the number padded to two
                    // digits. Number 7 gives "Guest PC-07", and 123 stays "Guest PC-123".
                    var fullName = string.IsNullOrWhiteSpace(c.Name) ? $"Guest PC-{c.Number:D2}" : $"Guest {c.Name}";
                    // A `false` result is collected rather than thrown, so the save goes on and
                    // the failure is reported at the end.
                    if (!_db.RenameGuestMember(oldUser, newUser, fullName))
                        renameFailures.Add($"{c.Name} ({newUser})");
                }

                // Every device row is written, including those whose guest rename failed.
                foreach (var c in Computers)
                    _db.UpdateComputer(c);

                // Resync rates from pricing profiles, then refresh TCP snapshot + clients.
                _db.SyncComputerRatesFromPricingProfiles();
                _tcpServer.RefreshComputerRates();
                RefreshComputerRates();

                // Update device type name in display
                foreach (var c in Computers)
                    c.DeviceTypeName = GetDeviceTypeName(c.DeviceType);

                // Refresh device types + HasClient flags
                var deviceTypes = Computers
                    .Select(c => (
                        number: c.Number,
                        type:   c.DeviceType,
                        hasClient: DeviceTypeDefinitions.FirstOrDefault(d => d.DeviceTypeInt == (int)c.DeviceType)?.HasClient ?? true))
                    .ToList();
                // The server receives (number, type, hasClient) tuples keyed by device number.
                _tcpServer.RefreshComputerDeviceTypes(deviceTypes);

                // Refresh disabled states
                var disabledStates = Computers
                    .Select(c => (number: c.Number, isDisabled: c.IsDisabled))
                    .ToList();
                _tcpServer.RefreshComputerDisabledStates(disabledStates);

                // Preserve runtime state that isn't stored in DB
                var snapshot = _tcpServer.GetComputerSnapshot();
                // Connection state, status and rate are copied back from the server snapshot by
                // number, with the rate taken after the server's rate refresh. A UI device with no
                // snapshot entry keeps its current values.
                foreach (var ui in Computers)
                {
                    var existing = snapshot.FirstOrDefault(s => s.Number == ui.Number);
                    if (existing != null)
                    {
                        ui.IsConnected = existing.IsConnected;
                        ui.Status = existing.Status;
                        ui.RatePerHour = existing.RatePerHour;
                    }
                }
                // The broadcast follows the snapshot copy, and the re-sort comes last so any
                // number edits reorder the list.
                _ = _tcpServer.BroadcastComputerListAsync();
                SortComputersByNumber();
                AddLog("Devices Saved");
                // When any guest rename failed, the list of failures is shown in place of the
                // plain "Saved" message.
                if (renameFailures.Any())
                    DarkMessageBox.Show(
                        "Devices saved, but the guest account could not be renamed for: " + string.Join(", ", renameFailures)
                        + ".\n\nThat name is already held by a real member account. The device keeps its previous guest account, so no balance or history was affected.",
                        "Guest Account Not Renamed", MessageBoxButton.OK, MessageBoxImage.None);
                else
                    DarkMessageBox.Show("Saved", "Save");
            }
            catch (Exception ex)
            {
                // Writes finished before the exception are kept; nothing is rolled back here.
                DarkMessageBox.Show(ex.Message, "Save Failed", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        /// <summary>
        /// Saving is blocked only when the currently selected device is in use. Other in-use
        /// devices do not block it.
        /// </summary>
        private bool CanSaveDevices(object? p) => SelectedDevice == null || !SelectedDevice.IsInUse;

        // Products
        private void AddProduct(object? p)
        {
            // Nothing is added for a blank name.
            if (string.IsNullOrWhiteSpace(NewProductName)) return;
            // A failed parse leaves the value at 0. For example, a price of "abc" is stored as 0,
            // and parsing follows the current culture.
            decimal.TryParse(NewProductPrice, out decimal price);
            int.TryParse(NewProductStock, out int stock);
            decimal.TryParse(NewProductCostPrice, out decimal cost);
            // A group `Id` of 0 means uncategorized and becomes `null`. With no group selected,
            // `null != 0` holds and the value is `null` as well. A group with `Id` 4 gives
            // `GroupId` 4 and `CategoryIds` "4".
            int? groupId = NewProductGroup?.Id != 0 ? NewProductGroup?.Id : null;
            var product = new Product
            {
                Name = NewProductName,
                Price = price,
                CostPrice = cost,
                GroupId = groupId,
                CategoryName = groupId.HasValue ? (NewProductGroup?.Name ?? "") : "Uncategorized",
                CategoryIds = groupId.HasValue ? groupId.ToString()! : "",
                Stock = stock,
                TrackStock = NewTrackStock,
                IsActive = NewProductActive
            };
            // The database `Id` is assigned before the product joins the collection, so later
            // saves and deletes address the right row.
            product.Id = _db.AddProduct(product);
            Products.Add(product);
            // The form resets to its defaults: empty fields, stock tracking on, active, and the
            // uncategorized group.
            NewProductName = NewProductPrice = NewProductCostPrice = NewProductStock = "";
            NewTrackStock = true;
            NewProductActive = true;
            NewProductGroup = _uncategorizedGroup;
            AddLog($"Product '{product.Name}' Added");
        }

        /// <summary>
        /// Deletes from the database first, then from the collection. The name is read beforehand
        /// for the log.
        /// </summary>
        private void RemoveProduct(object? p)
        {
            if (_selectedProduct == null) return;
            var productName = _selectedProduct.Name;
            _db.DeleteProduct(_selectedProduct.Id);
            Products.Remove(_selectedProduct);
            AddLog($"Product '{productName}' Removed");
        }

        /// <summary>
        /// Every product in the collection is written, whether or not it changed.
        /// </summary>
        private void SaveProducts(object? p)
        {
            foreach (var pr in Products)
            {
                _db.UpdateProduct(pr);
            }
            AddLog("Products Saved");
            DarkMessageBox.Show("Saved", "Save");
        }

        private void AddProductGroup(object? p)
        {
            // Nothing is added for a blank category name.
            if (string.IsNullOrWhiteSpace(NewProductGroupName)) return;

            // A missing parent selection gives a top-level category with a `null` `ParentId`.
            // Every new group starts with a `SortOrder` of 0.
            var group = new ProductGroup
            {
                Name = NewProductGroupName.Trim(),
                ParentId = SelectedParentProductGroup?.Id,
                SortOrder = 0
            };
            
            // Set parent name for display
            if (SelectedParentProductGroup != null)
            {
                group.ParentName = SelectedParentProductGroup.Name;
            }

            // The `Id` comes from the insert. The list is then re-sorted and the tree rebuilt so
            // the new category appears under its parent.
            group.Id = _db.AddProductGroup(group);
            ProductGroups.Add(group);
            NewProductGroupName = "";
            SelectedParentProductGroup = null;
            ReSortProductGroups();
            RefreshProductCategoryTree();
            AddLog($"Product category '{group.Name}' added");
        }

        /// <summary>
        /// Changes the `EditingProductGroup` object in place, so the collection already shows the
        /// new values before the database write. Clearing the parent stores a `null` `ParentId` and
        /// an empty `ParentName`.
        /// </summary>
        private void EditProductGroup(object? p)
        {
            if (EditingProductGroup == null || string.IsNullOrWhiteSpace(NewProductGroupName)) return;

            var group = EditingProductGroup;
            group.Name = NewProductGroupName.Trim();
            group.ParentId = SelectedParentProductGroup?.Id;
            group.ParentName = SelectedParentProductGroup?.Name ?? "";

            _db.UpdateProductGroup(group);
            // The form and edit state are cleared the same way `CancelEditProductGroup` clears
            // them.
            NewProductGroupName = "";
            EditingProductGroup = null;
            SelectedParentProductGroup = null;
            ReSortProductGroups();
            RefreshProductCategoryTree();
            AddLog($"Product category '{group.Name}' updated");
        }

        private bool CanEditProductGroup(object? p) => EditingProductGroup != null;

        /// <summary>
        /// Leaves the category as it was and only clears the form and edit state.
        /// </summary>
        private void CancelEditProductGroup(object? p)
        {
            NewProductGroupName = "";
            EditingProductGroup = null;
            SelectedParentProductGroup = null;
        }

        /// <summary>
        /// Refuses while the database counts any products in the category, and otherwise deletes
        /// only after confirmation.
        /// </summary>
        private void RemoveProductGroup(object? p)
        {
            if (SelectedProductGroup == null) return;

            int inUse = _db.CountProductsInGroup(SelectedProductGroup.Id);
            if (inUse > 0)
            {
                DarkMessageBox.Show(
                    $"Cannot delete '{SelectedProductGroup.Name}' — {inUse} active product(s) are assigned to it.\n\nReassign those products first.",
                    "Category In Use", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DarkMessageBox.Show($"Delete product category '{SelectedProductGroup.Name}'?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;

            _db.DeleteProductGroup(SelectedProductGroup.Id);
            // The name is read before the object leaves the collection, for the log.
            var name = SelectedProductGroup.Name;
            ProductGroups.Remove(SelectedProductGroup);
            RefreshProductCategoryTree();
            AddLog($"Product category '{name}' deleted");
        }

        // Employees
        private void AddEmployee(object? p)
        {
            // The full-access rule is checked here as well as in `CanAddEmployee`. Username,
            // password and name are all required.
            if (_currentEmployee?.IsFullAccess != true)
            {
                DarkMessageBox.Show("Only Full Access employees can add new employees.", "Permission Denied", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            if (string.IsNullOrWhiteSpace(EmpUsername) || string.IsNullOrWhiteSpace(EmpPassword) || string.IsNullOrWhiteSpace(EmpName)) return;
            // A blank or unparseable void limit is stored as -1.
            decimal maxVoidSession = decimal.TryParse(EmpMaxVoidSession, out var s) ? s : -1;
            decimal maxVoidProduct = decimal.TryParse(EmpMaxVoidProduct, out var vp) ? vp : -1;
            var emp = new Employee
            {
                Username = EmpUsername, Name = EmpName, Phone = EmpPhone,
                IsActive = true, IsFullAccess = EmpFull,
                MaxVoidableSessionAmount = maxVoidSession,
                MaxVoidableProductAmount = maxVoidProduct
            };
            try
            {
                // The password is passed to `AddEmployee` separately and is not set on the
                // `Employee` object.
                emp.Id = _db.AddEmployee(emp, EmpPassword);
                Employees.Add(emp);
                // The form is cleared only on success, so a failed insert keeps the typed values.
                EmpUsername = EmpPassword = EmpName = EmpPhone = EmpMaxVoidSession = EmpMaxVoidProduct = "";
                AddLog($"Employee '{emp.Username}' Added");
            }
            catch (Exception ex)
            {
                DarkMessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.None);
            }
        }

        private bool CanAddEmployee(object? p) => _currentEmployee?.IsFullAccess == true;

        /// <summary>
        /// Asks for confirmation, then deletes by `Id` and removes the employee from the list.
        /// </summary>
        private void RemoveEmployee(object? p)
        {
            if (SelectedEmployee == null) return;
            if (DarkMessageBox.Show($"Delete Employee '{SelectedEmployee.Name}'?", "Accept", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _db.DeleteEmployee(SelectedEmployee.Id);
            Employees.Remove(SelectedEmployee);
        }

        private void SaveEmployees(object? p)
        {
            // A save is refused if it would leave no employee with full access in the list.
            if (!Employees.Any(e => e.IsFullAccess))
            {
                DarkMessageBox.Show("At least one employee must have Full Access.", "Cannot Save", MessageBoxButton.OK, MessageBoxImage.None);
                return;
            }
            // Only the rows the permission editor's rule lets the signed-in employee edit are written.
            foreach (var emp in Employees.Where(CanEditEmployee))
            {
                _db.UpdateEmployee(emp);
            }

            // Refresh current employee's cached permissions if they were updated
            var updated = _currentEmployee != null
                ? Employees.FirstOrDefault(e => e.Id == _currentEmployee.Id)
                : null;
            // The signed-in employee's cached access flag and permissions take the saved values,
            // and `NotifyTabVisibility` then updates the visible tabs.
            if (updated != null)
            {
                _currentEmployee!.IsFullAccess = updated.IsFullAccess;
                _currentEmployee!.Permissions = updated.Permissions;
                NotifyTabVisibility();
            }

            AddLog("Employees Saved");
            DarkMessageBox.Show("Saved", "Save");
        }

        /// <summary>
        /// Changing your own password first checks the current one by hashing the entry and
        /// comparing it with the cached hash. Other employees' passwords, which `CanChangePassword`
        /// allows only for full-access users, skip this check.
        /// </summary>
        private void ChangePassword(object? p)
        {
            if (p is not Employee emp) return;

            if (emp.Id == _currentEmployee?.Id)
            {
                var current = DarkMessageBox.PromptPassword("Enter your current password:", "Change Password");
                if (string.IsNullOrWhiteSpace(current)) return;
                if (DatabaseService.HashPassword(current) != _currentEmployee.PasswordHash)
                {
                    DarkMessageBox.Show("Current password is incorrect.", "Change Password", MessageBoxButton.OK, MessageBoxImage.None);
                    return;
                }
            }

            var newPass = DarkMessageBox.PromptPassword($"Enter new password for '{emp.Username}':", "Change Password");
            if (string.IsNullOrWhiteSpace(newPass)) return;
            _db.UpdateEmployeePassword(emp.Id, newPass);
            // The cached hash is refreshed so that a second change in the same session checks
            // against the new password.
            if (emp.Id == _currentEmployee?.Id)
                _currentEmployee.PasswordHash = DatabaseService.HashPassword(newPass);
            AddLog($"Password changed for employee '{emp.Username}'");
            DarkMessageBox.Show("Password changed.", "Change Password");
        }

        private bool CanChangePassword(object? p)
        {
            // Allowed for your own account, or for any account when you have full access.
            if (p is not Employee emp || _currentEmployee == null) return false;
            return emp.Id == _currentEmployee.Id || _currentEmployee.IsFullAccess;
        }

        // User Groups
        private void AddUserGroup(object? p)
        {
            // Discounts that fail to parse become 0 and are clamped to 0–100, so "150" becomes 100
            // and "-5" becomes 0. Max sessions defaults to 1 on a failed parse and is clamped to
            // 0–100.
            if (string.IsNullOrWhiteSpace(UgName)) return;
            int.TryParse(UgSesDiscount, out int s);
            int.TryParse(UgProdDiscount, out int pr);
            s = Math.Clamp(s, 0, 100); pr = Math.Clamp(pr, 0, 100);
            if (!int.TryParse(UgMaxSessions, out int maxSess)) maxSess = 1;
            maxSess = Math.Clamp(maxSess, 0, 100);
            if (!int.TryParse(UgMaxActiveOffers, out int maxOffers)) maxOffers = 1;
            // Max offers defaults to 1 on a failed parse. Below -1 it becomes 0; otherwise it is
            // clamped to -1..100. For example, "-7" gives 0, "-1" stays -1, and "250" gives 100.
            maxOffers = maxOffers < -1 ? 0 : Math.Clamp(maxOffers, -1, 100); // -1 = no cap, else 0..100
            var group = new UserGroup
            {
                Name = UgName,
                SessionDiscountPercent = s,
                ProductDiscountPercent = pr,
                MaxSimultaneousSessions = maxSess,
                MaxActiveOffers = maxOffers,
                ExcludeFromMilestones = UgExcludeFromMilestones,
                HideLogoutButton = UgHideLogoutButton
            };
            group.Id = _db.AddUserGroup(group);
            UserGroups.Add(group);
            // The form resets to its defaults, with both limits back to "1".
            UgName = UgSesDiscount = UgProdDiscount = "";
            UgMaxSessions = "1";
            UgMaxActiveOffers = "1";
            UgExcludeFromMilestones = false;
            UgHideLogoutButton = false;
            AddLog($"User Group '{group.Name}' Added");
        }

        private void RemoveUserGroup(object? p)
        {
            // System groups cannot be deleted. A group with members is refused, pointing the user
            // to Batch Convert, and a deletion needs confirmation.
            if (SelectedGroup == null || SelectedGroup.IsSystem)
            {
                DarkMessageBox.Show("System User Groups (Member, Guest) Can't Be Deleted");
                return;
            }

            int inUse = _db.CountMembersInGroup(SelectedGroup.Id);
            if (inUse > 0)
            {
                DarkMessageBox.Show(
                    $"Cannot delete '{SelectedGroup.Name}' — {inUse} member(s) are assigned to it.\n\nUse 'Batch Convert' to move them to another group first.",
                    "Group In Use", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (DarkMessageBox.Show($"Delete user group '{SelectedGroup.Name}'?", "Confirm", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            _db.DeleteUserGroup(SelectedGroup.Id);
            UserGroups.Remove(SelectedGroup);
            AddLog($"User group '{SelectedGroup?.Name}' deleted");
        }

        /// <summary>
        /// Saves all user-group discount percentages and quota limits to the database.
        /// The Guest system group's discounts are always reset to zero.
        /// </summary>
        private void SaveUserGroups(object? p)
        {
            foreach (var g in UserGroups)
            {
                // The Guest group is found by its system flag together with the name "Guest".
                // Other groups keep their discounts, clamped to 0–100.
                if (g.IsSystem && g.Name == "Guest")
                {
                    g.SessionDiscountPercent = 0;
                    g.ProductDiscountPercent = 0;
                }
                else
                {
                    g.SessionDiscountPercent  = Math.Clamp(g.SessionDiscountPercent, 0, 100);
                    g.ProductDiscountPercent  = Math.Clamp(g.ProductDiscountPercent, 0, 100);
                }
                // The limits are clamped just as in `AddUserGroup`, so grid edits such as a
                // `MaxActiveOffers` of -3 are saved as 0.
                g.MaxSimultaneousSessions = Math.Clamp(g.MaxSimultaneousSessions, 0, 100);
                g.MaxActiveOffers = g.MaxActiveOffers < -1 ? 0 : Math.Clamp(g.MaxActiveOffers, -1, 100); // -1 = no cap
                _db.UpdateUserGroup(g);
            }
            AddLog("UserGroups Saved");
            DarkMessageBox.Show("Saved", "Save");
        }

        /// <summary>
        /// Requires two distinct groups, neither of them Guest, and a source group with at least
        /// one member. After confirmation, it reports the count returned by the move rather than
        /// the earlier count.
        /// </summary>
        private void RunBatchConvert(object? p)
        {
            if (BatchFromGroup == null || BatchToGroup == null)
            {
                DarkMessageBox.Show("Select both From and To groups.", "Batch Convert");
                return;
            }
            if (BatchFromGroup.Id == BatchToGroup.Id)
            {
                DarkMessageBox.Show("From and To groups must be different.", "Batch Convert");
                return;
            }
            if (BatchFromGroup.IsSystem && BatchFromGroup.Name == "Guest" ||
                BatchToGroup.IsSystem   && BatchToGroup.Name   == "Guest")
            {
                DarkMessageBox.Show("The Guest group can't be used in Batch Convert.", "Batch Convert");
                return;
            }

            int count = _db.CountMembersInGroup(BatchFromGroup.Id);
            if (count == 0)
            {
                DarkMessageBox.Show($"No members are assigned to '{BatchFromGroup.Name}'.", "Batch Convert");
                return;
            }

            var confirm = DarkMessageBox.Show(
                $"Move all {count} member(s) from '{BatchFromGroup.Name}' → '{BatchToGroup.Name}'?",
                "Confirm Batch Convert",
                MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirm != MessageBoxResult.Yes) return;

            int moved = _db.BatchMoveUserGroup(BatchFromGroup.Id, BatchToGroup.Id);
            AddLog($"Batch converted {moved} member(s) from '{BatchFromGroup.Name}' to '{BatchToGroup.Name}'");
            DarkMessageBox.Show($"Moved {moved} member(s) to '{BatchToGroup.Name}'.", "Done");
        }
    }
}
