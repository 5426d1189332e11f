using System.Globalization;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;

namespace Seldazo.Core.Data;

/// <summary>يخزّن الـ decimal نصاً بالثقافة الثابتة (SQLite لا يعرف إلا double).</summary>
public sealed class DecimalTextConverter : ValueConverter<decimal, string>
{
    public DecimalTextConverter()
        : base(v => v.ToString(CultureInfo.InvariantCulture),
               s => decimal.Parse(s, NumberStyles.Number | NumberStyles.AllowExponent, CultureInfo.InvariantCulture))
    {
    }
}
