/*
 * Runs sync clients and the mobile web service against a local server that ServerFixture starts
 * once for the Server collection, on the port of the OfficeHub URL setting and with a fresh data
 * folder. RecordingClient turns BusClient callbacks into tasks, so tests wait up to Wait for a
 * callback instead of sleeping. Clients join a job group by ID, and the job ID they receive comes
 * back as Hash, a colon and that ID.
 */
using System;
using System.Data;
using System.IO;
using System.Threading.Tasks;
using ElbeZo_Office_Plugin_Library.Common;
using ElbeZo_Office_Plugin_Library.RemoteSync;
using ElbeZo_Office_Plugin_Library.Synchronization;
using ServerStandIn;
using Xunit;

namespace TalvaVex.Tests
{
    /// <summary>The server stand-in on the settings' port, with an empty data folder.</summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly StandInServer _server;
        /// <summary>
        /// A GUID in N format makes the folder unique per run, so records saved by earlier runs are
        /// absent.
        /// </summary>
        public readonly string Data = Path.Combine(Path.GetTempPath(), "talvavex-server-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Requests = new StringWriter();

        public ServerFixture()
        {
            // Synchronized serializes concurrent writes into Requests.
            _server = new StandInServer(new Uri(Settings.GetSetting("OfficeHub URL")).Port, Data) { Log = TextWriter.Synchronized(Requests) };
            _server.Start();
        }

        public void Dispose()
        {
            // Deletes the data folder and all it holds after the collection's last test.
            Directory.Delete(Data, true);
        }
    }

    [CollectionDefinition("Server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }

    [Collection("Server")]
    public class SyncTests
    {
        internal static readonly TimeSpan Wait = TimeSpan.FromSeconds(15);

        private class RecordingClient : BusClient
        {
            /// <summary>
            /// TrySetResult keeps the first callback's data and ignores later ones instead of
            /// throwing.
            /// </summary>
            public readonly TaskCompletionSource<UpdateValueData> Updated = new TaskCompletionSource<UpdateValueData>();
            public readonly TaskCompletionSource<bool> StateInfo = new TaskCompletionSource<bool>();

            public override void ValuesUpdated(UpdateValueData data)
            {
                Updated.TrySetResult(data);
            }

            public override void ConnectionStateInfo(bool connected)
            {
                StateInfo.TrySetResult(connected);
            }
        }

        internal static string Hash
        {
            get { return BusClient.GetSha256FromString(Settings.GetConfigValue("MobileBaseURL")); }
        }

        [Fact]
        public void AValueSentByOneClientReachesTheOtherClientOfTheJob()
        {
            var sender = new RecordingClient();
            var receiver = new RecordingClient();
            try
            {
                sender.SetupConnection(Settings.GetSetting("OfficeHub URL"), Hash);
                receiver.SetupConnection(Settings.GetSetting("OfficeHub URL"), Hash);
                Assert.True(sender.IsConnected && receiver.IsConnected);
                sender.JoinGroup("7");
                receiver.JoinGroup("7");

                // As the received data shows, the arguments are job, table, key, field name, a
                // label, data type and value; the label is not among the asserted fields.
                sender.SendValues("7", "Valuations", "7", "MarketValue", "Market value", "Currency", "1250000");

                Assert.True(receiver.Updated.Task.Wait(Wait), "no ValuesUpdated");
                UpdateValueData data = receiver.Updated.Task.Result;
                Assert.Equal(Hash + ":7", data.JobId);
                Assert.Equal("7", data.JobId.Split(':')[1]);
                Assert.Equal(("Valuations", "7", "MarketValue", "Currency", "1250000"), (data.TableName, data.KeyValue, data.FieldName, data.DataType, data.Value));
                // The sender gets nothing back for its own update.
                Assert.False(sender.Updated.Task.IsCompleted);
            }
            finally
            {
                // Both clients are closed even when an assertion fails, so their connections don't
                // carry into later tests.
                sender.ForceCloseConnection(true);
                receiver.ForceCloseConnection(true);
            }
        }

        [Fact]
        public void SaveMobileRecordGivesEachTableItsNextKey()
        {
            // Saves one new row to the named table and returns the NewKey the service reports; for
            // "so_Rent", Substring(3) gives "Rent", so the key column is RentID, left null.
            Func<string, int> save = table =>
            {
                var data = new DataSet();
                DataTable record = data.Tables.Add(table);
                record.Columns.Add(table.Substring(3) + "ID", typeof(int));
                record.Columns.Add("JobID");
                record.Columns.Add("_Record_Action");
                record.Rows.Add(null, "7", "A");
                using (MobileWebService service = MobileWebServiceFactory.NewService())
                {
                    service.Timeout = 10000;
                    return Convert.ToInt32(service.SaveMobileRecord(data).Tables[0].Rows[0]["NewKey"]);
                }
            };

            int firstRent = save("so_Rent");
            int secondRent = save("so_Rent");
            int firstLease = save("so_Lease");

            // Keys count per table: the second rent follows the first, and the first lease starts
            // at 1 in the fresh data folder.
            Assert.Equal(firstRent + 1, secondRent);
            Assert.Equal(1, firstLease);
        }

        [Fact]
        public void AnUnreachableHubLeavesTheClientOffline()
        {
            var client = new RecordingClient();

            // Nothing answers at this address, so setup leaves the client offline and
            // ConnectionStateInfo reports false.
            client.SetupConnection("http://127.0.0.1:9/", Hash);

            Assert.False(client.IsConnected);
            Assert.False(client.Online);
            Assert.True(client.StateInfo.Task.Wait(Wait));
            Assert.False(client.StateInfo.Task.Result);
        }
    }
}
