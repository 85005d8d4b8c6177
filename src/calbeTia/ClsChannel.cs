using Google.Api.Gax;
using Google.Api.Gax.Grpc;
using System.Threading.Tasks;
using Google.Cloud.PubSub.V1;

namespace calbeTia
{
    /// <summary>
    /// Google flow message channel
    /// </summary>
    public class ClsChannel
    {
        public async Task Listen()
        {
        }
    }
}
