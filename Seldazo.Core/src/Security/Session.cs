/*
 * Holds the signed-in user and role in static state that Start sets and End clears. With no
 * session, Can returns false and UserId is 0.
 */
using Seldazo.Core.Entities;

namespace Seldazo.Core.Security;

/// <summary>الجلسة الحالية — تشمل المستخدم ودوره وصلاحياته.</summary>
public static class Session
{
    public static User? User { get; private set; }
    public static Role? Role { get; private set; }

    public static string UserName => User?.FullName ?? Localization.L.T("النظام");
    public static int UserId => User?.Id ?? 0;
    /// <summary>
    /// A system role gets 100 no matter what its own MaxDiscountPercent is. With no role the limit
    /// is 0.
    /// </summary>
    public static decimal MaxDiscountPercent => Role?.IsSystem == true ? 100 : (Role?.MaxDiscountPercent ?? 0);
    public static bool IsAdmin => Role?.IsSystem == true;

    public static bool Can(string permission) => Role?.Has(permission) ?? false;

    public static void Start(User user, Role role)
    {
        User = user;
        Role = role;
    }

    public static void End()
    {
        User = null;
        Role = null;
    }
}
