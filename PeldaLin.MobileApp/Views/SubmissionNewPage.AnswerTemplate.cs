/*
 * Builds a DataTemplate that shows each bound item as a one-line caption label inside two nested
 * frames. The frames and label take their styles and border colour from resources, which are
 * looked up first on the page and then on the application.
 */
using Xamarin.Forms;

namespace PeldaLin.MobileApp.Views
{
    public partial class SubmissionNewPage : ContentPage
    {
        private DataTemplate CreateAnswerTemplate()
        {
            // Checks the page's resources before the application's and returns null when neither
            // holds the key. A null result leaves the `as Style` casts null, so the controls keep
            // their default styling.
            object FindResource(string key)
            {
                if (Resources != null && Resources.TryGetValue(key, out var value))
                {
                    return value;
                }
                if (Application.Current != null && Application.Current.Resources.TryGetValue(key, out value))
                {
                    return value;
                }
                return null;
            }

            return new DataTemplate(() =>
            {
                var outerFrame = new Frame
                {
                    Padding = new Thickness(0),
                    Margin = new Thickness(4),
                    HasShadow = false
                };
                var borderColor = FindResource("secondary_text");
                // The pattern match skips a missing or non-Color resource, so the outer frame
                // keeps its default border.
                if (borderColor is Color color)
                {
                    outerFrame.BorderColor = color;
                }
                outerFrame.Style = FindResource("QuestionFrame") as Style;

                var innerFrame = new Frame
                {
                    Margin = new Thickness(2),
                    IsTabStop = true,
                    Padding = new Thickness(0)
                };
                innerFrame.Style = FindResource("QuestionFrame") as Style;
                innerFrame.HasShadow = false;

                // NoWrap together with MaxLines 1 keeps each answer on a single line.
                var label = new Label
                {
                    VerticalTextAlignment = TextAlignment.Center,
                    Padding = new Thickness(5, 1, 8, 1),
                    Margin = new Thickness(0),
                    FontSize = Device.GetNamedSize(NamedSize.Caption, typeof(Label)),
                    CharacterSpacing = 0,
                    LineBreakMode = LineBreakMode.NoWrap,
                    MaxLines = 1
                };
                label.Style = FindResource("QuestionLabel") as Style;
                // The "." path binds the label text to the item itself rather than to one of its
                // properties.
                label.SetBinding(Label.TextProperty, ".");

                innerFrame.Content = label;
                outerFrame.Content = innerFrame;
                return outerFrame;
            });
        }
    }
}
