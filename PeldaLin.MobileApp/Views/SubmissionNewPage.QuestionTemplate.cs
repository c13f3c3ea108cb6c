/*
 * Builds the row template for one question on the new-submission page. Each row has a checkbox
 * bound to the question's Selected flag beside a gray panel. The panel holds the question text and
 * a wrapping row of answers, filled from the question's Answers collection and drawn with the
 * template from CreateAnswerTemplate.
 */
using PeldaLin.MobileApp.ViewModels;
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Views
{
    public partial class SubmissionNewPage : ContentPage
    {
        private DataTemplate CreateQuestionTemplate()
        {
            // The factory runs once per displayed item, so each question gets its own controls,
            // and bindings resolve against that item.
            return new DataTemplate(() =>
            {
                var grid = new Grid { HorizontalOptions = LayoutOptions.FillAndExpand };
                // The fixed 32-unit column holds the checkbox, and the star column gives all
                // remaining width to the content panel.
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(32) });
                grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Star });
                grid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

                var selectedCheckBox = new CheckBox();
                selectedCheckBox.SetBinding(CheckBox.IsCheckedProperty, nameof(SubmissionNewQuestionViewModel.Selected));
                Grid.SetColumn(selectedCheckBox, 0);
                grid.Children.Add(selectedCheckBox);

                var contentStack = new StackLayout
                {
                    HorizontalOptions = LayoutOptions.FillAndExpand,
                    VerticalOptions = LayoutOptions.StartAndExpand,
                    Padding = new Thickness(0),
                    Margin = new Thickness(0),
                    BackgroundColor = Color.LightGray
                };
                Grid.SetColumn(contentStack, 1);

                var questionLabel = new Label { Padding = new Thickness(0, 0, 0, 0) };
                // A dynamic resource lets the text color follow later changes to "primary_text".
                questionLabel.SetDynamicResource(Label.TextColorProperty, "primary_text");
                questionLabel.SetBinding(Label.TextProperty, nameof(SubmissionNewQuestionViewModel.Text));
                contentStack.Children.Add(questionLabel);

                var answersLayout = new FlexLayout
                {
                    Margin = new Thickness(0),
                    Direction = FlexDirection.Row,
                    Padding = new Thickness(4, -6, 4, 12),
                    Wrap = FlexWrap.Wrap
                };
                FlexLayout.SetGrow(answersLayout, 1f);
                answersLayout.SetBinding(BindableLayout.ItemsSourceProperty, nameof(SubmissionNewQuestionViewModel.Answers));
                // A new answer template is created for every question row built.
                BindableLayout.SetItemTemplate(answersLayout, CreateAnswerTemplate());
                contentStack.Children.Add(answersLayout);

                grid.Children.Add(contentStack);
                return grid;
            });
        }
    }
}
