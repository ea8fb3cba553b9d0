using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using RenroLor.Desktop.ViewModels;

namespace RenroLor.Desktop.Views
{
    public partial class StudioView : UserControl
    {
        public StudioView()
        {
            InitializeComponent();
            MarkedList.ItemTemplate = new FuncDataTemplate<MarkedClipRow>((_, _) => (Control)StudioTemplates.BuildMarkedClipRow(null!));
            // Tunnel routing reaches this view before the focused child, so shortcuts fire even
            // over text boxes and lists.
            AddHandler(
                InputElement.KeyDownEvent,
                OnKey,
                RoutingStrategies.Tunnel);
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            // Taking focus lets keys arrive before anything is clicked.
            Focus();
        }

        private void OnKey(object? sender, KeyEventArgs e)
        {
            if (DataContext is not StudioViewModel studio)
                return;

            var fromTextBox = e.Source is TextBox;
            var ctrl = e.KeyModifiers == KeyModifiers.Control;

            // Order matters: Ctrl+S and Ctrl+Enter work everywhere, Ctrl+D everywhere but text
            // boxes, and plain keys are skipped in controls that use them. Modifiers must match
            // exactly, so Ctrl+Shift+S matches nothing.
            RelayCommand? command =
                e.Key == Key.S && ctrl ? studio.SaveCommand :
                e.Key == Key.Enter && ctrl ? studio.TestCommand :
                e.Key == Key.D && ctrl && !fromTextBox ? studio.DuplicateRuleCommand :
                fromTextBox || e.Source is ComboBox or Slider or ListBoxItem or ListBox or RangeBase ? null :
                e.Key == Key.Delete && e.KeyModifiers == KeyModifiers.None ?
                    studio.DeleteRuleCommand :
                e.Key == Key.Left && e.KeyModifiers == KeyModifiers.Shift ? studio.SecondBackCommand :
                e.Key == Key.Right && e.KeyModifiers == KeyModifiers.Shift ? studio.SecondForwardCommand :
                (e.Key == Key.Left || e.Key == Key.OemComma) && e.KeyModifiers == KeyModifiers.None ? studio.FrameBackCommand :
                (e.Key == Key.Right || e.Key == Key.OemPeriod) && e.KeyModifiers == KeyModifiers.None ? studio.FrameForwardCommand :
                e.Key == Key.Up && e.KeyModifiers == KeyModifiers.None ? studio.PreviousMomentCommand :
                e.Key == Key.Down && e.KeyModifiers == KeyModifiers.None ? studio.NextMomentCommand :
                e.Key == Key.Escape && e.KeyModifiers == KeyModifiers.None ? studio.BackCommand :
                null;

            // Only an executed command marks the key handled, so disabled commands leave it to the
            // focused control.
            if (command == null || !command.CanExecute(null))
                return;

            command.Execute(null);
            e.Handled = true;
        }
    }
}
