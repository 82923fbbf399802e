using CommunityToolkit.Mvvm.ComponentModel;
using ElmeRo.Core.Training;

namespace ElmeRo.Core.ViewModels.Training;

/// <summary>One tab of the course list (v2 only): the filter it loads, its label and whether it is on.</summary>
public sealed partial class CourseTabViewModel(CourseTab tab, string label) : ObservableObject
{
    public CourseTab Tab { get; } = tab;

    /// <summary>Relabelled on a language change.</summary>
    [ObservableProperty]
    private string _label = label;

    [ObservableProperty]
    private bool _isSelected;
}
