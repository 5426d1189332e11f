/*
 * Manages expense categories and expense records; each method opens its own context, and each
 * write adds an audit entry before saving. Adding an expense can also post a negative movement to
 * an account within one transaction. Deleting an expense asks the account service to reverse the
 * movement recorded under the "expense" key and that expense's id.
 */
using Microsoft.EntityFrameworkCore;

using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

public static class ExpenseService
{
 public static List<ExpenseCategory> GetCategories(bool includeInactive = false)
 {
  using var db = Db.Create();
  var q = db.ExpenseCategories.AsQueryable();
  if (!includeInactive) q = q.Where(c => c.IsActive);
  return q.OrderBy(c => c.Id).ToList();
 }

 /// <summary>
 /// An Id of 0 creates a new category; any other Id must already exist, or First throws. The
 /// trimmed name must be unique among the other categories, and a blank color falls back to the
 /// fixed default value.
 /// </summary>
 public static void SaveCategory(ExpenseCategory input)
 {
  if (string.IsNullOrWhiteSpace(input.Name))
   throw new InvalidOperationException(L.T("اكتب اسم القسم"));
  using var db = Db.Create();
  var name = input.Name.Trim();
  if (db.ExpenseCategories.Any(c => c.Name == name && c.Id != input.Id))
   throw new InvalidOperationException(L.T("يوجد قسم بنفس الاسم"));

  var c = input.Id == 0
   ? new ExpenseCategory()
   : db.ExpenseCategories.First(x => x.Id == input.Id);
  if (input.Id == 0) db.ExpenseCategories.Add(c);
  c.Name = name;
  c.Color = string.IsNullOrWhiteSpace(input.Color) ? "#C9A227" : input.Color;
  c.MonthlyBudget = input.MonthlyBudget;
  c.IsActive = input.IsActive;
  AuditService.Add(db, input.Id == 0 ? L.T("إضافة قسم مصروفات") : L.T("تعديل قسم مصروفات"), c.Name);
  db.SaveChanges();
 }

 public static List<Expense> GetExpenses(DateTime from, DateTime to, int? categoryId)
 {
  using var db = Db.Create();
  // Moving the end to the start of the day after `to`, and comparing with <, includes every time
  // of day on that last date.
  var end = to.Date.AddDays(1);
  var q = db.Expenses.Include(e => e.Category).Where(e => e.Date >= from.Date && e.Date < end);
  if (categoryId.HasValue) q = q.Where(e => e.CategoryId == categoryId);
  return q.OrderByDescending(e => e.Date).ThenByDescending(e => e.Id).ToList();
 }

 public static void AddExpense(Expense input)
 {
  if (input.CategoryId == 0) throw new InvalidOperationException(L.T("اختر قسم المصروف"));
  if (input.Amount <= 0) throw new InvalidOperationException(L.T("المبلغ يجب أن يكون أكبر من صفر"));
  using var db = Db.Create();
  using var tx = db.Database.BeginTransaction();
  var cat = db.ExpenseCategories.First(c => c.Id == input.CategoryId);
  // An expense dated today keeps the current time of day, while any other date is stored at noon
  // of that day.
  var e = new Expense
  {
   CategoryId = input.CategoryId,
   Amount = input.Amount,
   Date = input.Date.Date == DateTime.Today ? DateTime.Now : input.Date.Date.AddHours(12),
   Description = input.Description?.Trim() ?? "",
   Method = input.Method,
   UserName = Session.UserName,
   CreatedAt = DateTime.Now,
   AccountId = AccountService.Pick(db, input.AccountId, input.Method)
  };
  db.Expenses.Add(e);
  AuditService.Add(db, L.T("إضافة مصروف"), $"{cat.Name} — {input.Amount:N2} — {input.Description}");
  // This save assigns e.Id, which the account movement then records as its reference; both saves
  // commit together or not at all.
  db.SaveChanges();
  if (e.AccountId is int accountId)
   AccountService.Move(db, accountId, -e.Amount,
    "expense", "expense", e.Id,
    string.IsNullOrEmpty(e.Description) ? cat.Name : cat.Name + " — " + e.Description, e.Date);
  db.SaveChanges();
  tx.Commit();
 }

 public static void DeleteExpense(int id)
 {
  using var db = Db.Create();
  var e = db.Expenses.Include(x => x.Category).First(x => x.Id == id);
  db.Expenses.Remove(e);
  AccountService.Reverse(db, "expense", e.Id,
   L.F("حذف مصروف {0}", e.Category?.Name));
  AuditService.Add(db, L.T("حذف مصروف"), $"{e.Category?.Name} — {e.Amount:N2} — {e.Date:yyyy/MM/dd} — {e.Description}");
  db.SaveChanges();
 }
}
