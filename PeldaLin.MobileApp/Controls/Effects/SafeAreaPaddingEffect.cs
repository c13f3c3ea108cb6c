using Xamarin.Forms;

namespace PeldaLin.MobileApp.Controls.Effects
{
    /// <summary>
    /// Pads the element by the device's safe area (notch, status bar); the platform half that
    /// applies the padding lives in the platform head.
    /// </summary>
    public class SafeAreaPaddingEffect : RoutingEffect
    {
        public SafeAreaPaddingEffect() : base("PeldaLin.SafeAreaPaddingEffect")
        {
        }
    }
}
