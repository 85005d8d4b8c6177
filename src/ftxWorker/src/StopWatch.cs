/*
 * A watchdog: Touch stamps the local time of the latest message, and KeepAlive checks once a
 * second, then logs an error and exits with code 1 after five minutes without a Touch.
 */
namespace calbeTia
{
    /// <summary>
    /// 計時器,用於輔助檢查當機: 超過 TimeoutMinutes 分鐘沒有收到訊息就結束程式
    /// </summary>
    public class StopWatch
    {
        public const int TimeoutMinutes = 5;
        private DateTime lastMessage = DateTime.Now;

        public void Touch()
        {
            lastMessage = DateTime.Now;
        }

        public async Task KeepAlive()
        {
            while (DateTime.Now - lastMessage < TimeSpan.FromMinutes(TimeoutMinutes))
            {
                await Task.Delay(1000);
            }
            Global.Log.Error($"no message for {TimeoutMinutes} minutes, program exits");
            Program.ProgramExit(1);
        }
    }
}
