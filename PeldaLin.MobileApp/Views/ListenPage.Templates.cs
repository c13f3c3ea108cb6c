/*
 * Builds the data templates for the listen page's questions. Each question item becomes a label
 * bound to its Text, followed by a wrapping row of answer tiles bound to its Answers. Colors are
 * looked up through FindStaticResource, which checks the page's resources before the
 * application's, so the page can override shared values.
 */
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace PeldaLin.MobileApp.Views {
    public partial class ListenPage : ContentPage {

        /// <summary>
        /// The factory runs once per question item, so each item gets its own StackLayout, and the
        /// binding paths resolve against that item as a ListenQuestionViewModel.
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

                // The negative top padding of -6 pulls the tiles up toward the question label;
                // Wrap lets the tiles flow onto further rows instead of overflowing the width.
                var answersLayout = new FlexLayout {
                    Margin = new Thickness(0),
                    Direction = FlexDirection.Row,
                    Padding = new Thickness(8, -6, 8, 16),
                    Wrap = FlexWrap.Wrap
                };
                answersLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(ListenQuestionViewModel.Answers));
                // CreateAnswerTemplate is called inside the factory, so every question item gets
                // its own answer DataTemplate instance.
                BindableLayout.SetItemTemplate(answersLayout, CreateAnswerTemplate());
                questionLayout.Children.Add(answersLayout);

                return questionLayout;
            });
        }

        /// <summary>
        /// One answer tile: an outer frame that sends SelectAnswerCommand with the tile's Index when
        /// tapped, an inner frame, and the answer text; both frames and the label follow the
        /// tile's selected style.
        /// </summary>
        private DataTemplate CreateAnswerTemplate() {
            return new DataTemplate(() => {
                var outerFrame = new Frame {
                    Padding = new Thickness(0),
                    Margin = new Thickness(4),
                    HasShadow = false,
                    BorderColor = (Color)FindStaticResource("secondary_text")
                };
                // A Style only supplies values for properties with no local value, so the
                // BorderColor set above stays in force over any BorderColor setter in StyleFrame.
                outerFrame.SetBinding(StyleProperty, nameof(ListenQuestionAnswerViewModel.StyleFrame));
                var tap = new TapGestureRecognizer();
                tap.SetBinding(TapGestureRecognizer.CommandProperty, nameof(ListenQuestionAnswerViewModel.SelectAnswerCommand));
                // The bound Index goes to the command as its parameter, so the command is told
                // which tile was tapped.
                tap.SetBinding(TapGestureRecognizer.CommandParameterProperty, nameof(ListenQuestionAnswerViewModel.Index));
                outerFrame.GestureRecognizers.Add(tap);

                var innerFrame = new Frame {
                    Margin = new Thickness(2),
                    IsTabStop = true,
                    Padding = new Thickness(0),
                    HasShadow = false
                };
                innerFrame.SetBinding(StyleProperty, nameof(ListenQuestionAnswerViewModel.StyleFrame));

                var answerLabel = new Label {
                    VerticalTextAlignment = TextAlignment.Center,
                    FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
                    Padding = new Thickness(5, 1, 8, 1),
                    Margin = new Thickness(0),
                    CharacterSpacing = 0,
                    LineBreakMode = LineBreakMode.NoWrap,
                    MaxLines = 1
                };
                answerLabel.SetBinding(StyleProperty, nameof(ListenQuestionAnswerViewModel.StyleLabel));
                answerLabel.SetBinding(Label.TextProperty, nameof(ListenQuestionAnswerViewModel.Text));
                innerFrame.Content = answerLabel;
                outerFrame.Content = innerFrame;

                return outerFrame;
            });
        }

        private object FindStaticResource(string key) {
            if (Resources != null && Resources.TryGetValue(key, out var value))
                return value;
            // If the key is found in neither dictionary, the indexer throws rather than returning
            // null.
            return Application.Current.Resources[key];
        }
    }
}
