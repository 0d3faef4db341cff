/*
 * A small badge control that shows a licence status word and colours its border to match. The
 * constructor and every change of the Text dependency property both go through UpdateBadge.
 * UpdateBadge copies the text into BadgeText and picks a brush from the application resources.
 */
using System.Windows;
using System.Windows.Controls;

namespace SOLRETOR.SLC.Client.UI.Controls
{
    /// <summary>
    /// Lisans durumu badge'i: "Kapali" / "Aktif".
    /// </summary>
    public partial class LicenseStatusBadge : UserControl
    {
        public static readonly DependencyProperty TextProperty =
            DependencyProperty.Register(
                nameof(Text),
                typeof(string),
                typeof(LicenseStatusBadge),
                new PropertyMetadata(null, OnPropertyChanged));

        public string? Text
        {
            get => (string?)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        public LicenseStatusBadge()
        {
            // InitializeComponent must run before UpdateBadge, because UpdateBadge writes to the
            // named elements BadgeText and BadgeBorder. With the null default, the first pass
            // shows empty text on the gray brush.
            InitializeComponent();
            UpdateBadge();
        }

        /// <summary>
        /// Static callback registered in the property metadata; it sends each change of Text to
        /// that instance's UpdateBadge.
        /// </summary>
        private static void OnPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is LicenseStatusBadge badge)
                badge.UpdateBadge();
        }

        private void UpdateBadge()
        {
            BadgeText.Text = Text ?? "";

            var resources = Application.Current;
            // Only "Aktif" gets AccentGreen; "Kapali", null (compared as empty) and any other text
            // all fall back to AccentGray.
            BadgeBorder.Background = (Text ?? "") switch
            {
                "Kapali" => (System.Windows.Media.Brush)resources.FindResource("AccentGray"),
                "Aktif"  => (System.Windows.Media.Brush)resources.FindResource("AccentGreen"),
                _        => (System.Windows.Media.Brush)resources.FindResource("AccentGray")
            };
        }
    }
}
