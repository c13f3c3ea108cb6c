/*
 * Code-behind for a page that gets its view model through the constructor, gives the questions
 * layout a code-built item template, and passes the page's appearing and disappearing events on to
 * that view model.
 */
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmissionNewPage : ContentPage
    {
        public SubmissionNewPage(SubmissionNewViewModel viewModel)
        {
            InitializeComponent();
            BindableLayout.SetItemTemplate(QuestionsLayout, CreateQuestionTemplate());

            // Both lifecycle overrides cast BindingContext to ViewModelBase, so any later binding
            // context must derive from it or showing the page will throw.
            BindingContext = viewModel;
        }

        protected override void OnAppearing()
        {
            base.OnAppearing();

            ((ViewModelBase)BindingContext).Appearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();

            ((ViewModelBase)BindingContext).Disappearing();
        }
    }
}
