/*
 * WCF contract for RAS-based VPN connections of the L2TP, PPTP and IKEv2 kinds. It extends the
 * shared exists, connect, disconnect and state operations with queries for active connections,
 * durations and phonebook entries, and reports progress through IVpnConnectionCallback.
 */
using System;
using System.Collections.Generic;
using System.ServiceModel;
using DorlaTor.Core.WebApiInterface;

namespace DorlaTor.Core.InterProcCommunication
{
    [ServiceContract(CallbackContract = typeof(IVpnConnectionCallback))]
    public interface IRasVpnConnectionSvc : IVpnConnectionSvc
    {
        /// <summary>
        /// The three Add operations are one-way: the client returns once the message is sent and
        /// never sees an error raised while adding.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void AddL2tpConnection(RasVPNConfig config);

        [OperationContract(IsOneWay = true)]
        void AddPptpConnection(RasVPNConfig config);

        [OperationContract(IsOneWay = true)]
        void AddIkev2Connection(RasVPNConfig config);

        [OperationContract]
        string[] GetActiveRasConnections();

        [OperationContract]
        bool SetAlreadyConnected(string connectionName);

        [OperationContract]
        TimeSpan GetConnectionDuration(string connectionName);

        [OperationContract]
        List<string> GetPhonebookEntries();

        [OperationContract]
        void RemovePhonebookEntries(List<string> entriesToRemove);
    }
}
