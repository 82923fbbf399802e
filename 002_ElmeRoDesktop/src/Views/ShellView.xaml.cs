/*
 * Makes a typed slash jump to the visible menu search box, unless a text field already has
 * keyboard focus.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ElmeRo.Desktop.Views;

public partial class ShellView : UserControl
{
    public ShellView()
    {
        InitializeComponent();

        PreviewTextInput += OnPreviewTextInput;
    }

    private void OnPreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Any other character, or a slash typed into a text box, password box or editable combo
        // box, passes through untouched.
        bool typingElsewhere = e.Text != "/" ||
            Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or PasswordBox or ComboBox { IsEditable: true };
        if (typingElsewhere)
        {
            return;
        }
        if (!MenuSearchBox.IsVisible)
        {
            return;
        }
        MenuSearchBox.Focus();
        // Marking the input handled keeps the slash itself from being entered as text.
        e.Handled = true;
    }
}
