/*
 * Wraps the shared FirestoreDb in doc and loads worker, account and strategy data into the
 * environment through Edit. Initialize creates that handle for the project id
 * clsMGT.auth.serverId, and the other methods use it. LoadWorkerData reads the worker document,
 * derives the displayed worker id and passes the worker's account id to LoadAccountData.
 * LoadStrategyData sets capacityIdx from coinlist capacity values: for one derivative symbol, or
 * as the minimum over a strategy's trade symbols.
 */
using System;
using System.IO;
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using System.Threading.Tasks;
using Google.Cloud.Firestore;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Diagnostics;
using Grpc.Core;
using static QuantConnect.Brokerages.Ftx.FtxBrokerage;
using static System.Math;
using System.Linq;
using Google.Protobuf;

namespace calbeTia
{
    public class ClsFirestore
    {
        public void Initialize()
        {
            doc = FirestoreDb.Create(clsMGT.auth.serverId);
        }

        public async Task Set(string collection, string id, object data)
        {
            // MergeAll writes only the given fields and creates the document if it is missing.
            await doc.Collection(collection).Document(id).SetAsync(data, SetOptions.MergeAll);
        }

        public async Task<DocumentSnapshot> Get(string collection, string id)
        {
            return await doc.Collection(collection).Document(id).GetSnapshotAsync();
        }

        public static T Get<T>(Dictionary<string, object> dict, string key)
        {
            // Returns default(T) when the key is absent. The direct cast throws
            // InvalidCastException unless the stored value is exactly T or null.
            return dict.TryGetValue(key, out var v) ? (T)v : default;
        }

        public async Task LoadWorkerData(string workerId)
        {
            // Resets host and uptime fields before the worker document is read.
            Edit(env =>
            {
                env.full正常運行時間 = "0";
                env.正常運行時間 = 10;
                env.HostName = System.Environment.MachineName;
                env.HostByName = "";
                env.HostSN = "";
            });
            WorkerId = workerId;
            var doc1 = doc.Collection("workers").Document(workerId);
            var data = (await doc1.GetSnapshotAsync()).ToDictionary();
            var segs = workerId.Split('.');
            // workerId needs at least one '.'. The second segment is padded to two characters, so
            // "ab.c" shows as "ab.c ", and anything after a second '.' is dropped.
            Edit(env => env.WorkerId = segs[0] + '.' + segs[1].PadRight(2));
            // A missing "account" field throws KeyNotFoundException from the dictionary.
            var account = Convert.ToString(data["account"]);
            await LoadAccountData(account);
        }

        public async Task LoadSettingData()
        {
        }

        public async Task LoadAccountData(string account)
        {
            log.Debug($"account：{account}");
            // stage holds the last step reached, so the error log shows where loading stopped; the
            // exception is rethrown after logging.
            string stage = "";
            try
            {
                stage = "before load account document";
                var doc1 = doc.Collection("accounts").Document(account);
                log.Debug($"eleased retrieving account document");
                stage = "loading account document";
                var data = (await doc1.GetSnapshotAsync()).ToDictionary();
                stage = "load account document completed";
                Edit(env =>
                {
                    env.MyExchange = Convert.ToString(data["ExchangeName"]);
                    env.会员 = Convert.ToString(data["會員"]);
                });
                try
                {
                    // Position and Order are replaced with empty dictionaries; a failure here is
                    // only logged and loading continues.
                    Edit(env => env.Position = new Dictionary<string, QuantConnect.Brokerages.Ftx.Messages.Position>());
                }
                catch (Exception ex)
                {
                    log.Debug($"Position Exception : {ex.Message}, Position is of type {Position.GetType()}");
                }
                try
                {
                    Edit(env => env.Order = new Dictionary<string, QuantConnect.Brokerages.Ftx.Messages.Order>());
                }
                catch (Exception ex)
                {
                    log.Debug($"Order Exception : {ex.Message}, Order is of type {Order.GetType()}");
                }
                // The worker document's 会员 and email fields are copied from the account's "member"
                // and "email" fields.
                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).UpdateAsync("会员", Convert.ToString(data["member"]));
                await clsMGT.doc.Collection("workers").Document(clsMGT.workerId).UpdateAsync("email", Convert.ToString(data["email"]));
            }
            catch (Exception ex)
            {
                log.Error("A problem has occurred. Detail at code LoadAccountData" + stage, ex);
                throw;
            }
        }

        public async Task LoadStrategyData(DocumentSnapshot doc)
        {
            // fetch children coin
            var data = doc.ToDictionary();
            // Derivative strategies take capacityIdx from the first coinlist entry with the same
            // symbol. If there is none, they use a fixed fallback entry, and they throw when that
            // is also missing.
            if (Get<string>(data, "type") == nameof(CoinType.Derivative))
            {
                var retVal = await baseDocument.Collection("coinlist")
                    .WhereEqualTo("symbol", Get<string>(data, "symbol"))
                    .GetSnapshotAsync();
                if (retVal.Count > 0)
                {
                    Edit(env => env.capacityIdx = Convert.ToDecimal(retVal[0].ToDictionary()["capacity"]));
                }
                else  // fetch Nikkei225
                {
                    retVal = await baseDocument.Collection("coinlist").WhereEqualTo("symbol", "Nikkei225").GetSnapshotAsync();
                    if (retVal.Count > 0)
                    {
                        Edit(env => env.capacityIdx = Convert.ToDecimal(retVal[0].ToDictionary()["capacity"]));
                    }
                    else
                    {
                        throw new Exception("Nikkei225 幣種未定義！");
                    }
                }
            }
            else  // fetch the constituent coins
            {
                // Other strategies go through their trades subcollection and keep the smallest
                // capacity, with capacityIdx 0 counting as unset: from 0, capacities 50 then 20
                // give 50, then 20. A nonzero value left from earlier also takes part in the
                // minimum, and any symbol missing from coinlist throws.
                var retVal2 = await doc.Reference.Collection("trades").GetSnapshotAsync();
                foreach (var item in retVal2.Documents)
                {
                    var data2 = item.ToDictionary();
                    var retVal1 = await baseDocument.Collection("coinlist")
                        .WhereEqualTo("symbol", Get<string>(data2, "symbol"))
                        .GetSnapshotAsync();
                    if (retVal1.Count > 0)
                    {
                        var cp = Convert.ToDecimal(retVal1[0].ToDictionary()["capacity"]);
                        Edit(env => env.capacityIdx = env.capacityIdx == 0 ? cp : Min(env.capacityIdx, cp));
                    }
                    else
                    {
                        throw new Exception($"{Get<string>(data, "symbol")}, 幣種集資訊取得失敗！");
                    }
                }
            }
        }
    }
}
