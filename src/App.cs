using Xamarin.Forms;

namespace MotionSource
{
	// The application that each phone platform starts.
	public class App : Application
	{
		public App()
		{
			MainPage = new MainPage();
		}
	}
}
