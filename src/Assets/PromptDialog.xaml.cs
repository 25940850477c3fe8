/*
 * Asks for one line of text. The caller reads Result once the window has closed: the text when OK
 * or Enter is used, null when the dialog is cancelled (Cancel, Escape or closing it any other way).
 * The constructor copies the owner's brushes that the XAML reads into the dialog's own resources,
 * fills in the title, label and default text, and wires the keyboard and drag handlers.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace CysaTra.Assets
{
    public partial class PromptDialog : Window
    {
        /// <summary>
        /// Stays null unless OK or Enter is used, so closing the window any other way reads as a
        /// cancel.
        /// </summary>
        public string? Result { get; private set; } = null;

        public PromptDialog(string title, string label, string defaultValue, Window owner)
        {
            InitializeComponent();
            Owner = owner;
            Title = title;

            // Copy the main window's brushes that the dialog's XAML reads, so the dialog follows
            // its light/dark palette.
            var brushKeys = new[]
            {
                "AccentBrush", "PillBackground", "EditorBackground", "DividerColor", "PrimaryText", "SubtleText"
            };
            foreach (var key in brushKeys)
            {
                if (owner.TryFindResource(key) is SolidColorBrush src)
                    Resources[key] = new SolidColorBrush(src.Color);
            }

            TitleText.Text = title;
            LabelText.Text = label;
            InputBox.Text = defaultValue;

            // Keyboard shortcuts: Escape = cancel, Enter = OK
            KeyDown += (_, e) =>
            {
                if (e.Key == Key.Escape) { Result = null; Close(); e.Handled = true; }
                if (e.Key == Key.Enter) { Result = InputBox.Text; Close(); e.Handled = true; }
            };

            // Drag anywhere on the dialog to move it (it has no title bar)
            MouseLeftButtonDown += (_, e) =>
            {
                if (e.ButtonState == MouseButtonState.Pressed) DragMove();
            };

            // The default text is selected, so typing replaces it.
            Loaded += (_, _) => { InputBox.Focus(); InputBox.SelectAll(); };
        }

        private void Cancel_Click(object sender, MouseButtonEventArgs e)
        {
            Result = null;
            e.Handled = true; // the window's drag handler must not run on a closed window
            Close();
        }

        private void Ok_Click(object sender, MouseButtonEventArgs e)
        {
            Result = InputBox.Text;
            e.Handled = true;
            Close();
        }
    }
}
