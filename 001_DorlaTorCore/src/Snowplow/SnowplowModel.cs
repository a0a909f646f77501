using MessagePack;

namespace DorlaTor.Core.Snowplow
{
}
