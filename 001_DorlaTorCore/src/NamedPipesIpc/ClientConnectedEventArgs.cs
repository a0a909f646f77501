/*
 * Event data for a client connection, carrying only the ClientPid value.
 */
namespace DorlaTor.Core.NamedPipesIpc
{
    public class ClientConnectedEventArgs : EventArgs
    {
        public int ClientPid { get; set; }
    }
}
