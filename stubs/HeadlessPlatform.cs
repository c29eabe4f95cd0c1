// Stand-in for a Xamarin.Forms platform, none of which runs here: it draws nothing, runs
// main-thread work at once and hands a shown page's alerts to its host.
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace MotionSource
{
	public class HeadlessPlatform : IPlatformServices, ISystemResourcesProvider
	{
		public static void Init()
		{
			Device.PlatformServices = new HeadlessPlatform();
			DependencyService.Register<ISystemResourcesProvider, HeadlessPlatform>();
		}

		public static void Show(Page page, Action<AlertArguments> onAlert)
		{
			page.IsPlatformEnabled = true;
			MessagingCenter.Subscribe<Page, AlertArguments>(page, Page.AlertSignalName, (sender, alert) => onAlert(alert), page);
		}

		public bool IsInvokeRequired => false;
		public string RuntimePlatform => "Headless";
		public OSAppTheme RequestedTheme => OSAppTheme.Unspecified;
		public void BeginInvokeOnMainThread(Action action) => action();
		public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();
		public IResourceDictionary GetSystemResources() => new ResourceDictionary();
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes) => 14;
		public Color GetNamedColor(string name) => Color.Default;
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => default;
		public Ticker CreateTicker() => null;
		public string GetHash(string input) => null;
		public string GetMD5Hash(string input) => null;
		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => null;
		public IIsolatedStorageFile GetUserStoreForApplication() => null;
		public void OpenUriAction(Uri uri) { }
		/// <summary>
		/// Does nothing here, so Device.StartTimer callbacks never run. A real platform calls them
		/// at each interval until they return false.
		/// </summary>
		public void StartTimer(TimeSpan interval, Func<bool> callback) { }
		public void QuitApplication() { }
	}
}
