using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using MelriVan;

namespace Impostor
{
    /// <summary>
    /// Finds the network transmitters. Each one announces itself by UDP on ANNOUNCE_PORT with its
    /// 4-byte product id, most significant byte first.
    /// </summary>
    public class Transport
    {
        public const int ANNOUNCE_PORT = 4810;
        public static readonly Transport Instance = new Transport();

        public UpdateForm Parent { get; set; }
        private Dictionary<String, Transmitter> knownTransmitters = new Dictionary<String, Transmitter>();
        private Thread listenThread;

        public void Initialize()
        {
            // A new parent lists every unit again
            knownTransmitters = new Dictionary<String, Transmitter>();
            if (listenThread != null) return;
            listenThread = new Thread(new ThreadStart(Listen));
            listenThread.IsBackground = true;
            listenThread.Start();
        }

        private void Listen()
        {
            UdpClient udpClient = new UdpClient(ANNOUNCE_PORT);
            while (true)
            {
                IPEndPoint sender = new IPEndPoint(IPAddress.Any, 0);
                byte[] bytes = udpClient.Receive(ref sender);
                if (bytes.Length < 4) continue;

                String address = sender.Address.ToString();
                Transmitter tx;
                if (knownTransmitters.TryGetValue(address, out tx))
                {
                    //Back from its reboot
                    tx.TimeAtLastReboot = 0;
                    continue;
                }
                tx = new Transmitter();
                tx.IpAddress = sender.Address.GetAddressBytes();
                tx.ProductId = Utilities.SubArray(bytes, 0, 4);
                try
                {
                    // Invoke throws while the window's handle does not exist yet; the unit is
                    // remembered only once it is listed.
                    Parent.Invoke(new UpdateForm.AddTransmitterDelegate(Parent.AddTransmitter), tx);
                    knownTransmitters.Add(address, tx);
                }
                catch (Exception exc)
                {
                    continue;
                }
            }
        }
    }
}
