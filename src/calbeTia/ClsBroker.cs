/*
 * Base broker whose login, logout, keep-alive and order methods are no-op defaults returning true
 * or "NA" for subclasses such as ClsBrokerFtx to override. Quote storage and the strategy-symbol
 * checks are shared. timeoutCount is the heartbeat counter that ClsAgent increments and resets.
 */
using FtxApi;
using Google.Cloud.Firestore;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Threading.Tasks;
using static QuantConnect.Brokerages.Ftx.FtxBrokerage;
using static System.Math;
using Newtonsoft.Json.Converters;

namespace calbeTia
{
    public class ClsBroker
    {
        protected ClsAgent _agent;
        protected ClsAccount _account;
        public int timeoutCount;
        protected object _lock執行報價 = new object();

        public virtual async Task<bool> DoLogin()
        {
            return true;
        }

        public virtual async Task DoLogout()
        {
            ;
        }

        public virtual void DoKeepAlive()
        {
        }

        /// <summary>
        /// Under _lock執行報價, stores the quote in mg.QuoteMapping only when the symbol is new or the
        /// timestamp is strictly later than the stored one, so equal or older quotes are ignored.
        /// </summary>
        public virtual void 執行報價(QuoteEntry qe)
        {
            lock (_lock執行報價)
            {
                if (mg.QuoteMapping.TryGetValue(qe.symbol, out var qe0))
                {
                    if (qe.timestamp > qe0.timestamp)
                    {
                        log.Debug($"{qe.ToString()}");
                        mg.QuoteMapping[qe.symbol] = qe;
                    }
                }
                else
                {
                    log.Debug($"{qe.ToString()}");
                    mg.QuoteMapping.Add(qe.symbol, qe);
                }
            }
        }

        public virtual async Task<string> DoMarketOrder(ClsOrder order)
        {
            log.Debug("ClsBroker DoMarketOrder");
            return "NA";
        }

        public virtual async Task<string> DoLimitOrder(ClsOrder order)
        {
            log.Debug("ClsBroker DoLimitOrder");
            return "NA";
        }

        public virtual async Task DoCancelOrder(string symbol, string orderId)
        {
            ;
        }

        public virtual async Task DoRawMarketOrder(string symbol, decimal size)
        {
            ;
        }

        public virtual async Task DoSaveTradeRecord(string fileName)
        {
            ;
        }

        /// <summary>
        /// Compares the text before the first '-' of each strategy symbol, so coin "ABC" matches
        /// strategy symbol "ABC-XYZ". IsWorkSymbol needs an exact symbol match.
        /// </summary>
        public bool IsTradingCoin(string coin) => mg.Strategies.Any(s => s.symbol.Split('-')[0] == coin);

        public bool IsWorkSymbol(string symbol) => mg.Strategies.Any(s => s.symbol == symbol);
    }
}
