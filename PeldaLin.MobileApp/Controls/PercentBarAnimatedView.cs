/*
 * Draws the bar as a two-column grid whose star widths split in proportion to Value, coloured from
 * the app's resources, and resets both widths whenever Value changes.
 */
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Controls
{
    /// <summary>
    /// A horizontal bar filled to the share Value (0 to 1); no value shows an empty bar.
    /// </summary>
    public class PercentBarAnimatedView : ContentView
    {
        public static readonly BindableProperty ValueProperty =
            BindableProperty.Create(nameof(Value), typeof(double?), typeof(PercentBarAnimatedView), null, propertyChanged: (b, o, n) => ((PercentBarAnimatedView)b).UpdateBar());

        private readonly Grid _grid;

        public PercentBarAnimatedView()
        {
            _grid = new Grid { ColumnSpacing = 0, HeightRequest = 12, VerticalOptions = LayoutOptions.Center };
            _grid.ColumnDefinitions.Add(new ColumnDefinition());
            _grid.ColumnDefinitions.Add(new ColumnDefinition());
            // The colours come from the application's resources under the keys accent and divider;
            // a missing key throws when the control is built.
            _grid.Children.Add(new BoxView { Color = (Color)Application.Current.Resources["accent"] }, 0, 0);
            _grid.Children.Add(new BoxView { Color = (Color)Application.Current.Resources["divider"] }, 1, 0);
            Content = _grid;
            // Sets the widths for the default null Value, giving 0* and 1*: an empty bar.
            UpdateBar();
        }

        public double? Value
        {
            get => (double?)GetValue(ValueProperty);
            set => SetValue(ValueProperty, value);
        }

        private void UpdateBar()
        {
            var share = Value ?? 0;
            // Value 0.3 gives widths 0.3* and 0.7*, so the accent column takes 30% of the width.
            _grid.ColumnDefinitions[0].Width = new GridLength(share, GridUnitType.Star);
            _grid.ColumnDefinitions[1].Width = new GridLength(1 - share, GridUnitType.Star);
        }
    }
}
