/*
 * Installs and removes Windows Filtering Platform objects that limit outbound connections to
 * traffic the policy allows. Public calls run their work inside a WFP transaction through
 * RunInTransaction, which also supplies a NativeScope of unmanaged buffers. Each call first makes
 * sure the provider and sublayer exist with EnsureObjects, then adds filters on the IPv4 and IPv6
 * connect layers. KillSwitchPolicy turns a KillSwitchPlan into FilterSpec entries, and
 * AddFilterSpec maps each entry to one or more native filters with keys derived from a label.
 * Cleanup finds filters by provider key, deletes them, and then deletes the sublayer and provider,
 * either on this instance's engine handle or on a temporary one.
 */
using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using ServiceLib.Common;
namespace ServiceLib.Services.KillSwitch
{
    /// <summary>
    /// Holds one lazily opened WFP engine handle for its whole life. That handle is released by
    /// Dispose or by the finalizer, and the next call that needs it opens it again.
    /// </summary>
    [global::System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public sealed class KillSwitchWfpEngine : global::System.IDisposable
    {
        /// <summary>
        /// IPv4 ranges allowed as remote addresses when the policy asks for a LAN permit: the
        /// private, link-local, multicast and limited-broadcast ranges. AddFilterSpec adds one
        /// filter for each entry.
        /// </summary>
        private static readonly string[] LanV4 = new string[]
        {
            "10.0.0.0/8",
            "172.16.0.0/12",
            "192.168.0.0/16",
            "169.254.0.0/16",
            "224.0.0.0/4",
            "255.255.255.255/32",
        };
        /// <summary>
        /// IPv6 counterparts of LanV4: the link-local, multicast and unique-local prefixes.
        /// </summary>
        private static readonly string[] LanV6 = new string[]
        {
            "fe80::/10",
            "ff00::/8",
            "fc00::/7",
        };
        /// <summary>
        /// Shared empty server set for AddTunPermit, which keeps only the TUN specs and so needs no
        /// server addresses.
        /// </summary>
        private static readonly global::System.Collections.Generic.IReadOnlySet<string> EmptyIpSet = new global::System.Collections.Generic.HashSet<string>();
        /// <summary>
        /// Case-insensitive substrings checked against an adapter's name and description. They are
        /// used only when no TUN alias is given.
        /// </summary>
        private static readonly string[] TunNameHints = new string[]
        {
            "sing-tun",
            "wintun",
            "tunnel",
        };
        private const string ProviderName = "Fennenor Kill Switch";
        private const string SublayerName = "Fennenor Kill Switch";
        private const string DefaultTunAlias = "singbox_tun";
        private const string LoopbackV4 = "127.0.0.0/8";
        private const string LoopbackV6 = "::1/128";
        /// <summary>
        /// Authentication service passed to FwpmEngineOpen0.
        /// </summary>
        private const uint RpcAuthnWinNt = 10;
        /// <summary>
        /// Local UDP ports that DHCP clients send from on IPv4 and IPv6. The DHCP permit matches on
        /// these ports.
        /// </summary>
        private const ushort DhcpClientPortV4 = 68;
        private const ushort DhcpClientPortV6 = 546;
        /// <summary>
        /// Zero means no engine is open. EnsureOpen and CloseEngine are the only places that change
        /// this field.
        /// </summary>
        private global::System.IntPtr _engine = global::System.IntPtr.Zero;
        /// <summary>
        /// Seal choice from the last EngagePhase1 or RestoreSealState call. AddTunPermit uses it to
        /// build its plan.
        /// </summary>
        private bool _sealIpv6;
        /// <summary>
        /// Opens the engine only when no handle is held, so repeated calls reuse one handle.
        /// </summary>
        private void EnsureOpen()
        {
            if (this._engine != global::System.IntPtr.Zero)
            {
                return;
            }

            this._engine = KillSwitchWfpEngine.OpenEngine();
        }

        /// <summary>
        /// A null server name, default session and RPC_C_AUTHN_WINNT open the local engine. The
        /// session has no dynamic flag, so objects added through it stay after the handle closes. A
        /// failed HRESULT is turned into an exception by WfpNative.Check.
        /// </summary>
        private static global::System.IntPtr OpenEngine()
        {
            if (!global::System.OperatingSystem.IsWindows())
            {
                throw new global::System.PlatformNotSupportedException("Fennenor Kill Switch WFP engine requires Windows.");
            }

            var session = default(FWPM_SESSION0);
            WfpNative.Check("FwpmEngineOpen0", WfpNative.FwpmEngineOpen0(null!, KillSwitchWfpEngine.RpcAuthnWinNt, global::System.IntPtr.Zero, in session, out var engine));
            return engine;
        }

        /// <summary>
        /// Closes the handle at once. The finalizer is suppressed because nothing is left for it to
        /// release.
        /// </summary>
        public void Dispose()
        {
            this.CloseEngine();
            global::System.GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Closing more than once does nothing. Errors from the native close are swallowed, and the
        /// handle is cleared either way, so EnsureOpen opens a fresh engine afterwards.
        /// </summary>
        private void CloseEngine()
        {
            if (this._engine != global::System.IntPtr.Zero)
            {
                try
                {
                    _ = WfpNative.FwpmEngineClose0(this._engine);
                }
                catch
                {
                }

                this._engine = global::System.IntPtr.Zero;
            }
        }

        /// <summary>
        /// Releases the native handle if the owner never called Dispose.
        /// </summary>
        ~KillSwitchWfpEngine()
        {
            this.CloseEngine();
        }

        /// <summary>
        /// Creates the provider and sublayer without adding any filters. It can be called again
        /// because existing objects are accepted.
        /// </summary>
        public void EnsureProviderAndSublayer()
        {
            this.RunInTransaction(scope =>
            {
                _ = this.EnsureObjects(scope);
            });
        }

        /// <summary>
        /// The provider must exist before the sublayer, which points to it through providerKeyPtr.
        /// The returned pointer lives in the scope and is reused as each filter's provider key, so
        /// it is only valid until the scope is disposed.
        /// </summary>
        private global::System.IntPtr EnsureObjects(KillSwitchWfpEngine.NativeScope scope)
        {
            var providerKeyPtr = scope.AllocStruct(WfpGuids.FENNENOR_KS_PROVIDER_GUID);
            this.AddProviderCore(scope);
            this.AddSublayerCore(scope, providerKeyPtr);

            return providerKeyPtr;
        }

        /// <summary>
        /// Marks the provider persistent so it is not tied to this engine session.
        /// FWP_E_ALREADY_EXISTS counts as success, which lets every transaction call this step
        /// safely.
        /// </summary>
        private void AddProviderCore(KillSwitchWfpEngine.NativeScope scope)
        {
            var provider = new FWPM_PROVIDER0
            {
                providerKey = WfpGuids.FENNENOR_KS_PROVIDER_GUID,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = scope.AllocString(KillSwitchWfpEngine.ProviderName),
                    description = global::System.IntPtr.Zero,
                },
                flags = WfpNative.FWPM_PROVIDER_FLAG_PERSISTENT,
            };

            var result = WfpNative.FwpmProviderAdd0(this._engine, in provider, global::System.IntPtr.Zero);
            if (result != 0 && result != WfpNative.FWP_E_ALREADY_EXISTS)
            {
                throw new WfpException("FwpmProviderAdd0", result);
            }
        }

        /// <summary>
        /// Registers the sublayer that every filter here is placed in. It has a fixed key and
        /// weight and is owned by the provider. As with the provider, an existing sublayer is
        /// accepted.
        /// </summary>
        private void AddSublayerCore(KillSwitchWfpEngine.NativeScope scope, global::System.IntPtr providerKeyPtr)
        {
            var subLayer = new FWPM_SUBLAYER0
            {
                subLayerKey = WfpGuids.FENNENOR_KS_SUBLAYER_GUID,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = scope.AllocString(KillSwitchWfpEngine.SublayerName),
                    description = global::System.IntPtr.Zero,
                },
                flags = WfpNative.FWPM_PROVIDER_FLAG_PERSISTENT,
                providerKey = providerKeyPtr,
                weight = WfpGuids.SublayerWeight,
            };

            var result = WfpNative.FwpmSubLayerAdd0(this._engine, in subLayer, global::System.IntPtr.Zero);
            if (result != 0 && result != WfpNative.FWP_E_ALREADY_EXISTS)
            {
                throw new WfpException("FwpmSubLayerAdd0", result);
            }
        }

        /// <summary>
        /// First stage of engaging the switch. It records the seal choice, builds the allow list
        /// with no TUN LUID, and installs every spec in one transaction. Either all filters commit
        /// or none do. A TUN spec without a LUID matches no case in AddFilterSpec and adds nothing.
        /// AddTunPermit supplies that filter later.
        /// </summary>
        public void EngagePhase1(global::System.Collections.Generic.IReadOnlySet<string> serverIps, bool allowLan, bool sealIpv6)
        {
            this._sealIpv6 = sealIpv6;
            var plan = new KillSwitchPlan(serverIps, allowLan, sealIpv6);
            var specs = KillSwitchPolicy.BuildAllowList(plan, tunLuid: null);
            this.RunInTransaction(scope =>
            {
                var providerKeyPtr = this.EnsureObjects(scope);
                foreach (FilterSpec spec in specs)
                {
                    this.AddFilterSpec(scope, providerKeyPtr, spec);
                }
            });
        }

        /// <summary>
        /// Sets the seal choice without changing any filters. A new instance can then run
        /// AddTunPermit with the same IPv6 setting as filters already installed.
        /// </summary>
        public void RestoreSealState(bool sealIpv6)
        {
            this._sealIpv6 = sealIpv6;
        }

        /// <summary>
        /// Resolves the TUN adapter's LUID and builds a plan using the stored seal choice. Only the
        /// TUN-kind specs are kept, so the empty server set and allowLan false have no effect on
        /// the result. Those filters are installed in one transaction. The LUID is returned to the
        /// caller. Because AddFilter deletes by key first, calling this again replaces the earlier
        /// TUN filters.
        /// </summary>
        public ulong AddTunPermit(string tunAlias = KillSwitchWfpEngine.DefaultTunAlias)
        {
            this.EnsureOpen();
            var tunLuid = KillSwitchWfpEngine.ResolveTunLuid(tunAlias);
            var plan = new KillSwitchPlan(KillSwitchWfpEngine.EmptyIpSet, false, this._sealIpv6);
            var tunSpecs = KillSwitchPolicy.BuildAllowList(plan, tunLuid)
                .Where(static s => s.Kind == KsFilterKind.Tun)
                .ToList();
            this.RunInTransaction(scope =>
            {
                var providerKeyPtr = this.EnsureObjects(scope);
                foreach (FilterSpec spec in tunSpecs)
                {
                    this.AddFilterSpec(scope, providerKeyPtr, spec);
                }
            });

            return tunLuid;
        }

        /// <summary>
        /// Tries the managed adapter list first. If that fails, it asks the native alias lookup,
        /// which throws through WfpNative.Check when the alias is unknown.
        /// </summary>
        private static ulong ResolveTunLuid(string tunAlias)
        {
            if (KillSwitchWfpEngine.TryResolveTunLuidByIndex(tunAlias, out var luidByIndex) == true)
            {
                return luidByIndex;
            }

            WfpNative.Check("ConvertInterfaceAliasToLuid", WfpNative.ConvertInterfaceAliasToLuid(tunAlias, out var resolvedLuid));

            return resolvedLuid;
        }

        /// <summary>
        /// Returns false, leaving luid at 0, on any failure: the adapter list cannot be read, no
        /// adapter matches, there is no usable index, or the index-to-LUID conversion fails or
        /// gives 0. A false result sends the caller to the alias lookup.
        /// </summary>
        private static bool TryResolveTunLuidByIndex(string tunAlias, out ulong luid)
        {
            luid = 0;
            NetworkInterface[] interfaces;
            try
            {
                interfaces = NetworkInterface.GetAllNetworkInterfaces();
            }
            catch
            {
                return false;
            }

            // An exact, case-insensitive name match is required when an alias is given. The hint
            // match applies only when no alias is given.
            var candidate = global::System.Array.Find(interfaces, nic => string.Equals(nic.Name, tunAlias, StringComparison.OrdinalIgnoreCase));
            // With the default alias "singbox_tun", this branch never runs, because the alias is
            // not empty.
            if (candidate == null && string.IsNullOrEmpty(tunAlias))
            {
                candidate = global::System.Array.Find(interfaces, KillSwitchWfpEngine.IsTunByHint);
            }

            if (candidate == null || KillSwitchWfpEngine.TryGetInterfaceIndex(candidate, out var ifIndex) == false)
            {
                return false;
            }

            if (WfpNative.ConvertInterfaceIndexToLuid(ifIndex, out var resolved) != 0 || resolved == 0)
            {
                return false;
            }

            luid = resolved;
            return true;
        }

        /// <summary>
        /// Only adapters that are Up qualify. The first hint found in either the name or the
        /// description is enough.
        /// </summary>
        private static bool IsTunByHint(NetworkInterface nic)
        {
            if (nic.OperationalStatus != OperationalStatus.Up)
            {
                return false;
            }

            foreach (string hint in KillSwitchWfpEngine.TunNameHints)
            {
                if (nic.Name?.Contains(hint, StringComparison.OrdinalIgnoreCase) == true
                    || nic.Description?.Contains(hint, StringComparison.OrdinalIgnoreCase) == true)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Prefers the IPv4 interface index and falls back to the IPv6 one. A
        /// NetworkInformationException from either protocol only skips that protocol. If neither
        /// gives an index of 0 or more, the method returns false.
        /// </summary>
        private static bool TryGetInterfaceIndex(NetworkInterface nic, out uint ifIndex)
        {
            ifIndex = 0;
            global::System.Net.NetworkInformation.IPInterfaceProperties props;
            try
            {
                props = nic.GetIPProperties();
            }
            catch
            {
                return false;
            }

            try
            {
                IPv4InterfaceProperties v4 = props.GetIPv4Properties();
                if (v4 != null && v4.Index >= 0)
                {
                    ifIndex = (uint)v4.Index;
                    return true;
                }
            }
            catch (NetworkInformationException)
            {
            }

            try
            {
                IPv6InterfaceProperties v6 = props.GetIPv6Properties();
                if (v6 != null && v6.Index >= 0)
                {
                    ifIndex = (uint)v6.Index;
                    return true;
                }
            }
            catch (NetworkInformationException)
            {
            }

            return false;
        }

        /// <summary>
        /// Adds one permit for a server address outside the policy plan. The address is reduced to
        /// its canonical text, so spacing or alternate spellings of the same IP map to the same
        /// filter key. That key is "server-" plus the canonical text, and RemoveServerPermit
        /// derives the same key. Anything that is not an IP literal is rejected with
        /// ArgumentException before any transaction starts.
        /// </summary>
        public void AddServerPermit(string ip)
        {
            if (IPAddress.TryParse(ip?.Trim(), out IPAddress parsed) == false)
            {
                throw new global::System.ArgumentException("Not an IP literal: '" + ip + "'.", nameof(ip));
            }

            var canonical = parsed.ToString();
            var isV6 = parsed.AddressFamily == AddressFamily.InterNetworkV6;
            this.RunInTransaction(scope =>
            {
                var providerKeyPtr = this.EnsureObjects(scope);
                var layerKey = isV6
                    ? WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V6
                    : WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V4;
                // A bare address has no prefix, so the parser treats it as /32 or /128 and the
                // filter matches only that host.
                FWPM_FILTER_CONDITION0 cond = isV6
                    ? KillSwitchWfpEngine.CondRemoteV6(canonical, scope)
                    : KillSwitchWfpEngine.CondRemoteV4(canonical, scope);
                this.AddFilter(
                    scope,
                    providerKeyPtr,
                    KillSwitchWfpEngine.FilterKey("server-" + canonical),
                    "Fennenor KS permit server " + canonical,
                    layerKey,
                    weight: 13,
                    WfpNative.FWP_ACTION_PERMIT,
                    cond
                );
            });
        }

        /// <summary>
        /// Input that cannot be parsed returns quietly instead of throwing. An absent filter is
        /// accepted, so removing twice or removing a never-added server succeeds.
        /// $"server-{parsed}" formats the address the same way as AddServerPermit's canonical
        /// string.
        /// </summary>
        public void RemoveServerPermit(string ip)
        {
            if (IPAddress.TryParse(ip?.Trim(), out IPAddress parsed) == false)
            {
                return;
            }

            var fk = KillSwitchWfpEngine.FilterKey($"server-{parsed}");
            this.RunInTransaction(scope =>
            {
                var r = WfpNative.FwpmFilterDeleteByKey0(this._engine, in fk);
                if (r != 0 && r != WfpNative.FWP_E_FILTER_NOT_FOUND)
                {
                    throw new WfpException("FwpmFilterDeleteByKey0", r);
                }
            });
        }

        /// <summary>
        /// True when any filter owned by this provider exists on either connect layer. Filters
        /// persist, so this can find filters left from an earlier session.
        /// </summary>
        public bool OwnFiltersExist()
        {
            this.EnsureOpen();
            return EnumerateOwnFilterIds(this._engine).Count > 0;
        }

        /// <summary>
        /// All the work runs synchronously before the completed task is returned. Any failure is
        /// therefore thrown directly from this call and never stored in the task.
        /// </summary>
        public global::System.Threading.Tasks.Task RemoveAllAsync()
        {
            this.EnsureOpen();
            KillSwitchWfpEngine.RemoveAllOnEngine(this._engine);

            return global::System.Threading.Tasks.Task.CompletedTask;
        }

        /// <summary>
        /// Cleanup that does not need an instance. It opens its own engine, removes everything, and
        /// always closes that handle in finally. Any exception is logged, and the log call's own
        /// failure is swallowed, so this method reports failure only by returning false.
        /// </summary>
        public static bool RemoveAllStatic()
        {
            var engine = global::System.IntPtr.Zero;
            try
            {
                engine = KillSwitchWfpEngine.OpenEngine();
                KillSwitchWfpEngine.RemoveAllOnEngine(engine);

                return true;
            }
            catch (global::System.Exception ex)
            {
                try
                {
                    Logging.SaveLog(nameof(KillSwitchWfpEngine) + "." + nameof(KillSwitchWfpEngine.RemoveAllStatic), ex);
                }
                catch
                {
                }

                return false;
            }
            finally
            {
                if (engine != global::System.IntPtr.Zero)
                {
                    try
                    {
                        _ = WfpNative.FwpmEngineClose0(engine);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Filter IDs are collected before the transaction begins. Filters are deleted first,
        /// because the sublayer and provider are still referenced by them; then the sublayer; then
        /// the provider. Every "not found" result is accepted, so running this on a system with
        /// nothing installed still commits. Any other error aborts the transaction and rethrows the
        /// original exception.
        /// </summary>
        private static void RemoveAllOnEngine(global::System.IntPtr engine)
        {
            var ids = KillSwitchWfpEngine.EnumerateOwnFilterIds(engine);

            WfpNative.Check("FwpmTransactionBegin0", WfpNative.FwpmTransactionBegin0(engine, 0));
            try
            {
                foreach (var filterId in ids)
                {
                    var r = WfpNative.FwpmFilterDeleteById0(engine, filterId);
                    if (r != 0 && r != WfpNative.FWP_E_FILTER_NOT_FOUND)
                    {
                        throw new WfpException("FwpmFilterDeleteById0", r);
                    }
                }

                var s = WfpNative.FwpmSubLayerDeleteByKey0(engine, in WfpGuids.FENNENOR_KS_SUBLAYER_GUID);
                if (s != 0 && s != WfpNative.FWP_E_SUBLAYER_NOT_FOUND)
                {
                    throw new WfpException("FwpmSubLayerDeleteByKey0", s);
                }

                var p = WfpNative.FwpmProviderDeleteByKey0(engine, in WfpGuids.FENNENOR_KS_PROVIDER_GUID);
                if (p != 0 && p != WfpNative.FWP_E_PROVIDER_NOT_FOUND)
                {
                    throw new WfpException("FwpmProviderDeleteByKey0", p);
                }

                WfpNative.Check("FwpmTransactionCommit0", WfpNative.FwpmTransactionCommit0(engine));
            }
            catch
            {
                try
                {
                    _ = WfpNative.FwpmTransactionAbort0(engine);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Only the two connect layers are searched, because every filter added here is placed on
        /// one of them.
        /// </summary>
        private static global::System.Collections.Generic.List<ulong> EnumerateOwnFilterIds(global::System.IntPtr engine)
        {
            var ids = new global::System.Collections.Generic.List<ulong>();
            KillSwitchWfpEngine.EnumLayerFilterIds(engine, WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V4, ids);
            KillSwitchWfpEngine.EnumLayerFilterIds(engine, WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V6, ids);

            return ids;
        }

        /// <summary>
        /// The enum template limits results to this provider on the given layer, with any action
        /// and no condition filter. Each batch of at most 64 entries is an array of pointers to
        /// FWPM_FILTER0. The method reads only the filter ID from each entry and frees the batch
        /// after reading it. The loop stops on an empty or null batch, or when a batch comes back
        /// short of 64, which marks the last page.
        /// </summary>
        private static void EnumLayerFilterIds(global::System.IntPtr engine, global::System.Guid layerKey, global::System.Collections.Generic.List<ulong> ids)
        {
            using (KillSwitchWfpEngine.NativeScope scope = new KillSwitchWfpEngine.NativeScope())
            {
                var template = new FWPM_FILTER_ENUM_TEMPLATE0
                {
                    providerKey = scope.AllocStruct(WfpGuids.FENNENOR_KS_PROVIDER_GUID),
                    layerKey = layerKey,
                    enumType = FWP_FILTER_ENUM_TYPE.FWP_FILTER_ENUM_OVERLAPPING,
                    numFilterConditions = 0,
                    actionMask = uint.MaxValue,
                };

                WfpNative.Check("FwpmFilterCreateEnumHandle0", WfpNative.FwpmFilterCreateEnumHandle0(engine, in template, out var enumHandle));
                try
                {
                    const uint BatchSize = 64;
                    global::System.IntPtr filtersPtr;
                    uint returned;
                    do
                    {
                        WfpNative.Check("FwpmFilterEnum0", WfpNative.FwpmFilterEnum0(engine, enumHandle, BatchSize, out filtersPtr, out returned));
                        if (returned == 0)
                        {
                            break;
                        }

                        if (filtersPtr == global::System.IntPtr.Zero)
                        {
                            break;
                        }

                        try
                        {
                            for (uint i = 0; i < returned; i++)
                            {
                                var entryPtr = global::System.Runtime.InteropServices.Marshal.ReadIntPtr(filtersPtr, checked((int)i * global::System.IntPtr.Size));
                                if (entryPtr != global::System.IntPtr.Zero)
                                {
                                    var filter = global::System.Runtime.InteropServices.Marshal.PtrToStructure<FWPM_FILTER0>(entryPtr);
                                    ids.Add(filter.filterId);
                                }
                            }
                        }
                        finally
                        {
                            WfpNative.FwpmFreeMemory0(ref filtersPtr);
                        }
                    }
                    while (returned >= BatchSize);
                }
                finally
                {
                    // The enum handle is destroyed even if enumeration or marshaling throws. Its
                    // return code is ignored.
                    _ = WfpNative.FwpmFilterDestroyEnumHandle0(engine, enumHandle);
                }
            }
        }

        /// <summary>
        /// Maps a policy spec to native filters. The layer and action come straight from the spec.
        /// The filter key combines kind and IP version, for example "dhcp-v6", so each kind has one
        /// filter per layer that is replaced in place. A TUN spec without a LUID, or a server spec
        /// with an empty address, matches no case and adds nothing.
        /// </summary>
        private void AddFilterSpec(KillSwitchWfpEngine.NativeScope scope, global::System.IntPtr providerKeyPtr, FilterSpec spec)
        {
            var layerKey = spec.Layer == KsLayer.Ipv6
                ? WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V6
                : WfpGuids.FWPM_LAYER_ALE_AUTH_CONNECT_V4;
            var ipTag = spec.Layer == KsLayer.Ipv6 ? "v6" : "v4";
            var action = spec.Action == KsAction.Block
                ? WfpNative.FWP_ACTION_BLOCK
                : WfpNative.FWP_ACTION_PERMIT;
            switch (spec.Kind)
            {
                case KsFilterKind.Loopback:
                    {
                        var cidr = spec.Layer == KsLayer.Ipv6 ? KillSwitchWfpEngine.LoopbackV6 : KillSwitchWfpEngine.LoopbackV4;
                        this.AddFilter(
                            scope,
                            providerKeyPtr,
                            KillSwitchWfpEngine.FilterKey("loopback-" + ipTag),
                            "Fennenor KS permit loopback " + ipTag,
                            layerKey,
                            spec.Weight,
                            action,
                            KillSwitchWfpEngine.RemoteCond(spec.Layer, cidr, scope)
                        );

                        break;
                    }

                // Matches on the local interface the connection leaves through, so traffic routed
                // via the TUN adapter is allowed whatever its remote address.
                case KsFilterKind.Tun when spec.TunLuid is ulong luid:
                    {
                        this.AddFilter(
                            scope,
                            providerKeyPtr,
                            KillSwitchWfpEngine.FilterKey("tun-" + ipTag),
                            "Fennenor KS permit TUN " + ipTag,
                            layerKey,
                            spec.Weight,
                            action,
                            KillSwitchWfpEngine.CondLocalInterface(luid, scope)
                        );

                        break;
                    }

                case KsFilterKind.Server when !string.IsNullOrEmpty(spec.RemoteIp):
                    {
                        this.AddFilter(
                            scope,
                            providerKeyPtr,
                            KillSwitchWfpEngine.FilterKey("server-" + spec.RemoteIp),
                            "Fennenor KS permit server " + spec.RemoteIp,
                            layerKey,
                            spec.Weight,
                            action,
                            KillSwitchWfpEngine.RemoteCond(spec.Layer, spec.RemoteIp, scope)
                        );

                        break;
                    }

                case KsFilterKind.Lan:
                    {
                        foreach (string cidr in spec.Layer == KsLayer.Ipv6 ? KillSwitchWfpEngine.LanV6 : KillSwitchWfpEngine.LanV4)
                        {
                            this.AddFilter(
                                scope,
                                providerKeyPtr,
                                KillSwitchWfpEngine.FilterKey("lan-" + ipTag + "-" + cidr),
                                "Fennenor KS permit LAN " + cidr,
                                layerKey,
                                spec.Weight,
                                action,
                                KillSwitchWfpEngine.RemoteCond(spec.Layer, cidr, scope)
                            );
                        }

                        break;
                    }

                // Two conditions on one filter must both match: UDP, and the DHCP client port as
                // the local port.
                case KsFilterKind.Dhcp:
                    {
                        var port = spec.Layer == KsLayer.Ipv6 ? KillSwitchWfpEngine.DhcpClientPortV6 : KillSwitchWfpEngine.DhcpClientPortV4;
                        this.AddFilter(
                            scope,
                            providerKeyPtr,
                            KillSwitchWfpEngine.FilterKey("dhcp-" + ipTag),
                            "Fennenor KS permit DHCP " + ipTag,
                            layerKey,
                            spec.Weight,
                            action,
                            KillSwitchWfpEngine.CondProtocol(WfpNative.IPPROTO_UDP),
                            KillSwitchWfpEngine.CondLocalPort(port)
                        );

                        break;
                    }

                // No conditions, so this filter matches every connection on its layer. The spec's
                // weight decides how it ranks against the permits in the same sublayer.
                case KsFilterKind.BlockAll:
                    {
                        this.AddFilter(
                            scope,
                            providerKeyPtr,
                            KillSwitchWfpEngine.FilterKey("block-" + ipTag),
                            "Fennenor KS block-all " + ipTag,
                            layerKey,
                            spec.Weight,
                            action
                        );

                        break;
                    }
            }
        }

        /// <summary>
        /// Any filter with the same key is deleted first, so adding again replaces the old filter
        /// instead of failing. Both steps run in the caller's transaction. Every pointer placed in
        /// the filter, including the name, provider key and conditions, belongs to the scope and
        /// must stay valid until FwpmFilterAdd0 returns. The weight is an FWP_UINT8 held inline in
        /// the value field.
        /// </summary>
        private void AddFilter(
            KillSwitchWfpEngine.NativeScope scope,
            global::System.IntPtr providerKeyPtr,
            global::System.Guid filterKey,
            string name,
            global::System.Guid layerKey,
            byte weight,
            uint actionType,
            params FWPM_FILTER_CONDITION0[] conditions)
        {
            var del = WfpNative.FwpmFilterDeleteByKey0(this._engine, in filterKey);
            if (del != 0 && del != WfpNative.FWP_E_FILTER_NOT_FOUND)
            {
                throw new WfpException("FwpmFilterDeleteByKey0", del);
            }

            var f = new FWPM_FILTER0
            {
                filterKey = filterKey,
                displayData = new FWPM_DISPLAY_DATA0
                {
                    name = scope.AllocString(name),
                    description = global::System.IntPtr.Zero,
                },
                flags = WfpNative.FWPM_PROVIDER_FLAG_PERSISTENT,
                providerKey = providerKeyPtr,
                layerKey = layerKey,
                subLayerKey = WfpGuids.FENNENOR_KS_SUBLAYER_GUID,
                weight = new FWP_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT8,
                    value = (global::System.IntPtr)weight,
                },
                numFilterConditions = checked((uint)global::System.Linq.Enumerable.Count(conditions)),
                filterCondition = KillSwitchWfpEngine.MarshalConditions(conditions, scope),
                action = new FWPM_ACTION0
                {
                    type = actionType,
                    filterType = global::System.Guid.Empty,
                },
            };
            WfpNative.Check("FwpmFilterAdd0", WfpNative.FwpmFilterAdd0(this._engine, in f, global::System.IntPtr.Zero, out _));
        }

        /// <summary>
        /// Picks the IPv6 or IPv4 remote-address condition based on the spec's layer. The text may
        /// be a bare IP or a CIDR.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 RemoteCond(KsLayer layer, string cidrOrIp, KillSwitchWfpEngine.NativeScope scope)
        {
            return layer == KsLayer.Ipv6 ? KillSwitchWfpEngine.CondRemoteV6(cidrOrIp, scope) : KillSwitchWfpEngine.CondRemoteV4(cidrOrIp, scope);
        }

        /// <summary>
        /// Builds an equality match on the remote address using an address-and-mask value. The
        /// masked network and mask are copied into scope memory, and the condition points to them.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 CondRemoteV4(string cidrOrIp, KillSwitchWfpEngine.NativeScope scope)
        {
            (uint Addr, uint Mask) = KillSwitchWfpEngine.ParseV4Cidr(cidrOrIp);
            var addrMask = new FWP_V4_ADDR_AND_MASK
            {
                addr = Addr,
                mask = Mask,
            };

            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpGuids.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_V4_ADDR_MASK,
                    value = scope.AllocStruct(addrMask),
                },
            };
        }

        /// <summary>
        /// Works like CondRemoteV4, but the IPv6 value holds 16 address bytes, with bits past the
        /// prefix cleared, plus the prefix length.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 CondRemoteV6(string cidrOrIp, KillSwitchWfpEngine.NativeScope scope)
        {
            (byte[] Bytes, byte PrefixLength) = KillSwitchWfpEngine.ParseV6Cidr(cidrOrIp);
            var addrMask = new FWP_V6_ADDR_AND_MASK
            {
                addr = Bytes,
                prefixLength = PrefixLength,
            };

            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpGuids.FWPM_CONDITION_IP_REMOTE_ADDRESS,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_V6_ADDR_MASK,
                    value = scope.AllocStruct(addrMask),
                },
            };
        }

        /// <summary>
        /// A 64-bit value does not fit inline in the condition's value field, so the LUID is
        /// written into 8 bytes of scope memory and the condition points to it.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 CondLocalInterface(ulong luid, KillSwitchWfpEngine.NativeScope scope)
        {
            var ptr = scope.Alloc(sizeof(ulong));
            global::System.Runtime.InteropServices.Marshal.WriteInt64(ptr, unchecked((long)luid));

            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpGuids.FWPM_CONDITION_IP_LOCAL_INTERFACE,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT64,
                    value = ptr,
                },
            };
        }

        /// <summary>
        /// One-byte values such as the protocol number are stored directly in the value field, so
        /// no allocation is needed.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 CondProtocol(byte protocol)
        {
            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpGuids.FWPM_CONDITION_IP_PROTOCOL,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT8,
                    value = (global::System.IntPtr)protocol,
                },
            };
        }

        /// <summary>
        /// The 16-bit port is also stored inline in the value field, as an FWP_UINT16.
        /// </summary>
        private static FWPM_FILTER_CONDITION0 CondLocalPort(ushort port)
        {
            return new FWPM_FILTER_CONDITION0
            {
                fieldKey = WfpGuids.FWPM_CONDITION_IP_LOCAL_PORT,
                matchType = FWP_MATCH_TYPE.FWP_MATCH_EQUAL,
                conditionValue = new FWP_CONDITION_VALUE0
                {
                    type = FWP_DATA_TYPE.FWP_UINT16,
                    value = (global::System.IntPtr)port,
                },
            };
        }

        /// <summary>
        /// Copies the conditions into one contiguous native array, which is the layout the filter's
        /// condition pointer expects. Zero conditions give a null pointer, and AddFilter pairs that
        /// with a count of 0. Pointers inside each condition still refer to memory owned by the
        /// same scope.
        /// </summary>
        private static global::System.IntPtr MarshalConditions(FWPM_FILTER_CONDITION0[] conditions, KillSwitchWfpEngine.NativeScope scope)
        {
            if (conditions.Length == 0)
            {
                return global::System.IntPtr.Zero;
            }

            var size = global::System.Runtime.InteropServices.Marshal.SizeOf<FWPM_FILTER_CONDITION0>();
            var block = scope.Alloc(checked(size * conditions.Length));
            for (var i = 0; i < conditions.Length; i++)
            {
                global::System.Runtime.InteropServices.Marshal.StructureToPtr(conditions[i], block + (i * size), false);
            }

            return block;
        }

        /// <summary>
        /// The scope is declared before the transaction, so its buffers are freed only after commit
        /// or abort has finished. If the body or commit throws, the transaction is aborted, any
        /// error from the abort itself is swallowed, and the original exception is rethrown.
        /// Nothing partial is left installed.
        /// </summary>
        private void RunInTransaction(global::System.Action<KillSwitchWfpEngine.NativeScope> body)
        {
            this.EnsureOpen();
            using KillSwitchWfpEngine.NativeScope scope = new KillSwitchWfpEngine.NativeScope();
            WfpNative.Check("FwpmTransactionBegin0", WfpNative.FwpmTransactionBegin0(this._engine, 0));
            try
            {
                body(scope);
                WfpNative.Check("FwpmTransactionCommit0", WfpNative.FwpmTransactionCommit0(this._engine));
            }
            catch
            {
                try
                {
                    _ = WfpNative.FwpmTransactionAbort0(this._engine);
                }
                catch
                {
                }

                throw;
            }
        }

        /// <summary>
        /// Builds a deterministic key from the label: SHA-256 over the provider GUID's bytes
        /// followed by the UTF-8 label, keeping the first 16 bytes. The same label always gives the
        /// same key in every process. That is what lets AddFilter replace earlier filters and
        /// RemoveServerPermit find them.
        /// </summary>
        private static global::System.Guid FilterKey(string label)
        {
            var ns = WfpGuids.FENNENOR_KS_PROVIDER_GUID.ToByteArray();
            var labelBytes = global::System.Text.Encoding.UTF8.GetBytes(label);
            var bytes = new byte[ns.Length + labelBytes.Length];
            global::System.Buffer.BlockCopy(ns, 0, bytes, 0, ns.Length);
            global::System.Buffer.BlockCopy(labelBytes, 0, bytes, ns.Length, labelBytes.Length);
            var hash = global::System.Security.Cryptography.SHA256.HashData(bytes);
            var guidBytes = new byte[16];
            global::System.Array.Copy(hash, guidBytes, 16);
            // Sets the high nibble of byte 6 to 5 and the top two bits of byte 8 to binary 10. The
            // remaining bits come from the hash.
            guidBytes[6] = checked((byte)((guidBytes[6] & 0x0F) | 0x50));
            guidBytes[8] = checked((byte)((guidBytes[8] & 0x3F) | 0x80));

            return new global::System.Guid(guidBytes);
        }

        /// <summary>
        /// Returns the address and mask as host-order integers, with the address already masked
        /// down to its network. A text without a prefix defaults to /32. Bad address or prefix text
        /// throws from the Parse calls.
        /// </summary>
        private static (uint Addr, uint Mask) ParseV4Cidr(string cidrOrIp)
        {
            (var addrStr, var prefix) = KillSwitchWfpEngine.SplitCidr(cidrOrIp, 32);
            var addr = global::System.Net.IPAddress.Parse(addrStr);
            var bytes = addr.GetAddressBytes();
            var value = (bytes[0] << 24) | (bytes[1] << 16) | (bytes[2] << 8) | bytes[3];
            // Example for /16: -1 << 16 gives mask 0xFFFF0000, and the network stays 0xC0A80000.
            // Prefix 0 is special-cased because C# masks an int shift count to 5 bits. Shifting by
            // 32 would leave all ones instead of 0.
            var mask = prefix == 0 ? 0u : (uint)(-1 << (32 - prefix));
            var network = (uint)value & mask;

            return (network, mask);
        }

        /// <summary>
        /// A text without a prefix defaults to /128. The prefix must fit in a byte for the checked
        /// cast.
        /// </summary>
        private static (byte[] Bytes, byte PrefixLength) ParseV6Cidr(string cidrOrIp)
        {
            (var addrStr, var prefix) = KillSwitchWfpEngine.SplitCidr(cidrOrIp, 128);
            var addr = global::System.Net.IPAddress.Parse(addrStr);
            var bytes = addr.GetAddressBytes();
            KillSwitchWfpEngine.ApplyV6Prefix(bytes, prefix);

            return (bytes, checked((byte)prefix));
        }

        /// <summary>
        /// Returns the text before the first slash and the number after it. Without a slash, the
        /// whole string is returned with the caller's default prefix. A non-numeric prefix throws
        /// FormatException.
        /// </summary>
        private static (string Text, int Prefix) SplitCidr(string cidrOrIp, int defaultPrefix)
        {
            var slash = cidrOrIp.IndexOf('/');
            if (slash < 0)
            {
                return (cidrOrIp, defaultPrefix);
            }

            var text = cidrOrIp.Substring(0, slash);
            var prefix = int.Parse(cidrOrIp.Substring(slash + 1));

            return (text, prefix);
        }

        /// <summary>
        /// Clears every bit past the prefix, byte by byte. Example for fe80::/10: byte 0 keeps all
        /// 8 bits. Byte 1 has keep = 2, mask 0xC0, and 0x80 stays 0x80. Bytes 2 to 15 have keep of
        /// 0 or less and become 0.
        /// </summary>
        private static void ApplyV6Prefix(byte[] addr, int prefix)
        {
            for (var i = 0; i < addr.Length; i++)
            {
                var keep = prefix - (i * 8);
                if (keep < 8)
                {
                    addr[i] = keep <= 0 ? (byte)0 : checked((byte)(addr[i] & ((0xFF << (8 - keep)) & 0xFF)));
                }
            }
        }

        /// <summary>
        /// Collects unmanaged allocations made while building native structures and frees all of
        /// them together on Dispose. Pointers it has handed out are invalid after that, so it must
        /// outlive every native call that uses them.
        /// </summary>
        private sealed class NativeScope : global::System.IDisposable
        {
            private readonly global::System.Collections.Generic.List<global::System.IntPtr> _allocations = new global::System.Collections.Generic.List<global::System.IntPtr>();

            public global::System.IntPtr Alloc(int byteCount)
            {
                var ptr = global::System.Runtime.InteropServices.Marshal.AllocHGlobal(byteCount);
                this._allocations.Add(ptr);

                return ptr;
            }

            public global::System.IntPtr AllocString(string value)
            {
                var ptr = global::System.Runtime.InteropServices.Marshal.StringToHGlobalUni(value);
                this._allocations.Add(ptr);

                return ptr;
            }

            /// <summary>
            /// Copies the struct into fresh unmanaged memory of its marshaled size. fDeleteOld is
            /// false because the buffer holds no earlier structure to clean up.
            /// </summary>
            public global::System.IntPtr AllocStruct<T>(T value)
                where T : struct
            {
                var size = global::System.Runtime.InteropServices.Marshal.SizeOf<T>();
                var ptr = global::System.Runtime.InteropServices.Marshal.AllocHGlobal(size);
                global::System.Runtime.InteropServices.Marshal.StructureToPtr(value, ptr, false);
                this._allocations.Add(ptr);

                return ptr;
            }

            public void Dispose()
            {
                foreach (global::System.IntPtr ptr in this._allocations)
                {
                    global::System.Runtime.InteropServices.Marshal.FreeHGlobal(ptr);
                }

                this._allocations.Clear();
            }
        }
    }

