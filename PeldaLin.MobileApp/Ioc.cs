/*
 * Sets up one shared DryIoc container with the app's services, view models and pages, then offers
 * helpers that resolve from it. Initialise has to run before any Resolve call. Platform services
 * are fetched from Xamarin.Forms DependencyService through delegates, while other types are built
 * by the container.
 */
using System;
using DryIoc;
using Xamarin.Forms;

namespace PeldaLin.MobileApp
{
	public static class Ioc
	{
		/// <summary>
		/// Settable, so replacing it discards every registration; Initialise would then register
		/// everything again on the new container.
		/// </summary>
		public static Container Container { get; set; } = new Container();

		public static void Initialise()
		{
			// IDataService serves as the marker for a finished setup, so a second call returns at
			// once instead of registering twice.
			if (Container.IsRegistered<Services.IDataService>()) return;
			//Services
			Container.RegisterDelegate<Services.IAudioManager>(r => DependencyService.Get<Services.IAudioManager>(), Reuse.Singleton);
			Container.Register<Services.IDataService, Services.DataService>(Reuse.Singleton);
			Container.Register<Services.ISettingsService, Services.SettingsService>(Reuse.Singleton);
			// The delegate runs on first resolution only; Singleton reuse keeps that instance
			// afterwards.
			Container.RegisterDelegate<Services.IAnalyticsService>(r => DependencyService.Get<Services.IAnalyticsService>(), Reuse.Singleton);
			Container.RegisterDelegate<Services.IAdMobService>(r => DependencyService.Get<Services.IAdMobService>(), Reuse.Singleton);
			Container.Register<Services.IReviewService, Services.ReviewService>(Reuse.Singleton);
			//ViewModels
			Container.Register<ViewModels.HomeViewModel>(Reuse.Singleton);
			Container.Register<ViewModels.ListenViewModel>(Reuse.Singleton);
			Container.Register<ViewModels.SubmissionListViewModel>(Reuse.Singleton);
			// Transient, so each resolution creates a new SubmissionNewViewModel, unlike the
			// shared view models around it.
			Container.Register<ViewModels.SubmissionNewViewModel>(Reuse.Transient);
			Container.Register<ViewModels.SettingsViewModel>(Reuse.Singleton);
			Container.Register<ViewModels.DisclaimerViewModel>(Reuse.Singleton);
			//Views
			Container.Register<Views.SettingsPage>(Reuse.Singleton);
			// No reuse is given here, so the container's default reuse applies.
			Container.Register<Views.SubmissionNewPage>();

		}

		public static object Resolve(Type type) => Container.Resolve(type);
		public static T Resolve<T>() => Container.Resolve<T>();
		public static T Resolve<T>(object parameter)
		{
			// The instance is registered under its own type before resolving, so T can take it as a
			// constructor dependency; it stays registered for later resolutions.
			Container.UseInstance(parameter.GetType(), parameter);
			return Container.Resolve<T>();
		}
	}
}
