/*
 * Builds the listen page's view tree in code, binding each loading, data, submitting and finished
 * section's visibility to a view-model flag.
 */
using PeldaLin.MobileApp.ViewModels;
using System.ComponentModel;
using PeldaLin.MobileApp.Controls.Effects;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using AppResources = PeldaLin.MobileApp.Properties.Resources;

namespace PeldaLin.MobileApp.Views
{
	public partial class ListenPage : ContentPage
	{
		private ScrollView DataScroll;

		private static Color GetColor(string key)
		{
			return (Color)Application.Current.Resources[key];
		}

		/// <summary>
		/// The scroll view's -300 top margin pulls it over the 300-high header grid, so the header
		/// colour shows behind the player.
		/// </summary>
		private void InitializeComponent()
		{
			BackgroundColor = GetColor("background");
			SetValue(Xamarin.Forms.PlatformConfiguration.iOSSpecific.Page.UseSafeAreaProperty, false);

			var rootLayout = new StackLayout { Spacing = 0 };

			// Loading
			var loadingLayout = new StackLayout
			{
				Padding = new Thickness(0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			loadingLayout.SetBinding(VisualElement.IsVisibleProperty, "Loading_Show");
			loadingLayout.Children.Add(new ActivityIndicator { IsRunning = true });
			loadingLayout.Children.Add(new Label
			{
				HorizontalTextAlignment = TextAlignment.Center,
				Text = AppResources.Listen_UI_Loading
			});
			rootLayout.Children.Add(loadingLayout);

			// Loading failed
			var loadingFailLayout = new StackLayout
			{
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			loadingFailLayout.SetBinding(VisualElement.IsVisibleProperty, "LoadingFail_Show");
			var loadingFailLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
			loadingFailLabel.SetBinding(Label.TextProperty, "LoadingFail_Text");
			loadingFailLayout.Children.Add(loadingFailLabel);
			var loadingRetryButton = new Button
			{
				Padding = new Thickness(8),
				Text = AppResources.Listen_UI_Retry,
				BackgroundColor = GetColor("primary_dark"),
				TextColor = GetColor("icons")
			};
			loadingRetryButton.SetBinding(Button.CommandProperty, "LoadingFail_RetryCommand");
			loadingFailLayout.Children.Add(loadingRetryButton);
			rootLayout.Children.Add(loadingFailLayout);

			// Header background
			var headerGrid = new Grid
			{
				HeightRequest = 300,
				Padding = new Thickness(0),
				Margin = new Thickness(0),
				BackgroundColor = GetColor("primary_dark")
			};
			headerGrid.SetBinding(VisualElement.IsVisibleProperty, "Data_Show");
			headerGrid.Effects.Add(new SafeAreaPaddingEffect());
			rootLayout.Children.Add(headerGrid);

			// Data
			DataScroll = new ScrollView
			{
				Padding = new Thickness(0),
				Margin = new Thickness(0, -300, 0, 0),
				IsClippedToBounds = true,
				VerticalScrollBarVisibility = ScrollBarVisibility.Always,
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			DataScroll.SetBinding(VisualElement.IsVisibleProperty, "Data_Show");

			var dataLayout = new StackLayout();

			var playerLayout = new StackLayout
			{
				BackgroundColor = GetColor("primary_dark"),
				MinimumHeightRequest = 200
			};
			Grid.SetRow(playerLayout, 0);
			var playStopTap = new TapGestureRecognizer();
			playStopTap.SetBinding(TapGestureRecognizer.CommandProperty, "Data_PlayStopCommand");
			playerLayout.GestureRecognizers.Add(playStopTap);

			var menuLayout = new StackLayout
			{
				Margin = new Thickness(0, 0, 0, 0),
				Padding = new Thickness(8, 8, 24, 8),
				VerticalOptions = LayoutOptions.StartAndExpand,
				HorizontalOptions = LayoutOptions.EndAndExpand
			};
			var menuTap = new TapGestureRecognizer();
			menuTap.SetBinding(TapGestureRecognizer.CommandProperty, "Data_MenuCommand");
			menuLayout.GestureRecognizers.Add(menuTap);
			var menuImage = new Image
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Aspect = Aspect.AspectFill,
				Source = "ic_menu_black_24"
			};
			menuImage.SetValue(TintImageEffect.TintColorProperty, GetColor("icons"));
			menuLayout.Children.Add(menuImage);
			playerLayout.Children.Add(menuLayout);

			var playStopLayout = new StackLayout
			{
				Margin = new Thickness(0, 0, 0, 0),
				Padding = new Thickness(16),
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			var playStopImage = new Image
			{
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				Aspect = Aspect.AspectFill
			};
			playStopImage.SetValue(TintImageEffect.TintColorProperty, GetColor("accent"));
			playStopImage.SetBinding(Image.SourceProperty, "Data_PlayStopImage");
			playStopLayout.Children.Add(playStopImage);
			playerLayout.Children.Add(playStopLayout);

			var phraseLabel = new Label
			{
				Padding = new Thickness(8, 8, 8, 32),
				HorizontalOptions = LayoutOptions.CenterAndExpand,
				FontSize = Device.GetNamedSize(NamedSize.Medium, typeof(Label)),
				HorizontalTextAlignment = TextAlignment.Center,
				TextColor = GetColor("icons")
			};
			phraseLabel.SetBinding(Label.TextProperty, "Data_Phrase");
			playerLayout.Children.Add(phraseLabel);
			dataLayout.Children.Add(playerLayout);

			var formLayout = new StackLayout { BackgroundColor = GetColor("background") };

			var questionsSection = new StackLayout
			{
				Padding = new Thickness(8),
				VerticalOptions = LayoutOptions.FillAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand
			};
			Grid.SetRow(questionsSection, 1);
			questionsSection.Children.Add(new Label
			{
				Margin = new Thickness(0),
				Padding = new Thickness(0),
				TextColor = GetColor("secondary_text"),
				Text = AppResources.Listen_UI_QuestionPrompt
			});

			var questionsLayout = new StackLayout { Spacing = 0 };
			questionsLayout.SetBinding(BindableLayout.ItemsSourceProperty, "Data_Questions");
			BindableLayout.SetItemTemplate(questionsLayout, CreateQuestionTemplate());
			questionsSection.Children.Add(questionsLayout);

			var commentLayout = new StackLayout();
			commentLayout.SetBinding(VisualElement.IsVisibleProperty, "Data_AllowComments");
			commentLayout.Children.Add(new Label { Text = AppResources.Listen_UI_CommentPrompt });
			var commentFrame = new Frame
			{
				HasShadow = false,
				BorderColor = GetColor("divider")
			};
			var commentEditor = new Editor
			{
				IsSpellCheckEnabled = true,
				Keyboard = Keyboard.Text,
				MaxLength = 1000,
				HeightRequest = 120
			};
			commentEditor.Completed += Editor_Completed;
			commentEditor.SetBinding(Editor.TextProperty, "Data_Comment");
			commentFrame.Content = commentEditor;
			commentLayout.Children.Add(commentFrame);
			questionsSection.Children.Add(commentLayout);
			formLayout.Children.Add(questionsSection);

			var submitButton = new Button
			{
				Margin = new Thickness(8),
				VerticalOptions = LayoutOptions.EndAndExpand,
				HorizontalOptions = LayoutOptions.FillAndExpand,
				Text = AppResources.Listen_UI_Submit,
				BackgroundColor = GetColor("primary_dark"),
				TextColor = GetColor("icons")
			};
			Grid.SetRow(submitButton, 2);
			submitButton.SetBinding(Button.CommandProperty, "Data_SubmitCommand");
			formLayout.Children.Add(submitButton);
			dataLayout.Children.Add(formLayout);

			DataScroll.Content = dataLayout;
			rootLayout.Children.Add(DataScroll);

			// Submitting
			var submittingLayout = new StackLayout
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			submittingLayout.SetBinding(VisualElement.IsVisibleProperty, "Submitting_Show");
			submittingLayout.Children.Add(new ActivityIndicator { IsRunning = true });
			submittingLayout.Children.Add(new Label
			{
				HorizontalTextAlignment = TextAlignment.Center,
				Text = AppResources.Listen_UI_Sending
			});
			rootLayout.Children.Add(submittingLayout);

			// Submitting failed
			var submittingFailLayout = new StackLayout
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			submittingFailLayout.SetBinding(VisualElement.IsVisibleProperty, "SubmittingFail_Show");
			var submittingFailLabel = new Label { HorizontalTextAlignment = TextAlignment.Center };
			submittingFailLabel.SetBinding(Label.TextProperty, "SubmittingFail_Text");
			submittingFailLayout.Children.Add(submittingFailLabel);
			var submittingRetryButton = new Button
			{
				Padding = new Thickness(8),
				Text = AppResources.Listen_UI_Retry,
				BackgroundColor = GetColor("primary_dark"),
				TextColor = GetColor("icons")
			};
			submittingRetryButton.SetBinding(Button.CommandProperty, "SubmittingFail_RetryCommand");
			submittingFailLayout.Children.Add(submittingRetryButton);
			rootLayout.Children.Add(submittingFailLayout);

			// Finished
			var finishedLayout = new StackLayout
			{
				VerticalOptions = LayoutOptions.CenterAndExpand,
				HorizontalOptions = LayoutOptions.CenterAndExpand
			};
			finishedLayout.SetBinding(VisualElement.IsVisibleProperty, "Finished_Show");
			var finishedButton = new Button
			{
				Padding = new Thickness(8),
				Text = AppResources.Listen_UI_Finished,
				BackgroundColor = GetColor("primary_dark"),
				TextColor = GetColor("icons")
			};
			finishedButton.SetBinding(Button.CommandProperty, "Finished_LoadDataCommand");
			finishedLayout.Children.Add(finishedButton);
			rootLayout.Children.Add(finishedLayout);

			Content = rootLayout;
		}
	}
}
