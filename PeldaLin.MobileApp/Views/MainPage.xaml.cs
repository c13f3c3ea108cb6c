using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PeldaLin.MobileApp.Properties;

namespace PeldaLin.MobileApp.Views
{
    /// <summary>
    /// Main tabbed page of the app.
    /// </summary>
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class MainPage : TabbedPage
    {
        /// <summary>
        /// Create this page, making sure all objects are initialized.
        /// </summary>
        public MainPage()
        {
            // Builds both tabs from MainPage.xaml; the StaticResource colours it uses must already
            // be defined.
            InitializeComponent();
        }
    }
}
