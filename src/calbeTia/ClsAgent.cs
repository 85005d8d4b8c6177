/*
 * Wraps one ClsBroker per login and mirrors its state to the worker's Firestore document. DoLogin
 * creates and logs in the broker, records funds and starts the one-shot timer, and DoLogout stops
 * the timer before releasing the broker. Order, cancel and symbol queries pass straight to the
 * broker. Heartbeat timeouts are counted on the broker, and past five they force a check-in, a
 * re-login and a timer restart. DoSaveTradeRecord exports reconciliation rows to a CSV file.
 */
using FtxApi;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using QuantConnect.Brokerages.Ftx.Messages;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Text;
using System.Threading.Tasks;

namespace calbeTia
{
    public class ClsAgent
    {
        protected ClsBroker _broker;
        public ftx_RestApp restApp;
        /// <summary>
        /// Set by DoLogin and cleared by DoLogout. The order, cancel and symbol methods below
        /// dereference _broker without a check, so they need a logged-in broker.
        /// </summary>
        public bool IsLogin => _broker is not null;

        /// <summary>
        /// The null-conditional call drops quotes that arrive while logged out.
        /// </summary>
        public void 執行報價(QuoteEntry qe) => _broker?.執行報價(qe);

        public async Task DoLogin(ClsAccount account)
        {
            // Runs in sequence: create the broker, log in, write the current account value as text
            // to the worker's "funds" field, then start the timer.
            _broker = clsAccounts.CreateBroker(account);
			await _broker.DoLogin();
            await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).UpdateAsync("funds", clsExecution.GetAccountValue().ToString());
            await StartTimer();
        }

        public async Task DoLogout()
        {
            // Stops the timer before logging out; _broker ends up null even if it already was.
            StopTimer();
            if (_broker is not null)
            {
                await _broker.DoLogout();
            }
            _broker = null;
        }

