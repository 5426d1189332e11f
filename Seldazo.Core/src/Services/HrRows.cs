/*
 * Read-only display rows that pair an HR record with the employee's name, and turn stored kind
 * codes into labels through HrService.
 */
using Microsoft.EntityFrameworkCore;

using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Security;

namespace Seldazo.Core.Services;

/// <summary>صفوف الحضور مع الاسم (لتعرض دون تعقيد).</summary>
public sealed record AttendanceRow(Attendance Row, string EmployeeName)
{
 /// <summary>
 /// Null until both check-in and check-out exist; for example, 09:00 to 17:30 gives 8.5.
 /// </summary>
 public decimal? Hours => Row.CheckIn is { } a && Row.CheckOut is { } b
  ? Math.Round((decimal)(b - a).TotalHours, 2) : null;
}

public sealed record LeaveRow(EmployeeLeave Row, string EmployeeName)
{
 public string KindText => HrService.LeaveKindName(Row.Kind);
}

public sealed record HrMoveRow(HrMove Row, string EmployeeName)
{
 public string KindText => HrService.MoveKindName(Row.Kind);
 /// <summary>
 /// True once Pay has tied the move to a payroll; DeleteMove refuses such moves.
 /// </summary>
 public bool Locked => Row.PayrollId != null;
}

public sealed record PayrollLineRow(PayrollLine Line, string EmployeeName, string JobTitle);
