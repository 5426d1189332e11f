/*
 * Checks the user and role rules and how a login fills Session. The first test saves a role and a
 * user, then logs in as that user to read the role's permissions and discount limit. It logs back
 * in as admin to edit, then covers keeping, replacing and checking passwords, duplicate names and
 * suspension. The second test covers the protected admin role, the last admin, and deleting a role
 * only once no user holds it.
 */
using Seldazo.Core.Entities;
using Seldazo.Core.Security;
using Seldazo.Core.Services;
using Xunit;
using static Seldazo.Core.Tests.TestShop;

namespace Seldazo.Core.Tests;

/// <summary>The users page: users, roles and the permissions they give, through UsersViewModel's calls.</summary>
public class UsersTests
{
    [Fact]
    public void A_user_gets_the_permissions_of_their_role_at_login()
    {
        using var shop = new TestShop();
        AuthService.SaveRole(new Role { Name = "مخزن", Permissions = string.Join(',', Perm.ProductsView, Perm.InventoryAdjust), MaxDiscountPercent = 10 });
        var role = AuthService.GetRoles().Single(r => r.Name == "مخزن");
        // The name is stored trimmed and lower-cased as ali, and logging in as ALI shows the
        // lookup ignores case.
        AuthService.SaveUser(new User { Username = "  Ali ", FullName = "علي", RoleId = role.Id, IsActive = true }, "pass1234");
        var user = AuthService.GetUsers().Single(u => u.FullName == "علي");
        Assert.Equal("ali", user.Username);

        Assert.Null(AuthService.Login("ALI", "pass1234"));
        Assert.True(Session.Can(Perm.InventoryAdjust));
        Assert.False(Session.Can(Perm.UsersManage));
        // The role's MaxDiscountPercent of 10 becomes the session's limit.
        Assert.Equal(10m, Session.MaxDiscountPercent);

        // Editing without a password keeps the old one; a new one replaces it.
        Assert.Null(AuthService.Login(Admin, Password));
        AuthService.SaveUser(new User { Id = user.Id, Username = "ali", FullName = "علي حسن", RoleId = role.Id, IsActive = true }, null);
        Assert.Null(AuthService.Login("ali", "pass1234"));
        AuthService.SaveUser(new User { Id = user.Id, Username = "ali", FullName = "علي حسن", RoleId = role.Id, IsActive = true }, "newpass");
        Assert.NotNull(AuthService.Login("ali", "pass1234"));
        Assert.Null(AuthService.Login("ali", "newpass"));

        // A name that differs from ali only in case counts as a duplicate.
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(new User { Username = "ALI", FullName = "تاني", RoleId = role.Id, IsActive = true }, "pass1234"));
        // A new user needs a password. 123 is refused, while the seven-character newpass was
        // accepted above.
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(new User { Username = "omar", FullName = "عمر", RoleId = role.Id, IsActive = true }, null));
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(new User { Username = "omar", FullName = "عمر", RoleId = role.Id, IsActive = true }, "123"));

        // A suspended user cannot log in.
        AuthService.SaveUser(new User { Id = user.Id, Username = "ali", FullName = "علي حسن", RoleId = role.Id, IsActive = false }, null);
        // IsActive false blocks login even with the current password.
        Assert.NotNull(AuthService.Login("ali", "newpass"));
    }

    [Fact]
    public void Roles_in_use_the_admin_role_and_the_last_admin_are_protected()
    {
        using var shop = new TestShop();
        // The seeded shop has exactly one system role and one user, the admin.
        var adminRole = AuthService.GetRoles().Single(r => r.IsSystem);
        var admin = AuthService.GetUsers().Single();
        AuthService.SaveRole(new Role { Name = "مشرف صالة", Permissions = Perm.PosSell, MaxDiscountPercent = 20 });
        var role = AuthService.GetRoles().Single(r => r.Name == "مشرف صالة");
        // A discount limit of 120 is refused.
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveRole(new Role { Name = "خطأ", MaxDiscountPercent = 120 }));

        // The admin role keeps its rights whatever is sent; only its name changes.
        AuthService.SaveRole(new Role { Id = adminRole.Id, Name = "المالك", Permissions = "", MaxDiscountPercent = 0 });
        // Despite the 0 sent, the admin role's discount limit reads back as 100.
        Assert.Equal((100m, ""), AuthService.GetRoles().Where(r => r.IsSystem).Select(r => (r.MaxDiscountPercent, r.Permissions)).Single());
        Assert.Throws<InvalidOperationException>(() => AuthService.DeleteRole(adminRole.Id));

        // The only admin can be neither moved off the admin role nor suspended.
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(new User { Id = admin.Id, Username = Admin, FullName = admin.FullName, RoleId = role.Id, IsActive = true }, null));
        Assert.Throws<InvalidOperationException>(() => AuthService.SaveUser(new User { Id = admin.Id, Username = Admin, FullName = admin.FullName, RoleId = adminRole.Id, IsActive = false }, null));

        AuthService.SaveUser(new User { Username = "sara", FullName = "سارة", RoleId = role.Id, IsActive = true }, "pass1234");
        // Sara holds this role, so deleting it is refused until she is moved to the seeded cashier
        // role with its 5% limit.
        Assert.Throws<InvalidOperationException>(() => AuthService.DeleteRole(role.Id));
        var sara = AuthService.GetUsers().Single(u => u.Username == "sara");
        var cashier = AuthService.GetRoles().First(r => r.MaxDiscountPercent == 5);
        AuthService.SaveUser(new User { Id = sara.Id, Username = "sara", FullName = "سارة", RoleId = cashier.Id, IsActive = true }, null);
        AuthService.DeleteRole(role.Id);
        Assert.DoesNotContain(AuthService.GetRoles(), r => r.Name == "مشرف صالة");
    }
}
