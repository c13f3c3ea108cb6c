/*
 * Xamarin.Forms page that takes its view model from the container, passes its appearing and
 * disappearing events on to that view model, and sends tapped list items to the view model's
 * view-submission command.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

using PeldaLin.MobileApp.ViewModels;

namespace PeldaLin.MobileApp.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SubmissionListPage : ContentPage
    {
        public SubmissionListPage()
        {
            InitializeComponent();
            // Resolved after InitializeComponent, so the view model becomes the binding source for
            // the whole page.
            BindingContext = Ioc.Resolve<SubmissionListViewModel>();
        }

        protected override async void OnAppearing()
        {
            base.OnAppearing();
            (BindingContext as ViewModelBase).Appearing();
        }

        protected override void OnDisappearing()
        {
            base.OnDisappearing();
            (BindingContext as ViewModelBase).Disappearing();
        }

        void ListView_ItemTapped(object sender, ItemTappedEventArgs e)
        {
            var vm = BindingContext as SubmissionListViewModel;
            // The tapped item is the command parameter; when CanExecute rejects it, the tap does
            // nothing.
            if (vm.Command_ViewSubmission.CanExecute(e.Item))
            {
                vm.Command_ViewSubmission.Execute(e.Item);
            }
        }
    }
}
