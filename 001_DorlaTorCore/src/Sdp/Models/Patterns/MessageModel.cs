/*
 * Turns any derived message model into a Message. The object is serialized to JSON by its runtime
 * type, encoded as UTF-8 and paired with the given code.
 */
using Newtonsoft.Json;
using System.Text;

namespace DorlaTor.Core.Sdp.Models.Patterns
{
    public abstract class MessageModel
    {
        public Message ToMessage(SdpCode Code)
        {
            byte[] content = GetContentBytes();

            return new Message(Code, content);
        }

        public byte[] GetContentBytes()
        {
            string json = JsonConvert.SerializeObject(this);

            return Encoding.UTF8.GetBytes(json);
        }
    }
}