        public async Task DoKeepAlive()
        {
            // Writes the heartbeat time to the worker document even when no broker is set.
            await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).UpdateAsync("updatedAt", DateTime.UtcNow);
            if (_broker is not null)
            {
                _broker.DoKeepAlive();
            }
        }

        public async Task StartTimer()
        {
            // Resets the timeout counter and runs StrategiesExecute once before arming the timer.
            _broker.timeoutCount = 0;
            await clsMGT.StrategiesExecute(); // 補跑
            // The interval is GetTimespanNextMinute plus 2000 ms, and AutoReset false makes it
            // fire once: a 19.5 s span fires after 21.5 s.
            mg.pTimer.Interval = GetTimespanNextMinute().TotalMilliseconds + 2000;
            mg.pTimer.AutoReset = false;
            mg.pTimer.Start();
        }

        public void StopTimer()
        {
            mg.pTimer.Stop();
        }

        public async Task IncTimeout()
        {
            ++_broker.timeoutCount;
            clsMGT.AddWarning("心跳逾時：" + _broker.timeoutCount.ToString());
            // Triggers on the sixth consecutive increment (count > 5). It writes an ERROR message
            // document keyed by timestamp, resets the count, does a hard check-in, re-logs in and
            // restarts the timer.
            if(_broker.timeoutCount > 5)
            {
                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("message").Document(DateTime.UtcNow.ToTimestampKey()).SetAsync(
                    new Dictionary<string, object>{
                            { "category", "ERROR" },
                            { "message", $"到達最大心跳逾時次數" },
                            { "createdAt", DateTime.UtcNow },
                });
                log.Error("重登3 次失敗");
                _broker.timeoutCount = 0;
                await clsMGT.WorkerCheckIn(hard: true);
                await clsMGT.ReLogin();
                await StartTimer();
            }
        }

        public async Task<string> DoMarketOrder(ClsOrder order)
        {
            return await _broker.DoMarketOrder(order);
        }

        public async Task<string> DoLimitOrder(ClsOrder order)
        {
            return await _broker.DoLimitOrder(order);
        }

        public async Task DoCancelOrder(string symbol, string orderId)
        {
            await _broker.DoCancelOrder(symbol, orderId);
        }

        /// <summary>
        /// Writes to c:\ftpdata\temp\&lt;Taipei date&gt;\&lt;fileName&gt;.csv. It first writes the
        /// in-memory mg.ls校對紀錄 rows, then every detail document under each strategy document of the
        /// worker's 校對紀錄 collection, in time order.
        /// </summary>
        public async Task DoSaveTradeRecord(string fileName)
        {
            DateTime tpeTime = DateTime.UtcNow.ConvertTimezone("Taipei Standard Time");
            string saveDir = @"c:\ftpdata\temp"+ @"\" + tpeTime.ToString("yyyy-MM-dd");
            await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("message").Document(DateTime.UtcNow.ToTimestampKey()).SetAsync(
                new Dictionary<string, object>{
                    { "message", $"匯出交易紀錄檔 {fileName}.csv" },
                    { "category", "EVENT" },
                    { "createdAt", DateTime.UtcNow },
            });
            clsUtility.DirectoryCheck(saveDir);
            // FileMode.Create overwrites an existing file of the same name.
            using (var fs = new System.IO.FileStream(saveDir + @"\" + fileName + ".csv", System.IO.FileMode.Create))
            {
                log.Debug($"匯出交易紀錄檔 {fs.SafeFileHandle.ToString()}");

                var writer = new System.IO.StreamWriter(fs, UnicodeEncoding.UTF8);
                await writer.WriteLineAsync("策略,商品,成交時間,方向,下單類別,進出場,委託價,成交價,數量,委託單號");
                foreach (var record in mg.ls校對紀錄)
                {
                    await writer.WriteLineAsync(record);
                }
                var fs校對紀錄 = clsMGT.doc.Collection("workers").Document(clsMGT.workerId).Collection("校對紀錄");
                var mcs = await fs校對紀錄.ListDocumentsAsync().ToListAsync();
                foreach (var md in mcs)
                {
                    // These detail documents carry the fields written by
                    // ClsBrokerFtx.orderControl_WebsocketResponse.
                    var detail = await md.Collection("detail").OrderBy("time").GetSnapshotAsync();
                    foreach (var doc in detail.Documents)
                    {
                        var rw = doc.ToDictionary();
                        var pos待平倉 = Convert.ToDecimal(rw["positionBefore"]);
                        var 成交數量 = Convert.ToDecimal(rw["size"]);
                        try
                        {
                            // BUY when positionAfter exceeds positionBefore. A row is Open when it
                            // starts flat with a fill in the order's direction, or when the fill
                            // has the same sign as a nonzero prior position: before 2 with size 1
                            // is Open, and before 2 with size -1 is Close.
                            await writer.WriteLineAsync(md.Id + ',' +
                                    rw["symbol"] + ',' +
                                    ((DateTime)rw["time"]).ConvertTimezone("Taipei Standard Time").ToString("MM/dd HH:mm:ss") + ',' +
                                    (Convert.ToDecimal(rw["positionAfter"]) > pos待平倉 ? "BUY" : "SELL") + ',' +
                                    (rw["type"].ToString() == "Limit" ? 'L' : 'M') + ',' +
                                    ((pos待平倉==0&&((rw["orderIsLong"] as bool? == true && 成交數量>0) ||
                                                    (rw["orderIsLong"] as bool? == false && 成交數量<0)) || 
                                                    (pos待平倉!=0&&((pos待平倉>0&&成交數量>0)|(pos待平倉<0&&成交數量<0))))?"Open":"Close") + ',' +
                                    rw["price"] + ',' + rw["orderFillPrice"] + ',' + Convert.ToDecimal(rw["size"]) + ',' + rw["orderId"]);  // OrderID 為 Ftx 回覆的數字
                        }
                        catch (Exception ex)
                        {
                            // A row with a missing or unconvertible field is logged and skipped,
                            // and the export goes on.
                            log.Error($"匯出交易記錄時發生例外 {md.Id}\t{doc.Id}", ex);
                        }
                    }
                    await writer.FlushAsync();
                }
                await writer.FlushAsync();
                fs.Close();
            }
        }

        public bool IsTradeCoin(string coin)
        {
            return _broker.IsTradingCoin(coin);
        }

        public bool IsWorkSymbol(string symbol)
        {
            return _broker.IsWorkSymbol(symbol);
        }
    }
}
