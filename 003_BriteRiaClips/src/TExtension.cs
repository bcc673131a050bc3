/*
 * Lets XAML show localized text: the key given in the markup is looked up with Loc.T when the
 * element loads.
 */
using System.Windows.Markup;
using BriteRia.Clips.Core;

namespace BriteRia.Clips;

/// <summary>XAML-side Loc.T: <c>Text="{l:T menu.recorded_clips}"</c> (xmlns:l="clr-namespace:BriteRia.Clips").</summary>
[MarkupExtensionReturnType(typeof(string))]
public sealed class TExtension(string key) : MarkupExtension
{
    public string Key { get; set; } = key;
    /// <summary>
    /// Returns a plain string rather than a binding, so the text is set once at load time.
    /// </summary>
    public override object ProvideValue(IServiceProvider? serviceProvider) => Loc.T(Key);
}
