using System.Windows;

namespace Seldazo.App.Infrastructure;

// Proxy that lets bindings inside a DataGridTemplateColumn walk up to the DataContext of the page.
// Without it, the binding searches within the row DataContext and doesn't find the command.
public sealed class BindingProxy : Freezable
{
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy), new UIPropertyMetadata(null));

    public object Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable needs this factory to clone the proxy; returning any other type would break the
    /// inherited DataContext that bindings reach through Data.
    /// </summary>
    protected override Freezable CreateInstanceCore() => new BindingProxy();
}
