using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Numerics;
using Xamarin.Forms;
using Xunit;

// Xamarin.Forms keeps static state.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MotionSource.Tests
{
	public class AppTests : IDisposable
	{
		readonly List<string> alerts = new();
		MainPage page;

		public AppTests()
		{
			// On Linux, LocalApplicationData follows XDG_DATA_HOME, so the settings file lands in
			// the temp folder. The next line deletes any file an earlier test left there.
			Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.GetTempPath());
			File.Delete(Path.GetTempPath() + "MotionSource.settings");
			HeadlessPlatform.Init();
			Restart();
		}

		public void Dispose() => page.Model.Service.Stop();

		/// <summary>
		/// A new App builds a new page and model, so a test can check what a fresh page loads from
		/// the settings file.
		/// </summary>
		void Restart()
		{
			page = (MainPage) new App().MainPage;
			// Alerts are gathered as "title: message" so tests can compare them.
			HeadlessPlatform.Show(page, alert => alerts.Add(alert.Title + ": " + alert.Message));
		}

		T Find<T>(string name) => page.FindByName<T>(name);
		void Click(string button) => Find<Button>(button).SendClicked();
		string Text(string entry) => Find<Entry>(entry).Text;
		void Type(string entry, string text) => Find<Entry>(entry).Text = text;
		void Toggle(bool on) => Find<Switch>("ServerSwitch").IsToggled = on;

		[Fact]
		public void InterfacesAreListedAndChosen()
		{
			ListView list = Find<ListView>("InterfaceList");
			// Emptied first, so that only the refresh button can fill the list again.
			page.Model.Interfaces.Clear();
			Click("RefreshButton");
			// The expected MAC is this item's, so selecting the loopback interface next must set
			// the address while leaving MacEntry as it was.
			list.SelectedItem = new InterfaceDetails { MacAddress = new byte[] { 2, 0, 0, 0, 0, 0xAB } };
			list.SelectedItem = list.ItemsSource.Cast<InterfaceDetails>().Single(i => i.IpAddressStr == "127.0.0.1");
			Assert.Equal(("127.0.0.1", "02:00:00:00:00:AB"), (Text("AddressEntry"), Text("MacEntry")));
		}

		[Fact]
		public void MacButtonsStepperAndLengthLimit()
		{
			Stepper stepper = Find<Stepper>("MacStepper");
			Click("RandomMacButton");
			Assert.Equal(6, page.Model.GetMacAddressBytes().Length);
			Click("ResetMacButton");
			Assert.Equal("", Text("MacEntry"));
			stepper.Value++;
			stepper.Value--;
			Assert.Equal("00:00:00:00:00:01", Text("MacEntry"));
			Type("MacEntry", "12:34:56:78:00:FF");
			stepper.Value++;
			// One character too many: the entry keeps only the first 17, the length of a MAC in
			// this form.
			Type("MacEntry", "12:34:56:78:01:000");
			Assert.Equal("12:34:56:78:01:00", Text("MacEntry"));
		}

		[Fact]
		public void OrientationButtonsHighlightTheirChoice()
		{
			ScreenRotation[] rotations = Enum.GetValues<ScreenRotation>();
			// Drops the eight letters of "Rotation" from the enum name, so Rotation270 gives
			// Ori270Button.
			Button ButtonOf(ScreenRotation rotation) => Find<Button>("Ori" + rotation.ToString()[8..] + "Button");
			foreach (ScreenRotation chosen in rotations.Reverse()) {
				ButtonOf(chosen).SendClicked();
				// Only the orientation button clicked last is highlighted.
				Assert.All(rotations, r => Assert.Equal(r == chosen ? Color.LightGray : Color.White, ButtonOf(r).BackgroundColor));
			}
			foreach (bool down in new[] { true, false }) {
				// Each click flips the choice, from false on a fresh settings file to true and
				// then back.
				Click("UpsideDownButton");
				Assert.Equal((down, down ? Color.LightGray : Color.White), (page.Model.ScreenPointingDown, Find<Button>("UpsideDownButton").BackgroundColor));
			}
		}

		[Fact]
		public void RatePickerSetsTheRefreshRate()
		{
			Find<Picker>("RatePicker").SelectedItem = SensorRefreshRate.Normal;
			Assert.Equal(SensorRefreshRate.Normal, page.Model.RefreshRate);
		}

		[Fact]
		public void SettingsOutlastARestart()
		{
			var saved = ("02:00:00:00:00:07", 26761, ScreenRotation.Rotation270, true);
			MainPageModel m = page.Model;
			(m.PadMacAddress, m.ListenPort, m.NeutralOrientation, m.ScreenPointingDown) = saved;
			Restart();
			m = page.Model;
			Assert.Equal(saved, (m.PadMacAddress, m.ListenPort, m.NeutralOrientation, m.ScreenPointingDown));
		}

		[Fact]
		public void SwitchRefusesBadAddressAndPort()
		{
			Type("AddressEntry", "::1");
			Toggle(true);
			// The switch is turned off between attempts so that the second Toggle(true) is a
			// change, whatever the first attempt left.
			Toggle(false);
			Type("AddressEntry", "127.0.0.1");
			Type("PortEntry", "65536");
			Toggle(true);
			// Switching off raises no alert, so only the two refusals are expected.
			Assert.Equal(new[] { "Invalid server parameters: ::1 is not a valid IPv4 address", "Invalid server parameters: 65536 is not a valid port" }, alerts);
		}

		[Fact]
		public void ServerAnswersVersionAndInfo()
		{
			Type("MacEntry", "02:00:00:00:00:07");
			using UdpClient client = StartServer();
			client.Send(Request(0x100000));
			Assert.Equal(1001, BitConverter.ToUInt16(Receive(client), 20));
			// The payload is a count of 2 as a little-endian int, then slots 0 and 1. Each slot
			// gets its own reply, in that order.
			client.Send(Request(0x100001, 2, 0, 0, 0, 0, 1));
			// Slot, state, model, connection and MAC; then slot 1, disconnected.
			Assert.Equal(new byte[] { 0, 2, 2, 2, 2, 0, 0, 0, 0, 7 }, Receive(client)[20..30]);
			Assert.Equal(new byte[] { 1, 0 }, Receive(client)[20..22]);
		}

		[Fact]
		public void DataFollowsTheNeutralOrientation()
		{
			PhoneSensors.Acceleration = new Vector3(0.1f, 0.2f, 0.9f);
			PhoneSensors.Rotation = new Vector3(10, 20, 30);
			Click("Ori270Button");
			Click("UpsideDownButton");
			using UdpClient client = StartServer();
			// Eight zero bytes: flags 0 subscribes to every pad.
			client.Send(Request(0x100002, new byte[8]));
			byte[] first = Receive(client), second = Receive(client);
			Assert.Equal(BitConverter.ToUInt32(first, 32) + 1, BitConverter.ToUInt32(second, 32));
			// Turned 270 degrees and over, the phone's (x, y, z) is the pad's (-y, -z, x).
			Assert.Equal(new[] { -0.2f, -0.9f, 0.1f, -20, -30, 10 }, Enumerable.Range(0, 6).Select(i => MathF.Round(BitConverter.ToSingle(second, 76 + 4 * i), 4)));
		}

		[Fact]
		public void SwitchingOffStopsAndFreesThePort()
		{
			using UdpClient client = StartServer();
			client.Send(Request(0x100002, new byte[8]));
			Receive(client);
			Toggle(false);
			// Drains what was queued before the switch-off. After that, nothing more may arrive
			// within the one-second timeout.
			while (client.Available > 0) {
				Receive(client);
			}
			Assert.Throws<SocketException>(() => Receive(client));
			// Holding the port with another socket makes the next switch-on fail with the alert
			// below.
			using (new UdpClient(new IPEndPoint(IPAddress.Loopback, page.Model.ListenPort))) {
				Toggle(true);
			}
			Assert.Equal($"Couldn't start server on 127.0.0.1:{page.Model.ListenPort}: Error: AddressAlreadyInUse", alerts.Single());
		}

		[Fact]
		public void SourcePickerChoiceReachesTheSensors()
		{
			List<OrientationSource> offered = new();
			PhoneSensors.FillSensorList(offered);
			Assert.Equal(offered, Find<Picker>("SourcePicker").ItemsSource);
			Find<Picker>("SourcePicker").SelectedItem = OrientationSource.GameRotationVector;
			// Only the client is closed, and the server stays on until Dispose. The source reaches
			// the sensors at Start.
			StartServer().Dispose();
			Assert.Equal(OrientationSource.GameRotationVector, PhoneSensors.Source);
		}

		[Fact]
		public void ServerDropsBadCrcAndOtherMacs()
		{
			Type("MacEntry", "02:00:00:00:00:07");
			using UdpClient client = StartServer();
			byte[] badCrc = Request(0x100000);
			// Changing a CRC byte makes the server ignore this version request.
			badCrc[8]++;
			client.Send(badCrc);
			// Flags 2 with slot byte 0 and MAC 02:00:00:00:00:08, which differs from the pad's
			// MAC, so no data follows.
			client.Send(Request(0x100002, 2, 0, 2, 0, 0, 0, 0, 8));
			Assert.Throws<SocketException>(() => Receive(client));
			client.Send(Request(0x100002, 2, 0, 2, 0, 0, 0, 0, 7));
			Receive(client);
		}

		UdpClient StartServer()
		{
			// A socket on port 0 gets a free port from the system. It is closed before the server
			// binds that port.
			using (UdpClient probe = new UdpClient(0)) {
				Type("PortEntry", ((IPEndPoint) probe.Client.LocalEndPoint).Port.ToString());
			}
			Type("AddressEntry", "127.0.0.1");
			Toggle(true);
			// Receive waits at most a second and then throws SocketException, which tests use to
			// show that nothing was sent. Connect aims Send at the server.
			UdpClient client = new UdpClient(0) { Client = { ReceiveTimeout = 1000 } };
			client.Connect(IPAddress.Loopback, page.Model.ListenPort);
			return client;
		}

		static byte[] Request(uint type, params byte[] payload)
		{
			// The header is laid out as the server checks it. The length counts the 4-byte type
			// plus the payload, and the 8 zero bytes cover the CRC and id until the CRC is
			// written.
			byte[] packet = [.. "DSUC"u8, .. BitConverter.GetBytes((ushort) 1001), .. BitConverter.GetBytes((ushort) (payload.Length + 4)),
				.. new byte[8], .. BitConverter.GetBytes(type), .. payload];
			BitConverter.GetBytes(Crc32.HashToUInt32(packet)).CopyTo(packet, 8);
			return packet;
		}

		static byte[] Receive(UdpClient client)
		{
			IPEndPoint server = null;
			byte[] packet = client.Receive(ref server);
			uint crc = BitConverter.ToUInt32(packet, 8);
			// Hashed with the CRC field zeroed, as the server did. The packet is returned with
			// that field still zeroed.
			Array.Clear(packet, 8, 4);
			Assert.Equal(crc, Crc32.HashToUInt32(packet));
			return packet;
		}
	}
}
