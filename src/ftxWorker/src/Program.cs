/*
 * Starts the worker: configures log4net, sets up identity, Firestore, the background channel and
 * the FTX REST client, then loads account and agent settings before starting the worker and
 * logging in. It then subscribes to the client Pub/Sub topic under a fresh per-run subscription
 * and dispatches each incoming ClsPackage by action: ANY commands go to ClsMonitor.RunCommand,
 * QUOTE packages to the strategy and then the agent. A heartbeat loop runs in the background while
 * Main waits forever.
 */
using System;
using System.Web;
using log4net;
using log4net.Config;
using FtxApi;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Threading;
using Google.Cloud.PubSub.V1;
using Google.Protobuf;
using Newtonsoft.Json;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using gc = Google.Cloud;
using fs = Google.Cloud.Firestore;

namespace calbeTia
{
    public class Program
    {
        // 關閉程式
        // 說明 : 因為下單是非同步進行,code=1 & sleep(3)確保所有的下單送出,並且維持連線後才結束.
        public static async Task DelayExit(int code)
        {
            Global.Log.Info("Program Closed ..");
            await Task.Delay(3000); //wait for order & websocket
            Environment.Exit(code);
        }
        public static void ProgramExit(int code)
        {
            // The task is discarded, so callers return at once and the process exits about three
            // seconds later.
            _ = DelayExit(code);
        }
        /// <summary>
        /// 主程序
        /// </summary>
        /// <param name="args"></param>
        /// <returns></returns>
        public static async Task Main(string[] args)
        {

            var log4netConfig = new FileInfo("log4net.config");

            XmlConfigurator.Configure(log4netConfig);

            // 計時器,用於輔助檢查當機
            StopWatch sw = new StopWatch();
            Global.subscriptionId = "ftx" + DateTime.Now.ToString("yyyyMMdd-HHmmss");

            #region 1. 初始化 utility, firestore, ftxApi

            Global.Log = LogManager.GetLogger(typeof(Program));
            // A first command-line argument, when given, replaces the built-in agent id.
            Global.auth.SetIds(args.Length > 0 ? args[0] : Global.agentId, Global.projectId);
            Global.firestore.Initialize();
            // Started without awaiting, so the queue that Global.AddInfo and Global.Error feed is
            // serviced in the background.
            _ = Global.channel.Listen();
            Global.agent.restApp = new ftx_RestApp(ftx_ApiCredentials.TestCredentials);

            await Global.firestore.Set("agent", Global.agentId, new { lastOnline = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), version = "1.0.0" });

            #endregion
            #region 2. 取得app參數設定

            // Leverage and margin figures come from the exchange first; the Firestore block below
            // may lower Leverage.
            var res = await Global.agent.restApp.GetAccountInfo();
            //risk
            Global.account.Leverage = (int)res.Leverage;
            Global.account.MarginFraction = res.MarginFraction;
            Global.account.MaintenanceMarginRequirement = res.MaintenanceMarginRequirement;

            /// 副本保存,近端的辨識碼
            Global.subscriptionId = "ftx" + DateTime.Now.ToString("yyyyMMdd-HHmmss");

            //setting
            #region 讀取setting
            var setting = await Global.firestore.Get("agent", Global.agentId);
            // The agent document names its user; the user document loads the account, and its raw
            // dictionary is kept in km for the leverage cap.
            var uid = setting.GetValue<string>("userId");
            var snap = await Global.firestore.Get("user", uid);
            Global.account.LoadDocument(snap);
            var km = snap.ToDictionary();
            var docSet = await Global.firestore.Get("agent", Global.agentId);
            Global.setting.LoadDocument(docSet);
            //leverage default = null or less value of user's leverage config.
            int leverage = docSet.GetValue<int>("leverage");    //agent's leverage
            // A positive agent leverage caps the user's: user 5 and agent 3 give 3, and a user
            // document without leverage falls back to 1, giving 1. Zero or negative agent values
            // keep the exchange leverage.
            if (leverage > 0)                                   //first apply to agent
            {
                Global.account.Leverage = Math.Min(Convert.ToInt32(km.GetValueOrDefault("leverage", 1)), leverage);
            }
            #endregion
            // Runs after account and settings are loaded, using the same agent document.
            await StartWorker.Start(docSet);
            await Global.firestore.LoadWorkerData(Global.auth.workerId);
            await Global.agent.DoLogin(Global.account);
            #endregion

            #region 3. 啟動 websocket

            _ = sw.KeepAlive();
            var subscriberApi = await new SubscriberServiceApiClientBuilder { EmulatorDetection = Google.Api.Gax.EmulatorDetection.EmulatorOrProduction }.BuildAsync();
            // Each run creates its own subscription, named from its start time, on the client
            // topic, so each worker instance gets its own copy of every message; unacknowledged
            // messages are redelivered after 60 seconds.
            await subscriberApi.CreateSubscriptionAsync(new SubscriptionName(Global.projectId, Global.subscriptionId), new TopicName(Global.projectId, Global.topicClient), pushConfig: null, ackDeadlineSeconds: 60);
            // Flow control holds at most 1000 messages or 500000 bytes outstanding before pulling
            // pauses.
            SubscriberClient subscriber = await SubscriberClient.CreateAsync(
                    new SubscriptionName(Global.projectId, Global.subscriptionId),
                    clientCreationSettings: new SubscriberClient.ClientCreationSettings().WithEmulatorDetection(Google.Api.Gax.EmulatorDetection.EmulatorOrProduction),
                    settings: new SubscriberClient.Settings
                    {
                        FlowControlSettings = new Google.Api.Gax.FlowControlSettings(maxOutstandingElementCount: 1000, maxOutstandingByteCount: 500000)
                    });
            _ = subscriber.StartAsync(async (PubsubMessage message, CancellationToken cancel) =>
            {
                // Every message, heartbeats included, refreshes the stopwatch.
                sw.Touch();
                try
                {
                    string data = message.Data.ToStringUtf8();
                    ClsPackage p = JsonConvert.DeserializeObject<ClsPackage>(data);
                    switch (p.action)
                    {
                        case "ANY":
                            string cmdline = p.messsage; //不為空表示該token存在.
                            if (string.IsNullOrEmpty(cmdline)) break;
                            // Matching is case-insensitive; heartbeat, DIAG and STATUS texts are
                            // dropped, and anything else goes to RunCommand in its original case.
                            switch (cmdline.ToUpper())
                            {
                                case "__HEARTBEAT__":
                                case "DIAG":
                                case "STATUS":
                                    break;
                                default:
                                    await Global.monitor.RunCommand(cmdline);
                                    break;
                            }
                            break;
                        case "QUOTE":
                            {
                                // The strategy processes the quote before the agent acts on it.
                                await Global.workStrategy.DoQuote(p.qe);
                                Global.agent.執行報價(p.qe);
                            }
                            break;
                        default:
                            Global.Log.Error($"unregistered message: {data}");
                            break;
                    }
                }
                catch (Exception e)
                {
                    Global.Log.Error(e.ToString());
                }
                // Returned even after an exception, so a message that fails to process is not
                // redelivered.
                return SubscriberClient.Reply.Ack;
            });
            #endregion

            // The heartbeat loop runs on its own task; Task.Delay(Timeout.Infinite) then keeps
            // Main, and with it the subscriber, alive.
            new Task(async () => await Global.monitor.loopForever()).Start();
            await Task.Delay(Timeout.Infinite);
        }
    }
}
