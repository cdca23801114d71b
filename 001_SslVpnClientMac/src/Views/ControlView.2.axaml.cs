using System;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Core;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using Avalonia.Markup.Xaml.XamlIl.Runtime;
using Avalonia.Media;
using SslVpnClient.Mac.Converters;

namespace SslVpnClient.Mac.Views;

public partial class ControlView : UserControl
{
    /// <summary>
    /// Runs the delegate in ld when one is set and skips the fallback, so ld takes over loading
    /// entirely; only when ld is null is lf run with a fresh root service provider.
    /// </summary>
    private static void lg(ControlView d)
    {
        if (ld != null)
        {
            ld(d);
            return;
        }
        lf(XamlIlRuntimeHelpers.CreateRootServiceProviderV3(null), d);
    }

    private class XamlClosure_3
    {
        public static object Build_1(IServiceProvider services)
        {
            return new HexToBrushConverter();
        }

        public static object Build_2(IServiceProvider services)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.zt()));
            return textBlock;
        }

        public static object Build_3(IServiceProvider services)
        {
            var textBlock = new TextBlock();
            textBlock.Bind(TextBlock.TextProperty, CreateBinding(CompiledAvaloniaXaml.XamlIlHelpers.agd()));
            // NoWrap keeps the text on one line, which CharacterEllipsis needs in order to cut off
            // overflowing text with an ellipsis instead of wrapping it.
            textBlock.TextWrapping = TextWrapping.NoWrap;
            textBlock.TextTrimming = TextTrimming.CharacterEllipsis;
            return textBlock;
        }

        private static IBinding CreateBinding(IPropertyInfo property)
        {
            // Builds a one-step path that reads the property through INotifyPropertyChanged, so
            // the cell updates when the bound value raises a change.
            var path = new CompiledBindingPathBuilder(1)
                .Property(property, PropertyInfoAccessorFactory.CreateInpcPropertyAccessor)
                .Build();
            return new CompiledBindingExtension(path);
        }
    }
}
