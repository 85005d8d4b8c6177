/*
 * Holds the worker, server and process identity, and builds the Google credential file path from
 * the worker id.
 */
using Google.Cloud.Firestore;
using QuantConnect.Brokerages.Ftx.Messages;
using System.Reflection.PortableExecutable;
using System.Timers;
using static QuantConnect.Brokerages.Ftx.FtxBrokerage;
using Google.Api.Gax.Grpc;
using Grpc.Core;
using Google.Api.Gax;
using Google.Protobuf;

namespace calbeTia
{
    public class ClsAuth
    {
        public string workerId { get; set; }
        public string serverId { get; set; }
        public string UUID { get; set; }
        public int processId { get; set; }

        /// <summary>
        /// Call SetIds first: with a null workerId the interpolated path becomes exeDir +
        /// "_google_credential.json".
        /// </summary>
        public void GoogleCredential() => doc.GoogleCredential($"{exeDir}{workerId}_google_credential.json");
        public void SetIds(string workerId, string serverId) => (this.workerId, this.serverId) = (workerId, serverId);
    }
}
