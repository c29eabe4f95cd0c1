/*
 * Answers UDP requests for the protocol version and for pad slot info, and sends each sensor
 * reading to every client that asked for data in the last five seconds. Start binds the socket,
 * starts a background receive thread and starts the sensors with SendData as their callback. Stop
 * undoes these steps, and the receive loop ends once socket no longer holds the socket it was
 * started with. Handle checks each request's header, length and CRC, and every reply goes through
 * Send, which writes the common header and then the CRC. The clients lock keeps the receive thread
 * and the sensor callback from using the client table, counter and socket at once.
 */
using System;
using System.Collections.Generic;
using System.IO.Hashing;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Numerics;
using System.Text;
using System.Threading;
using Xamarin.Forms;

[assembly: Dependency(typeof(MotionSource.UdpServer))]

namespace MotionSource
{
	// DSU server with the phone as the pad in slot 0, in the host's byte order: little-endian on phones.
	public class UdpServer : IUdpService
	{
		/// <summary>
		/// Sent in every header and required in every request.
		/// </summary>
		const ushort ProtocolVersion = 1001;
		const uint VersionType = 0x100000, InfoType = 0x100001, DataType = 0x100002;

		readonly uint serverId = (uint) new Random().Next();
		// Subscribers, with when last heard from; locked around the socket's use.
		readonly Dictionary<EndPoint, DateTime> clients = new Dictionary<EndPoint, DateTime>();
		/// <summary>
		/// The pad in slot 0. Its fields fill bytes 20 to 30 of info and data replies.
		/// </summary>
		DualShockPadMeta pad = new DualShockPadMeta { PadState = DsState.Connected, Model = DsModel.DS4,
			ConnectionType = DsConnection.Bluetooth, BatteryStatus = DsBattery.Full, IsActive = true };
		OrientationSource orientationSource;
		SensorRefreshRate refreshRate;
		Matrix4x4 neutralTurn = Matrix4x4.Identity;
		Socket socket;
		uint packetCounter;

		public void Start(uint ipAddress, int port)
		{
			Socket newSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			// On a failed bind the new socket is disposed and the error rethrown. socket and
			// IsRunning keep their earlier values, and no thread starts.
			try {
				newSocket.Bind(new IPEndPoint(new IPAddress(ipAddress), port));
			} catch (SocketException) {
				newSocket.Dispose();
				throw;
			}
			socket = newSocket;
			// The thread is handed its own socket, so its loop ends once Stop or a later Start
			// replaces socket.
			new Thread(() => Receive(newSocket)) { IsBackground = true }.Start();
			PhoneSensors.Start(orientationSource, refreshRate, SendData);
		}

		public void Stop()
		{
			PhoneSensors.Stop();
			// Closing under the lock waits for any Handle or SendData in progress. The close also
			// ends a blocked ReceiveFrom with an exception, after which Receive finds socket null
			// and returns.
			lock (clients) {
				socket?.Close();
				socket = null;
				clients.Clear();
			}
		}

		public bool IsRunning() => socket != null;

		public bool SetMacAddress(byte[] newMac)
		{
			// Null, or any length but 6, is refused and the old MAC stays.
			if (newMac?.Length != 6) {
				return false;
			}
			pad.PadMacAddress = new PhysicalAddress(newMac);
			return true;
		}

		public void SetSensorSettings(OrientationSource prefSensor, SensorRefreshRate updRate)
		{
			orientationSource = prefSensor;
			refreshRate = updRate;
		}

		public void SetNeutralOrientation(ScreenRotation ori, bool flipped)
		{
			// In ScreenRotation's order, which is not that of the angles.
			float[] degrees = { 0, 90, 270, 180 };
			// Turned counter-clockwise in the screen's plane, then over about the screen's y axis.
			neutralTurn = Matrix4x4.CreateRotationZ(degrees[(int) ori] * (float) Math.PI / 180)
				* (flipped ? Matrix4x4.CreateRotationY((float) Math.PI) : Matrix4x4.Identity);
		}

		public void FillSensorList(ICollection<OrientationSource> sources) => PhoneSensors.FillSensorList(sources);

		void Receive(Socket receiver)
		{
			byte[] buffer = new byte[1024];
			EndPoint client = new IPEndPoint(IPAddress.Any, 0);
			while (socket == receiver) {
				// Errors from a closed or failing socket are swallowed, and the loop checks socket
				// again.
				try {
					int length = receiver.ReceiveFrom(buffer, ref client);
					lock (clients) {
						Handle(buffer, length, client);
					}
				} catch (Exception e) when (e is SocketException || e is ObjectDisposedException) {
				}
			}
		}

