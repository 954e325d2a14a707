using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ThemeLibrary;

/// <summary>
/// A window coloured from the Theme.* resources, with a bar above its content that shows the
/// title, a subtitle and host-supplied content (for example a theme picker) on the right.
/// </summary>
public class ThemedWindow : Window
{
    public static readonly DependencyProperty TitleBarContentProperty = DependencyProperty.Register(
        nameof(TitleBarContent), typeof(object), typeof(ThemedWindow), new PropertyMetadata(null));

    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(
        nameof(Subtitle), typeof(string), typeof(ThemedWindow), new PropertyMetadata(null));

    /// <summary>Content shown at the right end of the bar.</summary>
    public object TitleBarContent
    {
        get { return GetValue(TitleBarContentProperty); }
        set { SetValue(TitleBarContentProperty, value); }
    }

    /// <summary>Dimmer text shown in the bar after the title.</summary>
    public string Subtitle
    {
        get { return (string)GetValue(SubtitleProperty); }
        set { SetValue(SubtitleProperty, value); }
    }

    public ThemedWindow()
    {
        SetResourceReference(BackgroundProperty, "Theme.Window.Background");
        SetResourceReference(ForegroundProperty, "Theme.Text");
        // A local template wins over the system theme's window style.
        Template = BuildTemplate();
        // The system styles of radio buttons and check boxes set a fixed black foreground, which
        // would vanish on a dark background; these implicit styles give them the theme's text
        // colour and keep the rest of the system look.
        Resources[typeof(RadioButton)] = TextColoured(typeof(RadioButton));
        Resources[typeof(CheckBox)] = TextColoured(typeof(CheckBox));
    }

    private static Style TextColoured(Type type)
    {
        var style = new Style(type);
        style.Setters.Add(new Setter(ForegroundProperty, new DynamicResourceExtension("Theme.Text")));
        return style;
    }

    /// <summary>
    /// Background border → dock panel: the bar on top (title, subtitle, TitleBarContent on the
    /// right), then the window content inside an adorner layer, as the standard template has it.
    /// </summary>
    private static ControlTemplate BuildTemplate()
    {
        var title = new FrameworkElementFactory(typeof(TextBlock));
        title.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(TitleProperty));
        title.SetValue(TextBlock.FontSizeProperty, 16.0);
        title.SetValue(TextBlock.FontWeightProperty, FontWeights.SemiBold);
        title.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        title.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Accent");

        var subtitle = new FrameworkElementFactory(typeof(TextBlock));
        subtitle.SetValue(TextBlock.TextProperty, new TemplateBindingExtension(SubtitleProperty));
        subtitle.SetValue(TextBlock.FontSizeProperty, 13.0);
        subtitle.SetValue(TextBlock.TextTrimmingProperty, TextTrimming.CharacterEllipsis);
        subtitle.SetValue(MarginProperty, new Thickness(14, 0, 0, 0));
        subtitle.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        subtitle.SetResourceReference(TextBlock.ForegroundProperty, "Theme.Text.Dim");

        var titles = new FrameworkElementFactory(typeof(StackPanel));
        titles.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        titles.AppendChild(title);
        titles.AppendChild(subtitle);

        var extra = new FrameworkElementFactory(typeof(ContentPresenter));
        extra.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(TitleBarContentProperty));
        extra.SetValue(DockPanel.DockProperty, Dock.Right);
        extra.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);

        var barPanel = new FrameworkElementFactory(typeof(DockPanel));
        barPanel.AppendChild(extra);
        barPanel.AppendChild(titles);

        var bar = new FrameworkElementFactory(typeof(Border));
        bar.SetValue(DockPanel.DockProperty, Dock.Top);
        bar.SetValue(Border.PaddingProperty, new Thickness(14, 6, 8, 6));
        bar.SetValue(Border.BorderThicknessProperty, new Thickness(0, 0, 0, 1));
        bar.SetValue(MinHeightProperty, 40.0);
        bar.SetResourceReference(Border.BackgroundProperty, "Theme.Surface");
        bar.SetResourceReference(Border.BorderBrushProperty, "Theme.Border");
        bar.AppendChild(barPanel);

        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        var adorner = new FrameworkElementFactory(typeof(AdornerDecorator));
        adorner.AppendChild(content);

        var layout = new FrameworkElementFactory(typeof(DockPanel));
        layout.AppendChild(bar);
        layout.AppendChild(adorner);

        var root = new FrameworkElementFactory(typeof(Border));
        root.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        root.AppendChild(layout);

        return new ControlTemplate(typeof(ThemedWindow)) { VisualTree = root };
    }
}
