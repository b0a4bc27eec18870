using System;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using AdaptersPluginMef.Contract;
using Fennerex.Components.Diagnostics;

namespace PriteVik
{
    /// <summary>
    /// TCP server for the POS clients. It shares a key with its client; in trusted mode it forgets
    /// the key, and the next client that connects is trusted and sent a newly made key.
    /// </summary>
    public class PriteVikServer
    {
        private readonly long _port;
        private TcpListener _listener;
        private ServerState _state = ServerState.Stopped;
        private byte[] _sharedKey = new byte[0];
        private string _lanvilinHost, _lanvilinUser, _lanvilinPassword;

        public event PluginStatusOccured PluginStatusOccuredEvent;

        public PriteVikServer(long port)
        {
            _port = port;
        }

        /// <summary>Keeps the address and credentials of the device service the server works for.</summary>
        public void StartLanvilinClient(string host, string user, string password)
        {
            _lanvilinHost = host;
            _lanvilinUser = user;
            _lanvilinPassword = password;
        }

        /// <summary>Ends the device service client and closes the listener, so a later Start can bind the port.</summary>
        public void StopLanvilinClient()
        {
            _lanvilinHost = null;
            _listener?.Stop();
            _listener = null;
            _state = ServerState.Stopped;
        }

        public void SetSharedKey(string key)
        {
            _sharedKey = Encoding.ASCII.GetBytes(key ?? "");
        }

        public byte[] GetSharedKey()
        {
            return _sharedKey;
        }

        public ServerState GetState()
        {
            return _state;
        }

        public void Start()
        {
            _listener = new TcpListener(IPAddress.Any, (int)_port);
            _listener.Start();
            _state = ServerState.Running;
            Task.Run(() => AcceptClients(_listener));
        }

        public void EnableTrustedMode()
        {
            _sharedKey = new byte[0];
            _state = ServerState.FORGOT_HMAC;
        }

        private async Task AcceptClients(TcpListener listener)
        {
            while (true)
            {
                TcpClient client;
                try
                {
                    client = await listener.AcceptTcpClientAsync();
                }
                catch (Exception)
                {
                    return; // listener stopped
                }

                using (client)
                {
                    if (_state != ServerState.FORGOT_HMAC) continue;

                    var key = Encoding.ASCII.GetBytes(Convert.ToHexString(RandomNumberGenerator.GetBytes(16)));
                    try
                    {
                        var stream = client.GetStream();
                        stream.Write(key, 0, key.Length);
                        stream.WriteByte((byte)'\n');
                    }
                    catch (Exception e)
                    {
                        Logger.WriteLine("Trusted client error [{0}]", e.Message);
                        continue;
                    }

                    _sharedKey = key;
                    _state = ServerState.Running;
                    Logger.WriteLine("New shared key sent to client {0}", client.Client.RemoteEndPoint);
                    PluginStatusOccuredEvent?.Invoke(this, new PluginStatusEventArgs("PriteVik", PluginStatusEventType.FORGET_HMAC));
                }
            }
        }
    }
}
