/*
 * Wraps the nfapinet driver behind one static rule store: Init registers a pass-through handler
 * built around that store, the factory methods build NfRule values with ports in network byte
 * order, and ApplyRules and the removal methods change the store under SyncRoot. When the store
 * goes from empty to non-empty, four driver rules are installed that send outbound IPv4 and IPv6
 * traffic, including UDP, to user-mode filtering; when it empties again, all driver rules are
 * deleted. Init is expected before rules are applied and UnInit releases the driver.
 */
using nfapinet;
using NLog;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace DorlaTor.Service.NetworkFiltering
{
    public static class Netfilter
    {
        /// <summary>
        /// Public so start and stop of user-mode filtering, logged below, share a log stream with
        /// other code.
        /// </summary>
        public static readonly Logger AccessLogger = LogManager.GetLogger("netfilter.access");
        private static readonly Logger RulesLogger = LogManager.GetLogger("netfilter.rules");
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Lets removal match rules by every property instead of by reference.
        /// </summary>
        private static readonly NfRuleAllPropsComparer NfRuleAllPropsComparer = new NfRuleAllPropsComparer();
        
        /// <summary>
        /// The same instance is handed to the pass-through handler, so rules changed here are the
        /// ones that handler holds.
        /// </summary>
        private static readonly NetfilterRules FilteringRules = new NetfilterRules();
        private static readonly NF_EventHandler NetfilterHandler = new PassThroughEventHandler(FilteringRules);

        /// <summary>
        /// Tracks whether the four driver rules are installed; the shown code reads and writes it
        /// only while holding SyncRoot.
        /// </summary>
        private static bool usermodeFilteringOn = false;

        /// <summary>
        /// Public so callers can hold the same lock across several rule operations.
        /// </summary>
        public static object SyncRoot { get; } = new object();

        /// <summary>
        /// Initialize netfilter driver.
        /// </summary>
        public static bool Init()
        {
            NF_STATUS result;
            try
            {
                // The driver name is the UI executable name with "Netfilter2" appended; any
                // exception is mapped to NF_STATUS_NOT_INITIALIZED so the caller only ever sees
                // false.
                result = NFAPI.nf_init(Utils.GetUiExeName() + "Netfilter2", NetfilterHandler);
            }
            catch (Exception e)
            {
                Logger.Error(e, "Failed to initialize netfilter due to unexpected exception.");
                result = NF_STATUS.NF_STATUS_NOT_INITIALIZED;
            }

            if (result != NF_STATUS.NF_STATUS_SUCCESS)
                Logger.Error("Failed to initialize netfilter. Status: " + result);

            return result == NF_STATUS.NF_STATUS_SUCCESS;
        }

        /// <summary>
        /// Uninitializes netfilter driver
        /// </summary>
        public static void UnInit()
        {
            NFAPI.nf_free();
        }

        /// <summary>
        /// Creates rule to block remote connection.
        /// </summary>
        /// <param name="remoteAddress">IP Address to block. Set null to set rule to any IP address.</param>
        /// <param name="port">Remote port. Set port to 0 to block traffic to any port</param>
        /// <param name="group">Name of rules group for easy removal</param>
        public static NfRule NewBlockRemoteRule(IPAddress remoteAddress, short port = 0, string group = null)
        {
            // HostToNetworkOrder swaps bytes on little-endian hosts, so port 443 (0x01BB) is
            // stored as 0xBB01 = 47873; port 0 stays 0, the "any port" value.
            var rule = new NfRule
            {
                RulesGroup = group,
                Action = NfRuleAction.Block,
                RemotePort = (ushort)IPAddress.HostToNetworkOrder(port)
            };

            // A null address returns the rule with AddressFamily and RemoteIpAddress left at their
            // defaults.
            if (remoteAddress == null) 
                return rule;

            if (remoteAddress.AddressFamily != AddressFamily.InterNetwork && remoteAddress.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " + remoteAddress.AddressFamily);

            // The cast keeps the numeric value of System.Net.Sockets.AddressFamily (2 for IPv4, 23
            // for IPv6).
            rule.AddressFamily = (NfAddressFamily)remoteAddress.AddressFamily;
            // Yields 4 bytes for IPv4 or 16 for IPv6, in network order.
            rule.RemoteIpAddress = remoteAddress.GetAddressBytes();

            return rule;
        }

        /// <summary>
        /// Creates rule to allow connections from local IP address
        /// </summary>
        /// <param name="localAddr">Local IP Address</param>
        /// <param name="port">Local port
        /// <para>Set port to 0 to allow traffice to any port</para>
        /// </param>
        /// <param name="group">Name of rules group for easy removal</param>
        public static NfRule NewAllowLocalRule(IPAddress localAddr, short port = 0, string group = null)
        {
            // Same construction as the block rule, but fills LocalPort and LocalIpAddress with an
            // Allow action.
            var rule = new NfRule
            {
                RulesGroup = group,
                Action = NfRuleAction.Allow,
                LocalPort = (ushort)IPAddress.HostToNetworkOrder(port)
            };

            if (localAddr == null)
                return rule;

            if (localAddr.AddressFamily != AddressFamily.InterNetwork && localAddr.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " + localAddr.AddressFamily);

            rule.AddressFamily = (NfAddressFamily)localAddr.AddressFamily;
            rule.LocalIpAddress = localAddr.GetAddressBytes();

            return rule;
        }

        /// <summary>
        /// Creates rule to allow connections from remote IP address
        /// </summary>
        /// <param name="remoteAddr">IP Address to allow</param>
        /// <param name="port">Remote port (to allow connections to only specified port).
        /// <para>Set port to 0 to allow traffice to any port</para>
        /// </param>
        /// <param name="group">Name of rules group for easy removal</param>
        public static NfRule NewAllowRemoteRule(IPAddress remoteAddr, short port = 0, string group = null)
        {
            // Same as NewBlockRemoteRule except for the Allow action.
            var rule = new NfRule
            {
                RulesGroup = group,
                Action = NfRuleAction.Allow,
                RemotePort = (ushort)IPAddress.HostToNetworkOrder(port)
            };

            if (remoteAddr == null)
                return rule;

            if (remoteAddr.AddressFamily != AddressFamily.InterNetwork && remoteAddr.AddressFamily != AddressFamily.InterNetworkV6)
                throw new InvalidEnumArgumentException("Unsupported AddressFamily: " + remoteAddr.AddressFamily);

            rule.AddressFamily = (NfAddressFamily)remoteAddr.AddressFamily;
            rule.RemoteIpAddress = remoteAddr.GetAddressBytes();

            return rule;
        }
        
        public static void RemoveNetworkFilteringRules(List<NfRule> rulesToRemove)
        {
            if (rulesToRemove == null || rulesToRemove.Count == 0)
                return;

            lock (SyncRoot)
            {
                // Value matching means a rule rebuilt with the same properties removes the stored
                // one; each stored rule is checked against the whole removal list.
                var removed = FilteringRules.RemoveAll(rule => rulesToRemove.Contains(rule, NfRuleAllPropsComparer));
                Logger.Trace("Removed {0} netfilter rules (out of {1} marked for removal). Remaining rules: {2}", removed, rulesToRemove.Count, FilteringRules.Count);

                LogRules();
                // Deletes the driver rules only when the last stored rule is gone, so traffic
                // stops being diverted to user mode.
                if (usermodeFilteringOn && FilteringRules.Count == 0)
                    StopUsermodeFiltering();
            }
            
        }

        /// <summary>
        /// Remove all network filtering rules
        /// </summary>
        public static void RemoveAllNetworkFilteringRules()
        {
            lock (SyncRoot)
            {
                FilteringRules.Clear();
                LogRules();

                // The flag check avoids calling into the driver when no driver rules were
                // installed.
                if (usermodeFilteringOn)
                    StopUsermodeFiltering();
            }
        }

        /// <summary>
        /// Adds network filtering rules.
        /// </summary>
        /// <param name="rulesToApply">Rules to apply</param>
        /// <param name="addToHead">Set to true to add rule on the beginning of the applied rules</param>
        public static void ApplyRules(List<NfRule> rulesToApply, bool addToHead = false)
        {
            var results = new NF_STATUS[rulesToApply.Count];

            lock (SyncRoot)
            {
                // Each rule is added on its own; an exception for one rule is logged and the
                // remaining rules are still added.
                for (int i = 0, ruleCount = rulesToApply.Count; i < ruleCount; i++)
                {
                    var firewallRule = rulesToApply[i];
                    try
                    {
                        var result = FilteringRules.Add(firewallRule, addToHead);
                        results[i] = result;
                        Logger.Info("Netfilter rule status: {0}. Rule: {1}", result, firewallRule.Stringify());
                    }
                    catch (Exception e)
                    {
                        Logger.Error(e, "Unexpected exception while applying netfilter rule");
                        results[i] = NF_STATUS.NF_STATUS_FAIL;
                    }
                }

                LogRules();

                // Start usermode network filtering.
                if (!usermodeFilteringOn && FilteringRules.Count > 0)
                    StartUsermodeFiltering();
            }
        }

        private static void StartUsermodeFiltering()
        {
            // One outbound rule per address family with protocol left at 0, plus one UDP rule per
            // family below, each with the NF_FILTER flag.
            NFAPI.nf_addRule(new NF_RULE
            {
                direction = (int)NF_DIRECTION.NF_D_OUT,
                ip_family = (int)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            }, 0);

            NFAPI.nf_addRule(new NF_RULE
            {
                direction = (int)NF_DIRECTION.NF_D_OUT,
                ip_family = (int)AddressFamily.InterNetworkV6,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            }, 0);

            NFAPI.nf_addRule(new NF_RULE
            {
                protocol = (int)ProtocolType.Udp,
                direction = (int)NF_DIRECTION.NF_D_OUT,
                ip_family = (int)AddressFamily.InterNetwork,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            }, 0);

            NFAPI.nf_addRule(new NF_RULE
            {
                protocol = (int)ProtocolType.Udp,
                direction = (int)NF_DIRECTION.NF_D_OUT,
                ip_family = (int)AddressFamily.InterNetworkV6,
                filteringFlag = (uint)NF_FILTERING_FLAG.NF_FILTER,
            }, 0);

            // Set after all four calls; their returned statuses are not checked.
            usermodeFilteringOn = true;

            var msg = "Started usermode filtering";
            Logger.Info(msg);
            AccessLogger.Info(msg);
        }

        private static void StopUsermodeFiltering()
        {
            // Takes no arguments, so it clears the driver's whole rule set rather than just the
            // four rules added above.
            NFAPI.nf_deleteRules();
            usermodeFilteringOn = false;

            var msg = "Stopped usermode filtering";
            Logger.Info(msg);
            AccessLogger.Info(msg);
        }

        private static void LogRules()
        {
            // The lambda overload builds the joined rule text only when Info is enabled for this
            // logger.
            RulesLogger.Info(() => string.Join(Environment.NewLine, FilteringRules.AllRules.Select(r => r.Stringify())));
        }
    }
}
