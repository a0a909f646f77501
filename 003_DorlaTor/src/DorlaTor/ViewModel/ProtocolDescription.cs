/*
 * Pairs a protocol type with its display description; neither property raises change notification.
 */
namespace DorlaTor.ViewModel
{
    public class ProtocolDescription
    {
        public string Description { get; set; }
        public ProtocolType ProtocolType { get; set; }
    }
}
