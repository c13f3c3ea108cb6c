/*
 * Keeps two tokens and a first-time flag in Preferences, caching each in a field loaded when the
 * service is created. Setters update the cache and the stored value together. Reset clears only
 * the two tokens.
 */
using Xamarin.Essentials;

namespace PeldaLin.MobileApp.Services
{
	public class SettingsService : ISettingsService
	{
		public SettingsService()
		{
		}

		public void Reset()
		{
			// Removes the stored keys and clears the cached fields, so the tokens read as missing.
			Preferences.Remove(nameof(PrivateToken));
			Preferences.Remove(nameof(PublicToken));
			_privateToken = "";
			_publicToken = "";
		}

		/// <summary>
		/// Read once at construction; a missing key yields an empty string.
		/// </summary>
		private string _privateToken = Preferences.Get(nameof(PrivateToken), "");
		public string PrivateToken
		{
			get => _privateToken;
			set
			{
				_privateToken = value;
				Preferences.Set(nameof(PrivateToken), value);
			}
		}

		private string _publicToken = Preferences.Get(nameof(PublicToken), "");
		public string PublicToken
		{
			get => _publicToken;
			set
			{
				_publicToken = value;
				Preferences.Set(nameof(PublicToken), value);
			}
		}

		/// <summary>
		/// Defaults to true when never stored; Reset leaves this value in place.
		/// </summary>
		private bool _firstTime = Preferences.Get(nameof(FirstTime), true);
		public bool FirstTime
		{
			get => _firstTime;
			set
			{
				_firstTime = value;
				Preferences.Set(nameof(FirstTime), value);
			}
		}
	}
}
