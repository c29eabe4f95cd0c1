/*
 * Declares the settings enums and the contract for a UDP service that is started on a numeric IP
 * address and port, stopped, queried, and configured with a MAC address, a sensor choice and a
 * neutral orientation.
 */
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Net.NetworkInformation;

namespace MotionSource
{
    public enum ScreenRotation
    {
        /// <summary>
        /// Members are not in degree order: the underlying values run 0 to 3, so 2 is Rotation270
        /// and 3 is Rotation180.
        /// </summary>
        Rotation0,
        Rotation90,
        Rotation270,
        Rotation180,
    }

    public enum SensorRefreshRate
    {
        Fastest = 0,
        Game,
        UI,
        Normal
    }

    public enum OrientationSource
    {
        Best,
        GyroscopeRaw,
        Gyroscope,
        GameRotationVector,
        RotationVector,
        MagnetometerRaw,
        Magnetometer,
        None,
    }
    public interface IUdpService
    {
        void Start(UInt32 ipAddress, int port);
        void Stop();
        bool IsRunning();
        bool SetMacAddress(byte[] newMac);
        void SetSensorSettings(OrientationSource prefSensor, SensorRefreshRate updRate);
        void SetNeutralOrientation(ScreenRotation ori, bool flipped);
        void FillSensorList(ICollection<OrientationSource> sources);
    }
}
