/*
 * Holds the running strategy's trading context, which SetUserAPI sets, and reads settings from
 * JSON files.
 */
using Newtonsoft.Json.Linq;

namespace calbeTia
{
    /// <summary>
    /// 執行中策略的交易環境
    /// </summary>
    public static class X
    {
        public static string MarketSymbol;
        public static enumExchange Exchange;
        public static decimal Equity => CurrentStg.資金淨值;
        public static StgBase CurrentStg;

        //讀取 <file>.json 的 section.key (與程式同目錄)
        public static T GetVRDef<T>(string file, string section, string key)
        {
            // Throws if the file is missing. A missing section or key gives null and then an
            // exception.
            return JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, file + ".json")))[section][key].ToObject<T>();
        }
    }
}
