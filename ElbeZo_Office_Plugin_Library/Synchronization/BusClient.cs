using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.AspNet.SignalR.Client.Transports;
using ElbeZo_Office_Plugin_Library.Common;

namespace ElbeZo_Office_Plugin_Library.Synchronization
{
    /// <summary>
    /// Client of the real-time hub "OfficeHub" (SignalR 2, long polling). Field values of a job
    /// go to the job's group; the hub's ValuesUpdated/ValuesSent calls and connection changes
    /// arrive at the virtual methods.
    /// </summary>
    public class BusClient
    {
        private HubConnection _connection;
        private readonly HashSet<string> _groups = new HashSet<string>();

        public string ClientHash { get; private set; }
        public IHubProxy HubProxy { get; private set; }

        /// <summary>True while the connection is up or only reconnecting.</summary>
        public bool Online { get; private set; }

        public bool IsConnected
        {
            get { return _connection != null && _connection.State == ConnectionState.Connected; }
        }

        public virtual void ValuesUpdated(UpdateValueData data)
        {
        }

        /// <summary>The hub took the values sent; delivered tells whether another client of the job got them.</summary>
        public virtual void ValuesSent(bool delivered)
        {
        }

        public virtual void ConnectionStateInfo(bool connected)
        {
        }

        /// <summary>
        /// Connects to the hub at url (SignalR adds "/signalr"). A failure leaves the client
        /// offline; it is reported through ConnectionStateInfo(false), not thrown.
        /// </summary>
        public void SetupConnection(string url, string clientHash)
        {
            ForceCloseConnection(true);
            ClientHash = clientHash;
            var connection = new HubConnection(url);
            HubProxy = connection.CreateHubProxy("OfficeHub");
            HubProxy.On<UpdateValueData>("ValuesUpdated", data => ValuesUpdated(data));
            HubProxy.On<bool>("ValuesSent", delivered => ValuesSent(delivered));
            connection.StateChanged += OnStateChanged;
            _connection = connection;
            try
            {
                connection.Start(new LongPollingTransport()).Wait();
            }
            catch (Exception ex)
            {
                VPLogger.Info("Hub " + url + " not reached: " + ex.GetBaseException().Message);
                Online = false;
            }
        }

        private void OnStateChanged(StateChange change)
        {
            switch (change.NewState)
            {
                case ConnectionState.Connected:
                    Online = true;
                    lock (_groups)
                    {
                        foreach (string group in _groups)
                        {
                            HubProxy.Invoke("JoinGroup", group);
                        }
                    }
                    ConnectionStateInfo(true);
                    break;
                case ConnectionState.Reconnecting:
                    ConnectionStateInfo(false);
                    break;
                case ConnectionState.Disconnected:
                    Online = false;
                    ConnectionStateInfo(false);
                    break;
            }
        }

        /// <summary>Joins the job's group (again after each new connection).</summary>
        public void JoinGroup(string jobId)
        {
            lock (_groups)
            {
                _groups.Add(jobId);
            }
            if (IsConnected)
            {
                HubProxy.Invoke("JoinGroup", jobId).Wait();
            }
        }

        public void LeaveGroup(string jobId)
        {
            lock (_groups)
            {
                _groups.Remove(jobId);
            }
            if (IsConnected)
            {
                HubProxy.Invoke("LeaveGroup", jobId).Wait();
            }
        }

        /// <summary>Sends one field value to the other members of the job's group; offline, nothing is sent.</summary>
        public void SendValues(string jobId, string table, string keyValue, string fieldName, string friendlyName, string dataType,
            string value)
        {
            if (!IsConnected)
            {
                return;
            }
            var data = new UpdateValueData
            {
                JobId = ClientHash + ":" + jobId,
                TableName = table,
                KeyValue = keyValue,
                FieldName = fieldName,
                FriendlyName = friendlyName,
                DataType = dataType,
                Value = value,
                Size = Encoding.UTF8.GetByteCount(value ?? "")
            };
            HubProxy.Invoke("SendValues", data);
        }

        /// <summary>Stops the connection; the client stays offline until SetupConnection.</summary>
        public void GoOffline()
        {
            if (_connection != null)
            {
                _connection.Stop();
            }
        }

        /// <summary>
        /// Stops the connection without waiting for the server; with dispose, nothing more is
        /// reported and the connection is released.
        /// </summary>
        public void ForceCloseConnection(bool dispose)
        {
            var connection = _connection;
            if (connection == null)
            {
                return;
            }
            if (dispose)
            {
                connection.StateChanged -= OnStateChanged;
                _connection = null;
                Online = false;
            }
            connection.Stop(TimeSpan.Zero);
            if (dispose)
            {
                connection.Dispose();
            }
        }

        public static string GetSha256FromString(string text)
        {
            using (var sha = SHA256.Create())
            {
                var sb = new StringBuilder();
                foreach (byte b in sha.ComputeHash(Encoding.UTF8.GetBytes(text ?? "")))
                {
                    sb.Append(b.ToString("x2"));
                }
                return sb.ToString();
            }
        }
    }
}
