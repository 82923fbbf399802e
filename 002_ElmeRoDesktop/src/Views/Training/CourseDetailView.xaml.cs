/*
 * Code-behind for a course-detail view defined entirely in its XAML.
 */
using System.Windows.Controls;

namespace ElmeRo.Desktop.Views.Training;

public partial class CourseDetailView : UserControl
{
    public CourseDetailView() => InitializeComponent();
}
