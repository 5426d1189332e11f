/*
 * Backs a screen for editing users and roles. It loads both lists from AuthService and keeps one
 * user form and one role form in its own properties. Picking an item in a list copies that item
 * into its form through the selection-change handlers. Each save goes through Guard.Run, then
 * reloads both lists, shows a message and resets the form. The file also holds a toggle chip that
 * reports every on/off change to a callback.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Seldazo.App.Infrastructure;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

public partial class UsersViewModel : ObservableObject
{
    [ObservableProperty]
    private List<User> _users = new();
    [ObservableProperty]
    private List<Role> _roles = new();

    [ObservableProperty]
    private User? _selectedUser;
    [ObservableProperty]
    private string _username = "";
    [ObservableProperty]
    private string _fullName = "";
    [ObservableProperty]
    private Role? _userRole;
    [ObservableProperty]
    private bool _userActive = true;
    [ObservableProperty]
    private string _password = "";

    [ObservableProperty]
    private Role? _selectedRole;
    [ObservableProperty]
    private int _userId;
    [ObservableProperty]
    private string _roleName = "";
    [ObservableProperty]
    private decimal _maxDiscount;
    [ObservableProperty]
    private int _roleId;
    [ObservableProperty]
    private bool _roleIsSystem;

    /// <summary>
    /// Built once from Perm.All. These checkboxes hold the role form's permission state and are
    /// reused for every role that is loaded.
    /// </summary>
    public List<PermissionOption> PermissionOptions { get; } =
        Perm.All.Select(p => new PermissionOption { Info = p }).ToList();

    public UsersViewModel()
    {
        // Load must run first because NewUser picks its default role from Roles.
        Load();
        NewUser();
        NewRole();
    }

    private void Load()
    {
        Users = AuthService.GetUsers();
        Roles = AuthService.GetRoles();
    }

    [RelayCommand]
    private void NewUser()
    {
        SelectedUser = null;
        UserId = 0;
        Username = FullName = Password = "";
        // Prefers the first non-system role, falls back to the first role of any kind, and gives
        // null when no roles are loaded.
        UserRole = Roles.FirstOrDefault(r => !r.IsSystem) ?? Roles.FirstOrDefault();
        UserActive = true;
    }

    [RelayCommand]
    private void SaveUser()
    {
        // An id of zero marks a new user. It is read before the save because NewUser resets UserId
        // afterwards.
        bool isNew = UserId == 0;
        // An empty Password box is sent as null, and a missing role as RoleId 0. When Guard.Run
        // returns false the method stops early, so the form keeps what was typed.
        if (!Guard.Run(() => AuthService.SaveUser(new User
        {
            Id = UserId, Username = Username, FullName = FullName,
            RoleId = UserRole?.Id ?? 0, IsActive = UserActive
        }, string.IsNullOrEmpty(Password) ? null : Password))) return;
        Load();
        Dialogs.Info(isNew ? L.T("تمت إضافة المستخدم") : L.T("تم حفظ بيانات المستخدم"));
        NewUser();
    }

    [RelayCommand]
    private void NewRole()
    {
        SelectedRole = null;
        RoleId = 0;
        RoleName = "";
        MaxDiscount = 0;
        RoleIsSystem = false;
        foreach (var p in PermissionOptions) p.IsChecked = false;
    }

    [RelayCommand]
    private void SaveRole()
    {
        // For example, checked codes "a" and "b" give "a,b". With nothing checked the result is an
        // empty string.
        string perms = string.Join(',', PermissionOptions.Where(p => p.IsChecked).Select(p => p.Info.Code));
        if (!Guard.Run(() => AuthService.SaveRole(new Role
        {
            Id = RoleId, Name = RoleName, Permissions = perms, MaxDiscountPercent = MaxDiscount
        }))) return;
        Load();
        Dialogs.Info(L.T("تم حفظ الدور — الصلاحيات الجديدة تُطبق عند الدخول التالي للمستخدمين"));
        NewRole();
    }

    [RelayCommand]
    private void DeleteRole()
    {
        // An id of zero means the form holds an unsaved role, so there is nothing to delete.
        if (RoleId == 0) return;
        if (!Dialogs.Confirm(L.F("حذف الدور «{0}»؟", RoleName))) return;
        if (!Guard.Run(() => AuthService.DeleteRole(RoleId))) return;
        Load();
        NewRole();
    }

    [RelayCommand]
    private void SelectAll(string value)
    {
        // The argument "1" checks every option. Any other value, including null, clears them all.
        foreach (var p in PermissionOptions) p.IsChecked = value == "1";
    }

    partial void OnSelectedUserChanged(User? value)
    {
        // NewUser and NewRole set the selection to null. Returning here keeps the freshly reset
        // form from being overwritten.
        if (value == null) return;
        UserId = value.Id;
        Username = value.Username;
        FullName = value.FullName;
        // Gives null if the user's RoleId matches none of the loaded roles.
        UserRole = Roles.FirstOrDefault(r => r.Id == value.RoleId);
        UserActive = value.IsActive;
        // Cleared so a previously typed password is not saved along with another user.
        Password = "";
    }

    partial void OnSelectedRoleChanged(Role? value)
    {
        if (value == null) return;
        RoleId = value.Id;
        RoleName = value.Name;
        MaxDiscount = value.MaxDiscountPercent;
        RoleIsSystem = value.IsSystem;
        foreach (var p in PermissionOptions) p.IsChecked = value.Has(p.Info.Code);
    }
}

/// <summary>Toggle chip for a product variant (colour/size/age etc.). When
/// <see cref="Swatch"/> is set the chip renders as a colour swatch instead
/// of a text pill.</summary>
public partial class VariantChip : ObservableObject
{
    public string Value { get; init; } = "";
    public Brush? Swatch { get; init; }
    public bool HasSwatch => Swatch != null;

    [ObservableProperty]
    private bool _isOn;
    public System.Action<VariantChip>? Toggled { get; set; }
    /// <summary>
    /// Fires on every change of IsOn and passes the chip itself.
    /// </summary>
    partial void OnIsOnChanged(bool value) => Toggled?.Invoke(this);
}
