/*
 * A settings page for a motion server: it lists the device's IPv4 interfaces, edits a listen
 * address, port, pad MAC address and sensor options, then hands them to a platform service that it
 * starts or stops from a switch. MainPage handles the UI events and reads and writes everything
 * through MainPageModel, which keeps each setting in CrossSettings under the property's own name
 * and raises PropertyChanged so bindings refresh. Choosing an interface copies its
 * InterfaceDetails address text into the model. On start, the settings and MAC are pushed to the
 * service before Start is called with the address and port.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Net;
using System.Net.NetworkInformation;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
using System.Net.Sockets;
using Plugin.Settings;
using Plugin.Settings.Abstractions;

namespace MotionSource
{
	public class EntryLengthValidatorBehavior : Behavior<Xamarin.Forms.Entry>
	{		
		public int MaxLength { get; set;}		

		protected override void OnAttachedTo (Xamarin.Forms.Entry bindable)
		{
			base.OnAttachedTo (bindable);			
			// The handler undoes any edit that pushes Text past MaxLength.
			bindable.TextChanged += OnEntryTextChanged;
		}

		protected override void OnDetachingFrom (Xamarin.Forms.Entry bindable)
		{
			base.OnDetachingFrom (bindable);
			bindable.TextChanged -= OnEntryTextChanged;
		}

		void OnEntryTextChanged (object sender, TextChangedEventArgs e)
		{			
			var entry = ((Xamarin.Forms.Entry)sender);
			if (entry.Text.Length > MaxLength) {
				// Unhooking while restoring OldTextValue stops the restore from raising this
				// handler again.
				entry.TextChanged -= OnEntryTextChanged; 
				entry.Text = e.OldTextValue;
				entry.TextChanged += OnEntryTextChanged;
			}
		}		
	}

    public partial class MainPage : ContentPage
	{
        public MainPageModel Model { get; private set; }
		public MainPage()
		{
            InitializeComponent();

            Model = new MainPageModel();
            BindingContext = Model;
            
            // Fills the interface list once at creation; the refresh button repeats it later.
            Model.RefreshInterfaces();
		}

        void OnSelection(object sender, SelectedItemChangedEventArgs e)
        {
            if (e.SelectedItem == null)
            {
                // A null item comes from a deselection, so the model is left unchanged.
                return; // has been deselected
            }

            var details = (InterfaceDetails) e.SelectedItem;

            Model.ListenIpAddress = details.IpAddressStr;
            // Loopback has no MAC bytes, so picking it keeps the current pad MAC instead of
            // writing zeros.
            if (details.MacAddress != null) {
                Model.PadMacAddress = details.MacAddressStr;
            }            
        }

        void RefreshInterfacesClicked(object sender, EventArgs args)
        {
            Model.RefreshInterfaces();
        }

        void ResetMacAddressClicked(object sender, EventArgs args)
        {
            // An empty PadMacAddress makes GetMacAddressBytes return null.
            Model.SetMacAddressBytes(null);
        }

        void GenerateRandomMacClicked(object sender, EventArgs args)
        {
            byte[] macBytes = new byte[6];
            new Random().NextBytes(macBytes);

            Model.SetMacAddressBytes(macBytes);
        }

        void OnStepperValueChanged(object sender, ValueChangedEventArgs e)
        {
            // With no valid MAC yet, stepping starts from 00:00:00:00:00:00.
            byte[] macBytes = Model.GetMacAddressBytes();
            if (macBytes == null) {
                macBytes = new byte[6];
            }

            // The stepper acts only as a direction: each change moves the last two bytes by one,
            // carrying into byte 4; for example ..:12:FF stepped up becomes ..:13:00, and ..:13:00
            // stepped down becomes ..:12:FF.
            if (e.NewValue > e.OldValue) {
                if (macBytes[5] == 0xff) { 
                    macBytes[4]++;
                    macBytes[5] = 0x00;
                } else {
                    macBytes[5]++;
                }
            } else if (e.NewValue < e.OldValue) {
                if (macBytes[5] == 0x00) { 
                    macBytes[4]--;
                    macBytes[5] = 0xff;
                } else {
                    macBytes[5]--;
                }
            }

            // Never accept MAC addresses with all ff or 00 bytes, since they can't really be used
            if ((macBytes[0] == 0xff && macBytes[1] == 0xff && macBytes[2] == 0xff && macBytes[3] == 0xff && macBytes[4] == 0xff && macBytes[5] == 0xff) ||
                (macBytes[0] == 0x00 && macBytes[1] == 0x00 && macBytes[2] == 0x00 && macBytes[3] == 0x00 && macBytes[4] == 0x00 && macBytes[5] == 0x00)) {
                // Either excluded value is swapped for 00:00:00:00:00:01.
                macBytes = new byte[6];
                macBytes[5] = 0x01;
            }

            Model.SetMacAddressBytes(macBytes);
        }

        void OnServerSwitchToggled(object sender, ToggledEventArgs e)
        {
            if (Model.Service == null) {
                DisplayAlert("Error communicating with server", "No server service object found", "OK");
                return;
            }

            if (e.Value) {
                IPAddress listenIpAddress;
                byte[] listenIpAddressBytes = null;

                bool parseOk = IPAddress.TryParse(Model.ListenIpAddress, out listenIpAddress);
                if (parseOk) {
                    listenIpAddressBytes = listenIpAddress.GetAddressBytes();            
                    // A four-byte result rejects IPv6 text that TryParse accepted.
                    parseOk = (listenIpAddressBytes.Length == 4);
                }

                if (!parseOk) {
                    DisplayAlert("Invalid server parameters", Model.ListenIpAddress + " is not a valid IPv4 address", "OK");
                    return;
                }

                // Only ports 1 through 65535 pass.
                if (Model.ListenPort < 1 || Model.ListenPort > IPEndPoint.MaxPort) {
                    DisplayAlert("Invalid server parameters", Model.ListenPort.ToString() + " is not a valid port", "OK");
                    return;
                }
            
                try { 
                    // The three setters run before Start, so the service already holds the sensor,
                    // orientation and MAC settings when it begins.
                    Model.Service.SetSensorSettings(Model.OrientSource, Model.RefreshRate);
                    Model.Service.SetNeutralOrientation(Model.NeutralOrientation, Model.ScreenPointingDown);
                    Model.Service.SetMacAddress(Model.GetMacAddressBytes());
                    // The four address bytes are read back as a native uint, which keeps them in
                    // network byte order, unlike InterfaceDetails.IpAddress.
                    Model.Service.Start(BitConverter.ToUInt32(listenIpAddressBytes, 0), Model.ListenPort);
                } catch (SocketException e2) {
                    // Building an IPAddress from the same uint prints the same dotted address that
                    // was entered.
                    string header = "Couldn't start server on " + new IPAddress(BitConverter.ToUInt32(listenIpAddressBytes, 0)).ToString() + ":" + Model.ListenPort.ToString();
                    string message = "Error: " + e2.SocketErrorCode.ToString();
                    DisplayAlert(header, message, "OK");
                }
            } else {
                // Switching off skips all validation and only stops the service.
                Model.Service.Stop();
            }
        }

        void OrientationClicked(object sender, EventArgs e)
        {
            // Buttons are told apart by reference; any other sender leaves NeutralOrientation as
            // it was.
            if (sender == Ori0Button) {
                Model.NeutralOrientation = ScreenRotation.Rotation0;
            } else if (sender == Ori90Button) {
                Model.NeutralOrientation = ScreenRotation.Rotation90;
            } else if (sender == Ori180Button) {
                Model.NeutralOrientation = ScreenRotation.Rotation180;
            } else if (sender == Ori270Button) {
                Model.NeutralOrientation = ScreenRotation.Rotation270;
            }
        }

        void UpsideDownClicked(object sender, EventArgs e)
        {
            Model.ScreenPointingDown = !Model.ScreenPointingDown;
        }
	}

	// What MainPage shows and edits; its settings outlast the app in CrossSettings.
	public class MainPageModel : INotifyPropertyChanged
	{
		public event PropertyChangedEventHandler PropertyChanged;

		public MainPageModel()
		{
			// With no registered service the sensor list stays empty.
			Service?.FillSensorList(OrientSources);
		}

		/// <summary>
		/// The service is looked up again on every access rather than cached.
		/// </summary>
		public IUdpService Service => DependencyService.Get<IUdpService>();
		public ObservableCollection<InterfaceDetails> Interfaces { get; } = new ObservableCollection<InterfaceDetails>();
		public ObservableCollection<OrientationSource> OrientSources { get; } = new ObservableCollection<OrientationSource>();
		/// <summary>
		/// Every SensorRefreshRate member, so a picker can offer them all.
		/// </summary>
		public Array RefreshRates { get; } = Enum.GetValues(typeof(SensorRefreshRate));

		public string ListenIpAddress { get => Get("0.0.0.0"); set => Set(value); }
		public int ListenPort { get => Get(26760); set => Set(value); }
		public string PadMacAddress { get => Get(""); set => Set(value); }
		public OrientationSource OrientSource { get => Get(OrientationSource.Best); set => Set(value); }
		public SensorRefreshRate RefreshRate { get => Get(SensorRefreshRate.Game); set => Set(value); }
		public ScreenRotation NeutralOrientation { get => Get(ScreenRotation.Rotation0); set => Set(value); }
		public bool ScreenPointingDown { get => Get(false); set => Set(value); }

		// Each setting is kept as text under its property's name; enums by member name.
		T Get<T>(T defaultValue, [CallerMemberName] string key = null)
		{
			// The caller's name is the key, so ListenPort is stored as "ListenPort"; an unset key
			// yields the default's text, such as "26760".
			string text = CrossSettings.Current.GetValueOrDefault(key, defaultValue.ToString());
			// Enums are parsed by member name, like "Game"; other types go through ChangeType with
			// the invariant culture, so "26760" becomes 26760 and "False" becomes false.
			return (T) (typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture));
		}

		void Set<T>(T value, [CallerMemberName] string key = null)
		{
			// Writing with the invariant culture matches how Get reads the text back.
			CrossSettings.Current.AddOrUpdateValue(key, Convert.ToString(value, CultureInfo.InvariantCulture));
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(key));
		}

		// Null unless PadMacAddress holds six bytes.
		public byte[] GetMacAddressBytes()
		{
			try {
				// Colons become hyphens before parsing, which gives the colon form that
				// SetMacAddressBytes writes.
				byte[] macBytes = PhysicalAddress.Parse(PadMacAddress.Replace(':', '-')).GetAddressBytes();
				return macBytes.Length == 6 ? macBytes : null;
			} catch (FormatException) {
				return null;
			}
		}

		public void SetMacAddressBytes(byte[] macBytes)
		{
			// Bytes 0A 1B 2C 3D 4E 5F become "0A:1B:2C:3D:4E:5F", which GetMacAddressBytes parses
			// back; null clears the setting.
			PadMacAddress = macBytes == null ? "" : BitConverter.ToString(macBytes).Replace('-', ':');
		}

		public void RefreshInterfaces()
		{
			// The list is rebuilt from scratch, so entries for interfaces that have disappeared
			// are dropped.
			Interfaces.Clear();
			foreach (NetworkInterface nic in NetworkInterface.GetAllNetworkInterfaces()) {
				byte[] macBytes = nic.GetPhysicalAddress().GetAddressBytes();
				foreach (UnicastIPAddressInformation address in nic.GetIPProperties().UnicastAddresses) {
					// Only IPv4 addresses are listed, one entry per address, so an interface with
					// two IPv4 addresses shows up twice.
					if (address.Address.AddressFamily == AddressFamily.InterNetwork) {
						Interfaces.Add(new InterfaceDetails {
							Name = nic.Name,
							// Loopback's all-zero address counts as none.
							MacAddress = Array.Exists(macBytes, b => b != 0) ? macBytes : null,
							// The first octet in the highest byte, as IpAddressStr reads it.
							IpAddress = (uint) IPAddress.NetworkToHostOrder(BitConverter.ToInt32(address.Address.GetAddressBytes(), 0)),
						});
					}
				}
			}
		}
	}

    public class InterfaceDetails
    {
        public string Name { get; set; }
        public byte[] MacAddress { get; set; }
        public string MacAddressStr {
            get {
                if (this.MacAddress == null) {
                    // Interfaces without a MAC show all zeros here, but OnSelection does not copy
                    // this text.
                    return "00:00:00:00:00:00";
                } else {
                    return BitConverter.ToString(this.MacAddress).Replace('-', ':');
                }
            }
        }
        public uint IpAddress { get; set; }
        public string IpAddressStr {
            get {
                byte[] ipBytes = BitConverter.GetBytes(this.IpAddress);
                if (BitConverter.IsLittleEndian) {
                    Array.Reverse(ipBytes);
                }
                return String.Join(".", ipBytes);
            }
        }

        public override string ToString()
        {
            return IpAddressStr + " - " + MacAddressStr + " on " + Name;
        }
    }

    public class MatchColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
            // A bound value that equals the parameter is highlighted light gray and any other
            // value is white; with a non-Color target or a null value or parameter, the value
            // passes through unchanged.
            if (targetType == typeof(Color) && value != null && parameter != null) {
                if (value.Equals(parameter)) {
                    return Color.LightGray;
                } else {
                    return Color.White;
                }
            }
            return value;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
            // Only one-way bindings can use this converter.
            throw new NotImplementedException();
        }
    }    
}
