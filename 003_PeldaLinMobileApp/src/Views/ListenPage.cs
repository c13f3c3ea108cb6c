using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views {
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class ListenPage : ContentPage {

        /// <summary>
        /// Builds one question's view: its text on top, then its answers in a wrapping row. Each
        /// item gets a fresh layout, and both bindings resolve against that item's
        /// ListenQuestionViewModel.
        /// </summary>
        private DataTemplate CreateQuestionTemplate() {
            return new DataTemplate(() => {
                var questionLayout = new StackLayout();

                var questionLabel = new Label {
                    Padding = new Thickness(0, 0, 0, 0),
                    TextColor = (Color)FindStaticResource("primary_text")
                };
                questionLabel.SetBinding(Label.TextProperty, nameof(ListenQuestionViewModel.Text));
                questionLayout.Children.Add(questionLabel);

                var answersLayout = new FlexLayout {
                    Margin = new Thickness(0),
                    Direction = FlexDirection.Row,
                    Padding = new Thickness(8, -6, 8, 16),
                    Wrap = FlexWrap.Wrap
                };
                answersLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ListenQuestionViewModel.Answers));
                // Answers render through BindableLayout because FlexLayout has no item template of
                // its own.
                BindableLayout.SetItemTemplate(answersLayout, CreateAnswerTemplate());
                questionLayout.Children.Add(answersLayout);

                return questionLayout;
            });
        }

        /// <summary>
        /// Page resources take precedence. A key missing in both places throws from the application
        /// dictionary's indexer.
        /// </summary>
        private object FindStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            return Application.Current.Resources[key];
        }
    }
}
