/*
 * Builds ClsPackage messages stamped with Global.agentId, serializes them with Json.NET and
 * publishes them to the Pub/Sub topic named by Global.topicServer. Every publishing path ends in
 * SendString, which creates one PublisherClient on first use and reuses it. Send nests its payload
 * as a JSON string inside messsage, while SendQuote and SendMessage fill typed fields directly.
 * loopForever sends a DIAG heartbeat every 15 seconds, and RunCommand turns operator text into
 * OVERRIDE packages.
 */
using System.Web;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using FtxApi;

namespace calbeTia
{
    public class ClsMonitor
    {
        /// <summary>
        /// Never returns; a publishing exception is logged at debug level and the loop goes on, so
        /// one Pub/Sub failure does not stop the heartbeat.
        /// </summary>
        public async Task loopForever()
        {
            while (true)
            {
                try
                {
                    await SendRunning();
                    await Task.Delay(15000);
                }
                catch (Exception e)
                {
                    Global.Log.Debug(e.ToString());
                }
            }
        }

        PublisherClient publisher;

        public async Task SendString(string msg)
        {
            // The ??= builds the client only while none exists; EmulatorOrProduction targets the
            // Pub/Sub emulator when the environment points to one, otherwise the real service.
            publisher ??= await new PublisherClientBuilder { TopicName = new TopicName(Global.projectId, Global.topicServer), EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            await publisher.PublishAsync(msg);
        }
        public async Task Send<T>(string cmd, T data)
        {
            ClsPackage p = new ClsPackage();
            p.id = Global.agentId;
            p.timestamp = string.Format("{0:s}", DateTime.Now);
            p.action = cmd;
            // The data is serialized before the package, so messsage arrives as escaped JSON text:
            // for "running" it holds the word with its own quotes.
            p.messsage = JsonConvert.SerializeObject(data);
            string hs = JsonConvert.SerializeObject(p);
            await SendString(hs);
        }
        public async Task SendRunning() { await Send("DIAG", "running"); }
        /// <summary>
        /// Builds the same package as Send but writes the JSON line to standard output rather than
        /// publishing it.
        /// </summary>
        public async Task SendQuoteToDisk<T>(string cmd, T data)
        {
            ClsPackage p = new ClsPackage();
            p.id = Global.agentId;
            p.timestamp = string.Format("{0:s}", DateTime.Now);
            p.action = cmd;
            p.messsage = JsonConvert.SerializeObject(data);
            string hs = JsonConvert.SerializeObject(p);
            Console.WriteLine(hs);
        }
        /// <summary>
        /// No timestamp is set here because Send adds one when it wraps this whole package, qe
        /// included, into messsage.
        /// </summary>
        public async Task SendStatus(string action, string status)
        {
            ClsPackage p = new ClsPackage();
            p.id = Global.agentId;
            p.action = action;
            p.status = status;
            p.qe = new QuoteEntry();
            p.qe.time = string.Format("{0:s}", DateTime.Now);
            p.qe.ask = Global.workStrategy.目前報價;
            await Send("STATUS", p);
        }
        public async Task SendQuote(QuoteEntry qe)
        {
            ClsPackage p = new ClsPackage();
            p.id = Global.agentId;
            p.timestamp = string.Format("{0:s}", DateTime.Now);
            p.action = "QUOTE";
            p.qe = qe;
            string hs = JsonConvert.SerializeObject(p);
            await SendString(hs);
        }
        public async Task SendMessage(string info)
        {
            ClsPackage p = new ClsPackage();
            p.id = Global.agentId;
            p.action = "ANY";
            p.messsage = info;
            p.timestamp = string.Format("{0:s}", DateTime.Now);
            p.capital = Global.account.GetCapital();
            string hs = JsonConvert.SerializeObject(p);
            await SendString(hs);
        }
        public async Task RunCommand(string cmdline)
        {
            switch (cmdline)
            {
                case "?":
                    await SendMessage(Global.workStrategy.GetStatusInfo());
                    break;
                default:
                    {
                        // -1 means nothing recognised and suppresses sending; -2 marks ON or OFF.
                        double v = -1;
                        if (cmdline.Length > 1)
                        {
                            string s = cmdline.ToUpper();
                            // Signs are trimmed before the letter is dropped, so P12, +P12 and
                            // -P12 all give v = 12, while messsage still carries the upper-cased
                            // text with its sign. A number that fails to parse leaves v at -1.
                            if (s.StartsWith("P") || s.StartsWith("-P") || s.StartsWith("+P")) { if (double.TryParse(s.TrimStart('+', '-').Substring(1), out double n)) v = n; }
                            else if (s.StartsWith("U") || s.StartsWith("-U") || s.StartsWith("+U")) { if (double.TryParse(s.TrimStart('+', '-').Substring(1), out double n)) v = n; }
                            else if (s == "ON" || s == "OFF")
                                v = -2;
                            if (v != -1)
                            {
                                ClsPackage p = new ClsPackage();
                                p.id = Global.agentId;
                                p.timestamp = string.Format("{0:s}", DateTime.Now);
                                p.action = "OVERRIDE";
                                p.value = v;
                                p.messsage = s;
                                string hs = JsonConvert.SerializeObject(p);
                                await SendString(hs);
                            }
                        }
                    }
                    break;
            }
        }
    }
}
