/*
 * Shared helpers for strategy code: the Firestore handle and agent document name, local date
 * strings, random integers, logging wrappers and the current strategy item. Storefs.StgUpdateAsync
 * writes array elements by index through "name@i" keys.
 */
using Google.Cloud.Firestore;

namespace calbeTia
{
    public static class Utility
    {
        public static Random rnd = new();

        public static FirestoreDb DB => doc;

        //策略資料所在的 agent 文件
        public static string UserDocName => Global.agentId;
        public static string strDate => DateTime.Now.ToString("yyyyMMdd");
        public static string strNow => DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

        //max 含在內: intRandom(0, 1) 為擲幣
        public static int intRandom(int min, int max) => rnd.Next(min, max + 1);

        public static void FileLog(string file, string title, string msg) => log.Debug($"[{file}] {title}: {msg}");

        public static void print(string msg) => log.Debug(msg);

        //執行中策略的最後一個項目
        public static StgItemBase stgItem(string tag) => X.CurrentStg?.listStgItem.LastOrDefault();

        public static class Storefs
        {
            //key "name@i" 設定陣列 name 的第 i 個元素
            public static async Task StgUpdateAsync(string user, string table, string name, Dictionary<string, object> data, bool overwrite)
            {
                // Works on the agent document agent/{user}.
                var docRef = DB.Collection("agent").Document(user);
                var old = (await docRef.GetSnapshotAsync()).ToDictionary();
                var values = new Dictionary<string, object>();

                foreach (var (key, value) in data)
                {
                    var k = key.Split('@');
                    if (k.Length == 1) { values[key] = value; continue; }

                    // A list built earlier in this call wins over the stored one, so several
                    // indexes of one array add up. For example, items@2 on a one-element array
                    // pads it with empty maps to three and sets index 2.
                    var list = values.GetValueOrDefault(k[0]) as List<object> ?? old.GetValueOrDefault(k[0]) as List<object> ?? new List<object>();
                    // A non-numeric index makes int.Parse throw before anything is written.
                    int i = int.Parse(k[1]);
                    while (list.Count <= i) list.Add(new Dictionary<string, object>());
                    list[i] = value;
                    values[k[0]] = list;
                }

                await docRef.UpdateAsync(values);
            }
        }
    }
}
