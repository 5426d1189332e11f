
/*
 * Security records: roles with comma-separated permission codes and a discount cap, users tied to
 * one role through RoleId and Role, and entries in the operations log.
 */
namespace Seldazo.Core.Entities;

/// <summary>دور المستخدم — الصلاحيات أكواد مفصولة بفواصل، ودور النظام يملك كل الصلاحيات.</summary>
public class Role
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string Permissions { get; set; } = "";
    public decimal MaxDiscountPercent { get; set; }
    public bool IsSystem { get; set; }

    /// <summary>
    /// IsSystem is checked first. Otherwise the string is split again on each call, entries are
    /// trimmed and blank ones dropped, and matching is exact and case-sensitive: with "sales,
    /// ,reports", Has("reports") is true and Has("Reports") is false.
    /// </summary>
    public bool Has(string permission) =>
        IsSystem || Permissions.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Contains(permission);
}

/// <summary>مستخدم البرنامج.</summary>
public class User
{
    public int Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string PasswordHash { get; set; } = "";
    public int RoleId { get; set; }
    public Role Role { get; set; } = null!;
    public bool IsActive { get; set; } = true;
    public DateTime? LastLogin { get; set; }
    public DateTime CreatedAt { get; set; }
}

/// <summary>سطر في سجل العمليات.</summary>
public class AuditEntry
{
    public int Id { get; set; }
    public DateTime CreatedAt { get; set; }
    public string UserName { get; set; } = "";
    public string Action { get; set; } = "";
    public string? Details { get; set; }
}
