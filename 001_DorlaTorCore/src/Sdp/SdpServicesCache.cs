/*
 * Keeps one process-wide concurrent map from (network id, service type) to a service and its
 * connection state. Beside the real service-type entries, each network can have two marker
 * entries, keyed by the names of SdpServiceStates.Opening and Opened, which hold the service that
 * is connecting or connected. Real entries must first be created by GetOrAddSdpService. The Set
 * methods then copy that entry's service into a marker, ClearOpeningService removes the Opening
 * marker, and ClearCurrentlyOpenedService removes the Opened marker and resets the real entry.
 */
using System.Collections.Concurrent;
using DorlaTor.Core.Sdp.Services.Patterns;
using System;
using System.Linq;
using DorlaTor.Core.Sdp.Models;

namespace DorlaTor.Core.Sdp
{
    /// <summary>
    /// Caches the SDP services of each network by service type, and keeps track of
    /// the service that is currently opening or opened.
    /// </summary>
    public static class SdpServicesCache
    {
        /// <summary>
        /// Marker keys share this map with real service types, so a service type spelled like a
        /// state name would share that slot.
        /// </summary>
        private static ConcurrentDictionary<(string networkId, string serviceType), (AService service, ServiceConnectionState state)>
            _dict = new();
        public static (AService Service, ServiceConnectionState State)
            GetServiceOrDefault(string networkId, SdpServiceStates state)
            => GetServiceOrDefault(networkId, state.ToString());

        public static (AService Service, ServiceConnectionState State)
            GetServiceOrDefault(string networkId, string serviceType)
        {
            // A miss yields the default tuple, with both parts null, which callers treat as
            // absent.
            if (!_dict.TryGetValue((networkId, serviceType), out var r))
                return default;
            return r;
        }
        public static (AService Service, ServiceConnectionState State)
            GetExistingService(string networkId, string serviceType)
        {
            var t = GetServiceOrDefault(networkId, serviceType);
            // Only a tuple with both parts null counts as missing.
            if (t.Service == null && t.State == null)
                throw new SdpServiceNotFoundException($"AService instance for network {networkId} {serviceType} is not found");

            return t;
        }
        public static (AService, ServiceConnectionState) RemoveService(string networkId, string serviceType)
            => RemoveTuple(networkId, serviceType);

        public static (AService Service, ServiceConnectionState State)
            GetCurrentlyOpenedService(string networkId)
            => GetServiceOrDefault(networkId, SdpServiceStates.Opened);

        public static void SetCurrentlyOpenedService(string networkId, ServiceConnectionState state)
        {
            // The real entry is updated first; the second call copies its service into the Opened
            // marker with the same state object. Both calls throw SdpServiceNotFoundException if
            // the real entry was never created.
            UpdateStateOfTheExistingService((networkId, state.ServiceType), state);//UDP
            UpdateStateOfTheExistingService((networkId, ToKey(SdpServiceStates.Opened)), state);//current = UDP
        }
        public static void ClearCurrentlyOpenedService(string networkId)
        {
            var removed = RemoveTuple(networkId, ToKey(SdpServiceStates.Opened));

            var (s, st) = removed;
            // No Opened marker means nothing is open, so the real entry is left alone.
            if (s == null && st == null)
                return;

            // The real entry keeps its service but gets a fresh state holding only the service
            // type, which drops the connection.
            UpdateStateOfTheExistingService((networkId, removed.State.ServiceType),
                GetDefaultState(removed.State.ServiceType));//UDP default state
        }

        public static bool IsOpened(string networkId, string serviceId)
            => IsInState(networkId, serviceId, SdpServiceStates.Opened);

        public static (AService Service, ServiceConnectionState State)
            GetOpeningService(string networkId) 
            => GetServiceOrDefault(networkId, SdpServiceStates.Opening);

