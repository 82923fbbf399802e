using System.Windows;

namespace ElmeRo.Desktop.Converters;

/// <summary>
/// Classic DataContext-escape proxy. A template item that is NOT part of the visual
/// tree cannot resolve <c>{RelativeSource FindAncestor}</c>, but it CAN reference a
/// freezable placed in a resource dictionary — which inherits the DataContext. Put
/// <c>DataContext="{Binding}"</c> here and bind <c>{Binding Data.X, Source={StaticResource
/// Proxy}}</c> from inside the template.
/// </summary>
public sealed class BindingProxy : Freezable
{
    /// <summary>
    /// UIPropertyMetadata with a null default; Data takes whatever the binding supplies.
    /// </summary>
    public static readonly DependencyProperty DataProperty =
        DependencyProperty.Register(nameof(Data), typeof(object), typeof(BindingProxy),
            new UIPropertyMetadata(null));

    public object? Data
    {
        get => GetValue(DataProperty);
        set => SetValue(DataProperty, value);
    }

    /// <summary>
    /// Freezable requires this factory for cloning; without it the proxy cannot be copied when a
    /// resource is frozen or cloned.
    /// </summary>
    protected override Freezable CreateInstanceCore()
    {
        return new BindingProxy();
    }
}
