using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.EntityFrameworkCore;
using Seldazo.App.Infrastructure;
using Seldazo.App.Views;
using Seldazo.Core.Data;
using Seldazo.Core.Entities;
using Seldazo.Core.Localization;
using Seldazo.Core.Services;

namespace Seldazo.App.ViewModels;

/// <summary>سطر تحرير في قيد يومية يدوي: حساب + مدين/دائن + بيان السطر (نسخة قابلة للتعديل من JournalLine).</summary>
public partial class JournalLineEdit : ObservableObject
{
    private readonly Action _changed;
    public JournalLineEdit(Action changed) => _changed = changed;
    [ObservableProperty] private GlAccount? _account;
    [ObservableProperty] private decimal _debit;
    [ObservableProperty] private decimal _credit;
    [ObservableProperty] private string _memo = "";
    /// <summary>
    /// Only amount changes call back, so the owner can refresh totals. Changes to the account or
    /// memo do not trigger it.
    /// </summary>
    partial void OnDebitChanged(decimal value) => _changed();
    partial void OnCreditChanged(decimal value) => _changed();
}

/// <summary>قيد في صف: أسماء حسابات سطوره (لحد 4 مختلفين).</summary>
public sealed record JournalRow(JournalEntry Entry)
{
    /// <summary>
    /// Unnamed or missing accounts are skipped, and repeats collapse so up to four different names
    /// show.
    /// </summary>
    public string Accounts => string.Join(" / ", Entry.Lines.Select(l => l.GlAccount?.Name).Where(n => n != null).Distinct().Take(4));
}
