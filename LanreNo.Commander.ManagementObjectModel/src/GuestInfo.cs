/*
 * Holds a compact view of one guest for list display. Name, id, states and replication flags are
 * plain properties, either copied from a GuestDefinition or set by the caller after the manager
 * constructor. SupportHyperV3, FunctionalityLevel, IsHyperVServer and SupportReplication are
 * computed from the HyperVManager on each read. Installed integration services are fetched lazily:
 * they are taken from the model when it can supply them, otherwise requested from the manager by
 * Id on first use. Management and COM failures are passed to ExceptionPolicy.
 */
using System;
using System.Collections;
using System.Management;
using System.Runtime.InteropServices;
using LanreNo.Diagnostic.ExceptionHandling;

namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Provides all the information needed to display a guest in a list view.
    /// </summary>
    public sealed class GuestInfo
    {
        /// <summary>
        /// Cache for the services bits. It stays null until a read succeeds, so a failed read is
        /// retried on the next access.
        /// </summary>
        private BitArray installedIntegrationServices;
        /// <summary>
        /// Used by the capability checks and the lazy services fetch. The public constructors set
        /// it, and the private one leaves it null.
        /// </summary>
        private readonly HyperVManager hyperVManager;

        private GuestInfo()
            : base()
        {
            // avoid that the ctor can be called
        }

        /// <summary>
        /// For callers that fill Name, Id, State and the other values themselves; only the manager
        /// is set here.
        /// </summary>
        public GuestInfo(HyperVManager hyperVManager)
            : this()
        {
            if (hyperVManager == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("hyperVManager"));
            }
            this.hyperVManager = hyperVManager;

        }

        /// <summary>
        /// Initializes a new instance of the GuestInfo class.
        /// </summary>
        /// <param name="model"></param>
        public GuestInfo(GuestDefinition model)
        {
            if (model == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentNullException("model"));
            }
            // A model without a manager is rejected as an ArgumentException, because the model
            // argument itself is present.
            if (model.Manager == null)
            {
                ExceptionPolicy.RaiseException(new ArgumentException("Invalid model", "model"));
            }
            this.hyperVManager = model.Manager;

            // Id is copied even for a blocked model; in that case every other value stays at its
            // default.
            this.Id = model.Id;

            if (!model.IsBlocked)
            {
                // Each value is read only if the container reports it, so a partly loaded model
                // gives an empty Name or default states rather than reading an entry that was
                // never filled.
                this.Name = model.HasPropertyValue("Name") ? model.Name : string.Empty;
                this.State = model.HasPropertyValue("State") ? model.State : default(GuestState);
                this.EnabledState = model.HasPropertyValue("EnabledState") ? model.EnabledState : default(GuestStateV3);
                // When the plain settings are absent or null, ReplicationState, ReplicationMode
                // and HasTestReplica keep their defaults.
                ReplicationSettings rs;
                if (model.HasPropertyValue("ReplicationSettings"))
                {
                    rs = model.ReplicationSettings;
                    if (rs != null)
                    {
                        this.ReplicationState = rs.ReplicationState;
                        this.ReplicationMode = rs.ReplicationMode;
                        this.HasTestReplica = rs.HasTestReplica;
                    }
                }

                // Only the state is taken from the extended settings; ExtendedReplicationEnabled
                // is derived from it.
                if (model.HasPropertyValue("ExtendedReplicationSettings"))
                {
                    rs = model.ExtendedReplicationSettings;
                    if (rs != null)
                    {
                        this.ExtendedReplicationState = rs.ReplicationState;
                    }
                }

                // InstalledServices is read without a HasPropertyValue check. A
                // ManagementException or COMException goes to HandleException and leaves the cache
                // null, so GetInstalledServices can retry later.
                try
                {
                    this.installedIntegrationServices = model.InstalledServices;
                }
                catch (ManagementException e)
                {
                    ExceptionPolicy.HandleException(e);
                }
                catch (COMException e)
                {
                    ExceptionPolicy.HandleException(e);
                }
            }
        }

        /// <summary>
        /// Gets or sets the Name.
        /// </summary>
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// Gets or sets the guest's state.
        /// </summary>
        public GuestState State
        {
            get;
            set;
        }

        public GuestStateV3 EnabledState
        {
            get;
            set;
        }

        public string Id
        {
            get;
            set;
        }

        /// <summary>
        /// Gets the hyper V manager.
        /// </summary>
        public HyperVManager Manager
        {
            get { return this.hyperVManager; }
        }

        /// <summary>
        /// Gets the guest's installed integration services.
        /// </summary>
        public BitArray InstalledIntegrationServices
        {
            get
            {
                // Goes through the lazy fetch on every read, which returns the cached bits once a
                // read has succeeded.
                return this.GetInstalledServices();
            }
        }

        /// <summary>
        /// Gets or sets the flag describing the guest's health.
        /// </summary>
        public AggregatedSummaryStatus AggregatedSummaryStatus
        {
            get;
            set;
        }

        public bool SupportHyperV3
        {
            get
            {
                if (this.hyperVManager != null)
                {
                    // Uses the same 6.2 threshold as GuestDefinition.SupportHyperV3, but returns
                    // false instead of dereferencing a missing manager.
                    return new PlatformVersionInfo(6, 2).CompareTo(this.hyperVManager.VersionInfo) <= 0;
                }
                return false;
            }
        }

        public HyperVFunctionalityLevel FunctionalityLevel
        {
            get
            {
                if (hyperVManager == null)
                {
                    return default(HyperVFunctionalityLevel);
                }
                else
                {
                    return this.hyperVManager.FunctionalityLevel;
                }
            }
        }

        public bool IsHyperVServer
        {
            get
            {
                return hyperVManager != null && this.hyperVManager.IsServer;
            }
        }

        public bool SupportReplication
        {
            get
            {
                // Supported if the functionality level is server at right version,
                // Hyper-V server role is installed and the replications mode is not replica (test)
                return this.ReplicationMode != ReplicationMode.TestReplica &&
                    this.SupportHyperV3 && this.IsHyperVServer;
            }
        }

        public ReplicationState ReplicationState
        {
            get;
            set;
        }

        public ReplicationMode ReplicationMode
        {
            get;
            set;
        }

        public ReplicationState ExtendedReplicationState
        {
            get;
            set;
        }

        public bool ExtendedReplicationEnabled
        {
            get
            {
                // True for every state except Disabled. When no extended settings were read, the
                // result depends on ReplicationState's default value.
                return this.ExtendedReplicationState != ReplicationState.Disabled;
            }
        }

        public bool HasTestReplica
        {
            get;
            set;
        }

        private BitArray GetInstalledServices()
        {
            // Once the cache holds bits, they are returned without calling the manager.
            if(this.installedIntegrationServices != null)
            {
                return this.installedIntegrationServices;
            }

            try
            {
                // Queries the manager by Id, so Id must be set before the first access when the
                // manager constructor was used.
                this.installedIntegrationServices = this.hyperVManager.GetInstalledServices(this.Id);
            }
            catch (ManagementException e)
            {
                ExceptionPolicy.HandleException(e);
            }
            catch (COMException e)
            {
                ExceptionPolicy.HandleException(e);
            }

            // A failed or null fetch yields a new five-bit array with every bit false. That array
            // is not cached, so the next call asks the manager again.
            return this.installedIntegrationServices ?? new BitArray(5);
        }
    }
}
