/*
 * Signs users in against password hashes, keeps a per-user lockout record in AppSettings, starts
 * and ends Session, and manages users and roles. Failures are stored as "count|unlockUnixSeconds"
 * under an "AuthFail:" key: LockedMinutes reads it, RegisterFail advances it and ClearFails
 * empties it after a correct password. The user and role methods open their own context, stage an
 * audit entry through AuditService.Add and commit both with one SaveChanges.
 */
using Microsoft.EntityFrameworkCore;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>الدخول والمستخدمين والأدوار — والدخول التلقائي للفروع اللي مفعّل.</summary>
public static class AuthService
{
    /// <summary>
    /// Every fifth failure (5, 10, 15…) starts a lock.
    /// </summary>
    private const int MaxFails = 5;

    private static string FailKey(string name) => "AuthFail:" + name;

    /// <summary>فاضل كام دقيقة في القفل لو المستخدم ده لسه مقفول من محاولاته الغلط — صفر يعني متقفلش.</summary>
    public static int LockedMinutes(string username)
    {
        // An empty setting splits to a single part and yields 0. The result rounds up, so 61
        // seconds left reports 2 minutes.
        var parts = AppSettings.Get(FailKey(username.Trim().ToLowerInvariant()), "").Split('|');
        if (parts.Length != 2 || !long.TryParse(parts[1], out var until)) return 0;
        var secondsLeft = until - DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        return secondsLeft <= 0 ? 0 : (int)Math.Ceiling(secondsLeft / 60.0);
    }

    private static void RegisterFail(string name)
    {
        var key = FailKey(name);
        var parts = AppSettings.Get(key, "").Split('|');
        // The count never resets by itself, only through ClearFails.
        var fails = (parts.Length >= 1 && int.TryParse(parts[0], out var f) ? f : 0) + 1;
        long until = 0;
        // The lock is 5 minutes per completed group of five, capped at 60: the 5th failure locks 5
        // minutes, the 10th 10, and the 65th still 60.
        if (fails % MaxFails == 0) until = DateTimeOffset.UtcNow.ToUnixTimeSeconds() + Math.Min(60, 5 * (fails / MaxFails)) * 60L;
        else if (parts.Length == 2 && long.TryParse(parts[1], out var prev)) until = prev; // حافظ على القفل القديم
        AppSettings.Set(key, $"{fails}|{until}");
    }

    private static void ClearFails(string name)
    {
        // Writes only when a record exists, so an ordinary login does not rewrite settings.
        if (AppSettings.Get(FailKey(name), "") != "") AppSettings.Set(FailKey(name), "");
    }

    /// <summary>يرجع سبب الفشل لو الدخول مش تمام — null لو الدخول ناجح.</summary>
    public static string? Login(string username, string password)
    {
        // SaveUser stores usernames trimmed and lowercased, so the lookup normalizes the same way.
        var name = username.Trim().ToLowerInvariant();
        var locked = LockedMinutes(name);
        if (locked > 0) return L.F("محاولات كتير غلط — جرّب تاني بعد {0} دقيقة", locked);
        using var db = Db.Create();
        var user = db.Users.Include(u => u.Role).FirstOrDefault(u => u.Username == name);

        // Unknown names and wrong passwords get the same message and both count toward the
        // lockout. The audit row is saved before the counter moves.
        if (user is null || !PasswordHasher.Verify(password, user.PasswordHash))
        {
            AuditService.Add(db, L.T("محاولة دخول فاشلة"), L.F("اسم المستخدم: {0}", name), name);
            db.SaveChanges();
            RegisterFail(name);
            return L.T("اسم المستخدم أو كلمة المرور غير صحيحة");
        }
        // Checked only after a correct password, so a suspended user neither adds a failure nor
        // clears earlier ones.
        if (!user.IsActive) return L.T("هذا المستخدم موقوف — راجع المدير");
        ClearFails(name);

        user.LastLogin = DateTime.Now;
        AuditService.Add(db, L.T("تسجيل دخول"), null, user.FullName);
        db.SaveChanges();

        // The session starts only after LastLogin and the audit entry are committed.
        Session.Start(user, user.Role);
        return null;
    }

