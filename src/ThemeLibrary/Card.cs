using System.Windows;
using System.Windows.Controls;

namespace ThemeLibrary;

/// <summary>
/// A rounded, padded panel on the theme's surface colour with a thin themed outline.
/// Background, BorderBrush, BorderThickness and Padding can be set as on any control.
/// </summary>
public class Card : ContentControl
{
    public Card()
    {
        SetResourceReference(BackgroundProperty, "Theme.Surface");
        SetResourceReference(BorderBrushProperty, "Theme.Border");
        BorderThickness = new Thickness(1);
        Padding = new Thickness(14, 12, 14, 12);
        Template = BuildTemplate();
    }

    private static ControlTemplate BuildTemplate()
    {
        var content = new FrameworkElementFactory(typeof(ContentPresenter));

        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(12));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(PaddingProperty));
        border.AppendChild(content);

        return new ControlTemplate(typeof(Card)) { VisualTree = border };
    }
}
