using System.Linq;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Controls.Effects
{
    /// <summary>
    /// Tints an image with the attached TintColor; setting the colour adds the effect, whose
    /// platform half in the platform head draws the tint.
    /// </summary>
    public class TintImageEffect : RoutingEffect
    {
        public static readonly BindableProperty TintColorProperty =
            BindableProperty.CreateAttached("TintColor", typeof(Color), typeof(TintImageEffect), Color.Default, propertyChanged: OnTintColorChanged);

        public static Color GetTintColor(BindableObject view) => (Color)view.GetValue(TintColorProperty);

        public static void SetTintColor(BindableObject view, Color value) => view.SetValue(TintColorProperty, value);

        public TintImageEffect() : base("PeldaLin.TintImageEffect")
        {
        }

        private static void OnTintColorChanged(BindableObject bindable, object oldValue, object newValue)
        {
            if (bindable is View view && !view.Effects.OfType<TintImageEffect>().Any())
            {
                view.Effects.Add(new TintImageEffect());
            }
        }
    }
}
