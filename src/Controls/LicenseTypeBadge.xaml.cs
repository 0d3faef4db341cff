/*
 * A badge control that shows a licence type word and colours its border by it. The constructor and
 * the Text property's change callback both call UpdateBadge. UpdateBadge sets BadgeText and
 * chooses a brush from the application resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace SOLRETOR.SLC.Client.UI.Controls
{
    /// <summary>
    /// Lisans türü badge'i: "Süreli" / "Süresiz".
    /// </summary>
    public partial class LicenseTypeBadge : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(LicenseTypeBadge),
                new PropertyMetadata(null, OnPropertyChanged));

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public LicenseTypeBadge()
        {
            // The named elements exist only after InitializeComponent, so it has to come before
            // the first UpdateBadge. That first call renders the null default as empty text.
            InitializeComponent();
            UpdateBadge();
        }

        /// <summary>
        /// Routes every Text change, including ones made through bindings, to the owning instance.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LicenseTypeBadge badge)
                badge.UpdateBadge();
        }

        private void UpdateBadge()
        {
            BadgeText.Text = Text ?? "";

            var resources = Application.Current;
            // The match is exact, so only "Süresiz" gets AccentTeal. "Süreli", null and any text
            // that differs in case or accents fall back to AccentPurple.
            BadgeBorder.Background = (Text ?? "") switch
            {
                "Süreli"  => (System.Windows.Media.Brush)resources.FindResource("AccentPurple"),
                "Süresiz" => (System.Windows.Media.Brush)resources.FindResource("AccentTeal"),
                _         => (System.Windows.Media.Brush)resources.FindResource("AccentPurple")
            };
        }
    }
}
