/*
 * Runs queued actions one at a time, in the order added, on a thread-pool thread.
 */
using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using System.Threading.Tasks;
using Google.Cloud.PubSub.V1;
using System.Collections.Concurrent;

namespace calbeTia
{
    /// <summary>
    /// Google flow message channel
    /// </summary>
    public class ClsChannel
    {
        private readonly BlockingCollection<Action> tasks = new();

        public void AddTask(Action task)
        {
            tasks.Add(task);
        }

        public async Task Listen()
        {
            await Task.Run(() =>
            {
                // Blocks while the queue is empty and ends only after adding is completed. An
                // action that throws ends the loop and faults Listen.
                foreach (var task in tasks.GetConsumingEnumerable()) task();
            });
        }
    }
}
