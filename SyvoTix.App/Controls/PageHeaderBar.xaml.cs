/*
 * A header control with four dependency properties. Changes to title, subtitle and actions are
 * pushed by change callbacks into elements named in the XAML. The glyph has no callback and is
 * only stored for bindings to read.
 */
using System.Windows;
using System.Windows.Controls;

namespace SyvoTix.App.Controls;

public partial class PageHeaderBar : UserControl
{
    /// <summary>
    /// The callback runs only when the value actually changes, and it shows a null title as empty
    /// text.
    /// </summary>
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(
            nameof(Title),
            typeof(string),
            typeof(PageHeaderBar),
            new PropertyMetadata(string.Empty, static (d, e) =>
            {
                var control = (PageHeaderBar)d;
                control.TitleText.Text = e.NewValue as string ?? string.Empty;
            }));

    public static readonly DependencyProperty SubtitleProperty =
        DependencyProperty.Register(
            nameof(Subtitle),
            typeof(string),
            typeof(PageHeaderBar),
            new PropertyMetadata(string.Empty, static (d, e) =>
            {
                var control = (PageHeaderBar)d;
                control.SubtitleText.Text = e.NewValue as string ?? string.Empty;
            }));

    /// <summary>
    /// With no change callback, this value reaches the view only through something that binds to
    /// Glyph.
    /// </summary>
    public static readonly DependencyProperty GlyphProperty =
        DependencyProperty.Register(
            nameof(Glyph),
            typeof(string),
            typeof(PageHeaderBar),
            new PropertyMetadata("\uE8A5"));

    /// <summary>
    /// No default is given, so the value starts as null. The callback passes any object, such as a
    /// panel of buttons, to ActionsHost as its content.
    /// </summary>
    public static readonly DependencyProperty ActionsProperty =
        DependencyProperty.Register(
            nameof(Actions),
            typeof(object),
            typeof(PageHeaderBar),
            new PropertyMetadata(propertyChangedCallback: static (d, e) =>
            {
                var control = (PageHeaderBar)d;
                control.ActionsHost.Content = e.NewValue;
            }));

    public PageHeaderBar()
    {
        InitializeComponent();

        // Change callbacks do not fire for default values, so the empty defaults are copied in
        // here. This must happen after InitializeComponent, which creates the named elements.
        TitleText.Text = Title;
        SubtitleText.Text = Subtitle;
    }

    public string Title
    {
        get => (string)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string Subtitle
    {
        get => (string)GetValue(SubtitleProperty);
        set => SetValue(SubtitleProperty, value);
    }

    public string Glyph
    {
        get => (string)GetValue(GlyphProperty);
        set => SetValue(GlyphProperty, value);
    }

    public object? Actions
    {
        get => GetValue(ActionsProperty);
        set => SetValue(ActionsProperty, value);
    }
}