    /// <summary>يدخل المستخدم اللي فعّل "فضّل البقاء مسجل الدخول" على الجهاز ده تلقائياً — بمقايسة اسم
    /// الجهاز عشان لو نُسخة متنسوخة اتنقلت لجهاز تاني متدخلش على حساب المحل طول ما هو مش واخد الموافقة.
    /// يرجّع false لو مفيش دخول تلقائي لهذا الجهاز فعلاً.</summary>
    public static bool AutoLogin()
    {
        // There is no password or lockout check here. The guards are the stay-logged-in flag, a
        // positive stored user id and a case-insensitive match on Environment.MachineName.
        if (!AppSettings.StayLoggedIn || AppSettings.AutoLoginUser <= 0) return false;
        if (!string.Equals(AppSettings.AutoLoginMachine, Environment.MachineName, StringComparison.OrdinalIgnoreCase)) return false;
        using var db = Db.Create();
        var user = db.Users.Include(u => u.Role).FirstOrDefault(u => u.Id == AppSettings.AutoLoginUser && u.IsActive);
        // A deleted or deactivated user clears the stored auto-login, and the method returns
        // false.
        if (user is null) { AppSettings.ClearAutoLogin(); return false; }
        user.LastLogin = DateTime.Now;
        AuditService.Add(db, L.T("دخول تلقائي"), null, user.FullName);
        db.SaveChanges();
        Session.Start(user, user.Role);
        return true;
    }

    public static void Logout()
    {
        // Logged before Session.End because AuditService.Log takes the user name from the live
        // session.
        if (Session.User is not null) AuditService.Log(L.T("تسجيل خروج"));
        Session.End();
    }

    /// <summary>التحقق من مدير يملك صلاحية أعلى — للموافقة على تسليم بضاعة أو خصم كبير.</summary>
    public static User? VerifyApprover(string username, string password, Func<Role, bool> canApprove)
    {
        var name = username.Trim().ToLowerInvariant();
        // A locked approver is refused without an audit row or another failure.
        if (LockedMinutes(name) > 0) return null;
        using var db = Db.Create();
        // Unlike Login, inactive users are filtered out in the query, so they count as a failed
        // attempt.
        var user = db.Users.Include(u => u.Role)
            .FirstOrDefault(u => u.Username == name && u.IsActive);
        if (user is null || !PasswordHasher.Verify(password, user.PasswordHash))
        {
            // No userName is passed, so the row names the signed-in user who asked for approval,
            // and the approver's name goes in the details.
            AuditService.Add(db, L.T("محاولة موافقة فاشلة"), L.F("اسم المدير: {0}", name));
            db.SaveChanges();
            RegisterFail(name);
            return null;
        }
        // Failures clear on correct credentials even when the role cannot approve. The caller then
        // gets null, the same as for a wrong password.
        ClearFails(name);
        return canApprove(user.Role) ? user : null;
    }

    public static List<User> GetUsers()
    {
        using var db = Db.Create();
        return db.Users.Include(u => u.Role).OrderBy(u => u.Id).ToList();
    }

    public static List<Role> GetRoles()
    {
        using var db = Db.Create();
        return db.Roles.OrderBy(r => r.Id).ToList();
    }

