using Newtonsoft.Json;
using DorlaTor.Core.Ipc.Client;
using DorlaTor.Core.Models;
using DorlaTor.Core.Services;
using DorlaTor.Core.Win;

namespace DorlaTor.Core.Snowplow
{
}