		void Handle(byte[] request, int length, EndPoint client)
		{
			// The stored CRC is read before Crc zeroes that field, since operands run left to
			// right. The length field counts from offset 16, so a bare 20-byte version request
			// carries 4.
			if (length < 20 || Encoding.ASCII.GetString(request, 0, 4) != "DSUC" || BitConverter.ToUInt16(request, 4) != ProtocolVersion
				|| BitConverter.ToUInt16(request, 6) != length - 16 || BitConverter.ToUInt32(request, 8) != Crc(request, length)) {
				return;
			}
			uint type = BitConverter.ToUInt32(request, 16);
			if (type == VersionType) {
				byte[] reply = new byte[22];
				BitConverter.GetBytes(ProtocolVersion).CopyTo(reply, 20);
				Send(reply, type, client);
			} else if (type == InfoType) {
				// The count at offset 20 is capped at 4 slots, read from offset 24. Each slot gets
				// its own 32-byte reply, and any slot but 0 gets a meta with only its PadId set.
				for (int i = 0; i < BitConverter.ToInt32(request, 20) && i < 4; i++) {
					byte slot = request[24 + i];
					byte[] reply = new byte[32];
					WritePad(reply, slot == 0 ? pad : new DualShockPadMeta { PadId = slot });
					Send(reply, type, client);
				}
			} else if (type == DataType) {
				// Flags: 0 for all pads, bit 1 the slot in byte 21, bit 2 the MAC after it.
				byte flags = request[20];
				// A request that meets none of the three tests is ignored without a reply. With no
				// MAC set, bytes 22 to 27 must all be zero to match.
				if (flags == 0 || (flags & 1) != 0 && request[21] == pad.PadId
					|| (flags & 2) != 0 && MacBytes(pad).SequenceEqual(request.Skip(22).Take(6))) {
					// Each request renews the client's time, and SendData drops the client five
					// seconds after the last one.
					clients[client] = DateTime.UtcNow;
				}
			}
		}

		// Once turned, the phone's axes are a pad's lying face up: accelerometer X = x, Y = z, Z = -y;
		// gyroscope pitch = x, yaw = z, roll = -y.
		Vector3 ToPad(Vector3 reading)
		{
			Vector3 turned = Vector3.Transform(reading, neutralTurn);
			// Example: set for 270 degrees and flipped, a phone reading (0.1, 0.2, 0.9) becomes
			// (-0.2, -0.9, 0.1) for the pad.
			return new Vector3(turned.X, turned.Z, -turned.Y);
		}

		void SendData(ulong timestamp, Vector3 acceleration, Vector3 rotation)
		{
			lock (clients) {
				// Layout after the header: pad at 20 to 30, active flag at 31, counter at 32,
				// centred sticks at 40 to 43, timestamp at 68 and six floats at 76.
				byte[] packet = new byte[100];
				WritePad(packet, pad);
				packet[31] = (byte) (pad.IsActive ? 1 : 0);
				// Pre-increment, so the first data packet carries 1.
				BitConverter.GetBytes(++packetCounter).CopyTo(packet, 32);
				packet[40] = packet[41] = packet[42] = packet[43] = 128; // sticks centred
				BitConverter.GetBytes(timestamp).CopyTo(packet, 68);
				Vector3 accel = ToPad(acceleration), gyro = ToPad(rotation);
				Buffer.BlockCopy(new[] { accel.X, accel.Y, accel.Z, gyro.X, gyro.Y, gyro.Z }, 0, packet, 76, 24);
				// Iterates a copy of the keys so that expired clients can be removed inside the
				// loop.
				foreach (EndPoint client in clients.Keys.ToList()) {
					if (DateTime.UtcNow - clients[client] > TimeSpan.FromSeconds(5)) {
						clients.Remove(client);
					} else {
						Send(packet, DataType, client);
					}
				}
			}
		}

		// Zero while the pad has no MAC.
		static byte[] MacBytes(DualShockPadMeta meta) => meta.PadMacAddress?.GetAddressBytes() ?? new byte[6];

		/// <summary>
		/// Fills only bytes 20 to 30. The header is left to Send.
		/// </summary>
		static void WritePad(byte[] packet, DualShockPadMeta meta)
		{
			packet[20] = meta.PadId;
			packet[21] = (byte) meta.PadState;
			packet[22] = (byte) meta.Model;
			packet[23] = (byte) meta.ConnectionType;
			MacBytes(meta).CopyTo(packet, 24);
			packet[30] = (byte) meta.BatteryStatus;
		}

		void Send(byte[] packet, uint type, EndPoint client)
		{
			// Overwrites bytes 0 to 19, so callers leave them free. The length counts what follows
			// offset 16, for example 16 for a 32-byte info reply.
			Encoding.ASCII.GetBytes("DSUS").CopyTo(packet, 0);
			BitConverter.GetBytes(ProtocolVersion).CopyTo(packet, 4);
			BitConverter.GetBytes((ushort) (packet.Length - 16)).CopyTo(packet, 6);
			BitConverter.GetBytes(serverId).CopyTo(packet, 12);
			BitConverter.GetBytes(type).CopyTo(packet, 16);
			// Written last, once every other field is final.
			BitConverter.GetBytes(Crc(packet, packet.Length)).CopyTo(packet, 8);
			// After Stop, socket is null and nothing is sent.
			socket?.SendTo(packet, client);
		}

		// Computed with the CRC field zero.
		static uint Crc(byte[] packet, int length)
		{
			// Zeroes the CRC field in the caller's buffer, so a stored CRC must be read before
			// this call.
			Array.Clear(packet, 8, 4);
			return Crc32.HashToUInt32(new ReadOnlySpan<byte>(packet, 0, length));
		}
	}
}