    public static void SaveUser(User input, string? newPassword)
    {
        using var db = Db.Create();
        var username = input.Username.Trim().ToLowerInvariant();
        if (string.IsNullOrWhiteSpace(username)) throw new InvalidOperationException(L.T("اكتب اسم المستخدم"));
        if (string.IsNullOrWhiteSpace(input.FullName)) throw new InvalidOperationException(L.T("اكتب الاسم بالكامل"));
        // Excludes the record being edited, so a user can be saved under its own name.
        if (db.Users.Any(u => u.Username == username && u.Id != input.Id))
            throw new InvalidOperationException(L.T("اسم المستخدم مستخدم من قبل"));
        // Length is checked only when a password is given; null or empty keeps the current hash.
        if (!string.IsNullOrEmpty(newPassword) && newPassword.Length < 4)
            throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));

        var role = db.Roles.Find(input.RoleId) ?? throw new InvalidOperationException(L.T("اختر الدور"));

        User user;
        if (input.Id == 0)
        {
            if (string.IsNullOrEmpty(newPassword)) throw new InvalidOperationException(L.T("اكتب كلمة المرور للمستخدم الجديد"));
            user = new User { CreatedAt = DateTime.Now };
            db.Users.Add(user);
        }
        else
        {
            // Loaded with its current role so the guard below compares the old role with the
            // requested one. With two active system users, demoting one passes and demoting the
            // other then fails.
            user = db.Users.Include(u => u.Role).First(u => u.Id == input.Id);
            // لا يمكن إنزال أو إيقاف آخر مدير عام نشط في النظام
            if (user.Role.IsSystem && (!role.IsSystem || !input.IsActive) &&
                db.Users.Count(u => u.IsActive && u.Role.IsSystem && u.Id != user.Id) == 0)
                throw new InvalidOperationException(L.T("لا يمكن إلغاء آخر مدير عام نشط في النظام"));
        }

        // Every validation above throws before any field is set, and the new user, its fields and
        // the audit row commit together at SaveChanges.
        user.Username = username;
        user.FullName = input.FullName.Trim();
        user.RoleId = role.Id;
        user.IsActive = input.IsActive;
        if (!string.IsNullOrEmpty(newPassword)) user.PasswordHash = PasswordHasher.Hash(newPassword);

        AuditService.Add(db, input.Id == 0 ? L.T("إضافة مستخدم") : L.T("تعديل مستخدم"),
            L.F("{0} ({1}) — الدور: {2}{3}", user.FullName, username, role.Name,
                string.IsNullOrEmpty(newPassword) ? "" : " — تغيير كلمة المرور"));
        db.SaveChanges();
    }

    /// <summary>إعادة تعيين كلمة سر أول مدير عام لما ينسى كلمة المرور — وبيرجّع الحساب نشط.
    /// يرجّع اسم المستخدم.</summary>
    public static string ResetAdminPassword(string newPassword)
    {
        if (newPassword.Length < 4) throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));
        using var db = Db.Create();
        // Takes the lowest-Id user on a system role, active or not, and reactivates it.
        var admin = db.Users.Include(u => u.Role)
            .Where(u => u.Role != null && u.Role.IsSystem)
            .OrderBy(u => u.Id)
            .FirstOrDefault() ?? throw new InvalidOperationException(L.T("مفيش مستخدم مدير عام في البرنامج"));
        admin.PasswordHash = PasswordHasher.Hash(newPassword);
        admin.IsActive = true;
        AuditService.Add(db, L.T("إعادة تعيين كلمة سر المدير"), L.T("بكود من سيرفر التراخيص"), admin.FullName);
        db.SaveChanges();
        return admin.Username;
    }

    public static void ChangeOwnPassword(string oldPassword, string newPassword)
    {
        using var db = Db.Create();
        var user = db.Users.First(u => u.Id == Session.UserId);
        // The old password is verified before the new one's length, so a wrong old password is
        // reported first.
        if (!PasswordHasher.Verify(oldPassword, user.PasswordHash))
            throw new InvalidOperationException(L.T("كلمة المرور الحالية غير صحيحة"));
        if (newPassword.Length < 4) throw new InvalidOperationException(L.T("كلمة المرور يجب أن تكون 4 أحرف على الأقل"));
        user.PasswordHash = PasswordHasher.Hash(newPassword);
        AuditService.Add(db, L.T("تغيير كلمة المرور"));
        db.SaveChanges();
    }

    public static void SaveRole(Role input)
    {
        using var db = Db.Create();
        if (string.IsNullOrWhiteSpace(input.Name)) throw new InvalidOperationException(L.T("اكتب اسم الدور"));
        if (input.MaxDiscountPercent is < 0 or > 100)
            throw new InvalidOperationException(L.T("نسبة الخصم يجب أن تكون بين 0 و 100"));

        Role role;
        if (input.Id == 0)
        {
            role = new Role();
            db.Roles.Add(role);
        }
        else
            role = db.Roles.First(r => r.Id == input.Id);

        role.Name = input.Name.Trim();
        // System roles keep their permissions and discount limit and only the name changes; the
        // audit row logs the stored values.
        if (!role.IsSystem)
        {
            role.Permissions = input.Permissions;
            role.MaxDiscountPercent = input.MaxDiscountPercent;
        }
        AuditService.Add(db, input.Id == 0 ? L.T("إضافة دور") : L.T("تعديل دور"),
            L.F("{0}: {1} — خصم {2}%", role.Name, role.Permissions, role.MaxDiscountPercent));
        db.SaveChanges();
    }

    public static void DeleteRole(int roleId)
    {
        using var db = Db.Create();
        var role = db.Roles.First(r => r.Id == roleId);
        if (role.IsSystem) throw new InvalidOperationException(L.T("لا يمكن حذف دور المدير العام"));
        // Refuses while any user holds the role, active or not.
        if (db.Users.Any(u => u.RoleId == roleId))
            throw new InvalidOperationException(L.T("يوجد مستخدمون على هذا الدور — انقلهم أولاً"));
        db.Roles.Remove(role);
        // role.Name is still readable after Remove because the entity stays in memory until
        // SaveChanges.
        AuditService.Add(db, L.T("حذف دور"), role.Name);
        db.SaveChanges();
    }
}