    /// <summary>
    /// Fixed GUIDs for the provider and sublayer, so cleanup finds objects installed by earlier
    /// runs. It also holds the platform's key GUIDs for the connect layers and condition fields
    /// used here.
    /// </summary>
    internal static class WfpGuids
    {
        public static readonly global::System.Guid FENNENOR_KS_PROVIDER_GUID = new global::System.Guid("4ad45064-cf43-459b-ae10-78d33b2370d4");
        public static readonly global::System.Guid FENNENOR_KS_SUBLAYER_GUID = new global::System.Guid("b33a9b8c-7f1d-4aaf-962f-e656e7b1a69f");
        public static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V4 = new global::System.Guid("c38d57d1-05a7-4c33-904f-7fbceee60e82");
        public static readonly global::System.Guid FWPM_LAYER_ALE_AUTH_CONNECT_V6 = new global::System.Guid("4a72393b-319f-44bc-84c3-ba54dcb3b6b4");
        public static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_INTERFACE = new global::System.Guid("4cd62a49-59c3-4969-b7f3-bda5d32890a4");
        public static readonly global::System.Guid FWPM_CONDITION_IP_REMOTE_ADDRESS = new global::System.Guid("b235ae9a-1d64-49b8-a44c-5ff3d9095045");
        public static readonly global::System.Guid FWPM_CONDITION_IP_PROTOCOL = new global::System.Guid("3971ef2b-623e-4f9a-8cb1-6e79b806b9a7");
        public static readonly global::System.Guid FWPM_CONDITION_IP_LOCAL_PORT = new global::System.Guid("0c1ba1af-5765-453f-af22-a8f791ac775b");
        /// <summary>
        /// Weight given to the sublayer in AddSublayerCore.
        /// </summary>
        public const ushort SublayerWeight = 65520;
    }
}