        /// <summary>
        /// Shared across all networks and overwritten by each SetOpeningService; neither clear
        /// method resets it, so it can outlive the Opening marker.
        /// </summary>
        private static (AService Service, ServiceConnectionState State) _lastConnectingService;
        public static (AService Service, ServiceConnectionState State)
            GetLastConnectingService() => _lastConnectingService;
        public static void SetOpeningService(string networkId, ServiceConnectionState state)
        {
            var opening = UpdateStateOfTheExistingService((networkId, state.ServiceType), state);//UDP
            UpdateStateOfTheExistingService((networkId, ToKey(SdpServiceStates.Opening)), state);//current = UDP

            _lastConnectingService = opening;
        }

        public static void ClearOpeningService(string networkId)
        {
            RemoveTuple(networkId, ToKey(SdpServiceStates.Opening));
        }
        public static void ClearOpeningServiceIfMatches(string networkId, AService sdpSvc)
        {
            var (svc, state) = SdpServicesCache.GetOpeningService(networkId);
            // The cast forces a reference comparison, so only the exact instance held in the
            // Opening marker clears it.
            if ((object)svc == sdpSvc)
                ClearOpeningService(networkId);
        }

        public static bool IsOpening(string networkId, string serviceId)
            => IsInState(networkId, serviceId, SdpServiceStates.Opening);
        public static bool IsInState(string networkId, string serviceId, SdpServiceStates state)
        {
            var (s, state1) = GetServiceOrDefault(networkId, state);
            // Example: with an Opened marker whose connection has ServiceId "abc", IsOpened(net,
            // "ABC") is true because case is ignored; a marker without a connection matches only a
            // null id.
            return (s != null || state1 != null) && string.Equals(serviceId, GetServiceId((s, state1)), StringComparison.OrdinalIgnoreCase);
        }
        public static bool IsInState(string networkId, SdpServiceStates state)
        {
            var (s, state1) = GetServiceOrDefault(networkId, state);
            return s != null || state1 != null;
        }

        public static bool IsInOneOfTheseStates(string networkId, params SdpServiceStates[] states)
        {
            // True if any of the given states has a marker for the network; an empty states array
            // gives false.
            return states.Any(st => IsInState(networkId, st));
        }

        public static (AService Service, ServiceConnectionState State)
            GetOrAddSdpService(string networkId, Func<AService> newService, string serviceType)
        {
            // ConcurrentDictionary may run this factory more than once under contention, but only
            // one result is stored and returned to every caller.
            return _dict.GetOrAdd((networkId, serviceType), _ => (newService(), GetDefaultState(serviceType)));
        }

        private static ServiceConnectionState GetDefaultState(string serviceType)
        {
            var defaultState = new ServiceConnectionState
            {
                ServiceType = serviceType
            };
            return defaultState;
        }

        private static (AService Service, ServiceConnectionState State)
            UpdateStateOfTheExistingService((string networkId, string serviceType) key, ServiceConnectionState state)
        {
            if (state == null)
                throw new ArgumentNullException("state");

            // Both the add and update paths take the service from the entry for state.ServiceType,
            // not from the key, so a marker key receives the real entry's service paired with the
            // new state.
            return _dict.AddOrUpdate(key,
                _ => {
                    var tuple = GetExistingService(key.networkId, state.ServiceType);
                    tuple.State = state; return tuple;
                },
                (_, _) => {
                    var tuple = GetExistingService(key.networkId, state.ServiceType);
                    tuple.State = state; return tuple;
                });
        }

        private static (AService Service, ServiceConnectionState State)
            RemoveTuple(string networkId, string serviceType)
            => _dict.TryRemove((networkId, serviceType), out var r) ? r : default;
        /// <summary>
        /// Expects both Service and State to be non-null; a default tuple from a cache miss would
        /// throw here.
        /// </summary>
        public static bool Close(this (AService Service, ServiceConnectionState State) svcTuple, bool serviceStateAlreadyLocked = false)
            => svcTuple.Service.Close(svcTuple.State.ServiceConnection, serviceStateAlreadyLocked);
        public static string GetServiceId(this (AService Service, ServiceConnectionState State) svcTuple)
            => svcTuple.State?.ServiceConnection?.ServiceId;

        public static string ToKey(this SdpServiceStates state)
            => state.ToString();

    }
}
