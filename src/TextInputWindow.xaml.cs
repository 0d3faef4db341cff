/*
 * Shows a modal single-line text prompt. The caller passes a title, label, starting text and
 * maximum length, then reads Kaydedildi and InputValue after ShowDialog. Only Save copies the text
 * and sets Kaydedildi; close and cancel leave InputValue empty.
 */
using System.Windows;

namespace SOLRETOR.SLC.Client.UI;

public partial class TextInputWindow : Window
{
    public bool Kaydedildi { get; private set; }
    public string InputValue { get; private set; } = string.Empty;
    
    public TextInputWindow(string title, string label, string defaultValue, int maxLength)
    {
        InitializeComponent();
        
        Title = title;
        LabelText.Text = label;
        // A null default becomes empty text.
        InputTextBox.Text = defaultValue ?? string.Empty;
        // In a WPF TextBox a MaxLength of 0 means no limit.
        InputTextBox.MaxLength = maxLength;
    }
    
    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (e.ClickCount == 1)
        {
            DragMove();
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        Kaydedildi = false;
        Close();
    }
    
    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        Kaydedildi = false;
        Close();
    }
    
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        // Copied before closing so the text is still available once the window is gone.
        InputValue = InputTextBox.Text;
        Kaydedildi = true;
        Close();
    }
}
