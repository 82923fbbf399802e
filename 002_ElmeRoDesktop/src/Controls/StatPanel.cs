/*
 * Defines a content control whose title, optional subtitle, panel state, actions content, retry
 * command and body height are dependency properties, so markup can bind or style them. None of
 * them registers a change callback, so setting one runs no code here; any visual reaction to State
 * or RetryCommand has to come from the control's template or style. BodyHeight defaults to 260
 * when never set, and the other properties start at their type's default.
 */
using ElmeRo.Core.ViewModels.Statistics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElmeRo.Desktop.Controls;

public sealed class StatPanel : ContentControl
{
    public static readonly DependencyProperty TitleProperty = DependencyProperty.Register(nameof(Title), typeof(string), typeof(StatPanel));
    public static readonly DependencyProperty SubtitleProperty = DependencyProperty.Register(nameof(Subtitle), typeof(string), typeof(StatPanel));
    public static readonly DependencyProperty StateProperty = DependencyProperty.Register(nameof(State), typeof(PanelState), typeof(StatPanel));
    public static readonly DependencyProperty ActionsProperty = DependencyProperty.Register(nameof(Actions), typeof(object), typeof(StatPanel));
    public static readonly DependencyProperty RetryCommandProperty = DependencyProperty.Register(nameof(RetryCommand), typeof(ICommand), typeof(StatPanel));
    public static readonly DependencyProperty BodyHeightProperty = DependencyProperty.Register(nameof(BodyHeight), typeof(double), typeof(StatPanel), new PropertyMetadata(260.0));

    public string Title { get => (string)GetValue(TitleProperty); set => SetValue(TitleProperty, value); }
    public string? Subtitle { get => (string?)GetValue(SubtitleProperty); set => SetValue(SubtitleProperty, value); }
    public PanelState State { get => (PanelState)GetValue(StateProperty); set => SetValue(StateProperty, value); }
    public object? Actions { get => GetValue(ActionsProperty); set => SetValue(ActionsProperty, value); }
    public ICommand RetryCommand { get => (ICommand)GetValue(RetryCommandProperty); set => SetValue(RetryCommandProperty, value); }
    public double BodyHeight { get => (double)GetValue(BodyHeightProperty); set => SetValue(BodyHeightProperty, value); }
}
