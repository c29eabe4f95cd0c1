// The start: the platform's part, done headless.
using System;
using MotionSource;
using Xamarin.Forms;

// Alerts the page raises are printed as title and message.
HeadlessPlatform.Init();
MainPage page = (MainPage) new App().MainPage;
HeadlessPlatform.Show(page, alert => Console.WriteLine(alert.Title + ": " + alert.Message));
foreach (InterfaceDetails details in page.Model.Interfaces) {
	Console.WriteLine(details);
}
// Given an address and a port, the server runs through the page's own controls until Enter is
// pressed, then is switched off.
if (args.Length == 2) {
	page.FindByName<Entry>("AddressEntry").Text = args[0];
	page.FindByName<Entry>("PortEntry").Text = args[1];
	page.FindByName<Switch>("ServerSwitch").IsToggled = true;
	Console.WriteLine("Enter stops");
	Console.ReadLine();
	page.FindByName<Switch>("ServerSwitch").IsToggled = false;
}
