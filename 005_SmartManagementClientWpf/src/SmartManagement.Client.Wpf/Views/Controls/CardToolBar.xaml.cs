/*
 * Code-behind of a toolbar control that exposes a title, a caption and six command slots (save,
 * delete, preview, print, e-mail and close) as dependency properties, so that a hosting view can
 * bind its text and its view-model's commands onto the bar. Each CLR property is only a typed
 * wrapper over GetValue and SetValue on its registered field. No registration passes metadata, so
 * every value defaults to null and a change raises no callback.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace SmartManagement.Client.Wpf.Views.Controls;

/// <summary>
/// Barre d'outils d'une carte / d'un point de menu : titre, légende et commandes
/// d'enregistrement, de suppression, d'aperçu, d'impression, d'envoi par e-mail et de fermeture.
/// </summary>
public partial class CardToolBar : UserControl
{
    /// <summary>
    /// InitializeComponent builds the content declared in the matching XAML, so it must run before
    /// any named element of the control is touched.
    /// </summary>
    public CardToolBar()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Registering with nameof keeps the registered name identical to its CLR wrapper. XAML and
    /// bindings rely on that match to find the property, so renaming one without the other breaks
    /// those lookups.
    /// </summary>
    public static readonly DependencyProperty SaveCommandProperty =
        DependencyProperty.Register(nameof(SaveCommand), typeof(ICommand), typeof(CardToolBar));
    public static readonly DependencyProperty DeleteCommandProperty =
        DependencyProperty.Register(nameof(DeleteCommand), typeof(ICommand), typeof(CardToolBar));
    public static readonly DependencyProperty PreviewCommandProperty =
        DependencyProperty.Register(nameof(PreviewCommand), typeof(ICommand), typeof(CardToolBar));
    public static readonly DependencyProperty PrintCommandProperty =
        DependencyProperty.Register(nameof(PrintCommand), typeof(ICommand), typeof(CardToolBar));
    public static readonly DependencyProperty CloseCommandProperty =
        DependencyProperty.Register(nameof(CloseCommand), typeof(ICommand), typeof(CardToolBar));
    public static readonly DependencyProperty TitleProperty =
        DependencyProperty.Register(nameof(Title), typeof(string), typeof(CardToolBar));
    public static readonly DependencyProperty CaptionProperty =
        DependencyProperty.Register(nameof(Caption), typeof(string), typeof(CardToolBar));
    public static readonly DependencyProperty EmailCommandProperty =
        DependencyProperty.Register(nameof(EmailCommand), typeof(ICommand), typeof(CardToolBar));

    public string? Title
    {
        // WPF bindings and XAML set this value through SetValue directly and bypass the wrapper,
        // so logic added to these accessors would not run for them.
        get => (string?)GetValue(TitleProperty);
        set => SetValue(TitleProperty, value);
    }

    public string? Caption
    {
        get => (string?)GetValue(CaptionProperty);
        set => SetValue(CaptionProperty, value);
    }

    public ICommand? SaveCommand
    {
        get => (ICommand?)GetValue(SaveCommandProperty);
        set => SetValue(SaveCommandProperty, value);
    }

    public ICommand? DeleteCommand
    {
        get => (ICommand?)GetValue(DeleteCommandProperty);
        set => SetValue(DeleteCommandProperty, value);
    }

    public ICommand? PreviewCommand
    {
        get => (ICommand?)GetValue(PreviewCommandProperty);
        set => SetValue(PreviewCommandProperty, value);
    }

    public ICommand? PrintCommand
    {
        get => (ICommand?)GetValue(PrintCommandProperty);
        set => SetValue(PrintCommandProperty, value);
    }

    public ICommand? EmailCommand
    {
        get => (ICommand?)GetValue(EmailCommandProperty);
        set => SetValue(EmailCommandProperty, value);
    }

    public ICommand? CloseCommand
    {
        get => (ICommand?)GetValue(CloseCommandProperty);
        set => SetValue(CloseCommandProperty, value);
    }
}
