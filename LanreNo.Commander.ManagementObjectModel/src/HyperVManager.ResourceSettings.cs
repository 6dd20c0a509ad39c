/*
 * Wraps Hyper-V WMI calls that add, change and remove virtual machine resource settings, switch
 * port feature settings and virtual disks, plus the lookups that find the objects those calls
 * need. Lookups run WQL queries against Scope or walk WMI associations and return the first match,
 * which the caller then owns and disposes. Each mutating method fills a parameter object from a
 * management service, invokes the method and maps its return code: Started means a job whose
 * outcome JobCompleted reports, also filling the ref error text, Completed means success, and any
 * other code is traced and fails. Port creation chains these steps: pick a pool, fetch its default
 * allocation template, fill it in, serialize it to CIM DTD 2.0 text and pass it to
 * AddResourceSettings. The disk creation methods hand their output parameters to
 * ProcessVirtualDiskJob.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Management;
using LanreNo.Diagnostic;


namespace LanreNo.Commander.ManagementObjectModel
{
	public sealed partial class HyperVManager : IDisposable
	{
		/// <summary>
		/// Finds the Ethernet port allocation settings whose Parent equals the adapter's path in
		/// the v2 namespace. It returns the first match, which the caller disposes, or null when
		/// adapter is null or nothing matches.
		/// </summary>
		ManagementObject GetAdapterAllocationSettings(NetworkAdapter adapter)
		{
			if (adapter == null)
			{
				return null;
			}

			// Backslashes are doubled because WQL string literals use backslash as an escape, so a
			// path such as \\HOST\root\... has to appear as \\\\HOST\\root\\... inside the quoted
			// value. Without this the Parent comparison would not match the stored path.
			string query = string.Format("SELECT * FROM Msvm_EthernetPortAllocationSettingData WHERE Parent='{0}'", PathInV2NameSpace(adapter.Path).Replace("\\", "\\\\"));
			ObjectQuery searchQuery = new ObjectQuery(query);

			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, searchQuery))
			{
				// Returning from inside the loop also leaves the searcher's using block, so only
				// the first result is kept and the rest are never enumerated.
				foreach (ManagementObject setting in searcher.Get())
				{
					return setting;
				}
			}
			return null;
		}

        
		/// <summary>
		/// Adds a dynamic Ethernet switch port allocation, parented to portSettingsPath, to the
		/// defined system and returns the new setting's path, or null. A null argument or a pool
		/// that cannot be found returns null without touching errors.
		/// </summary>
		string CreateEthernetPortResourceAllocationSettings(ManagementObject managementService, string portSettingsPath, ManagementObject definedSystem, NetworkAdapter adapter, ref string errors)
		{
			if (managementService == null || definedSystem == null || adapter == null)
			{
				return null;
			}
			ManagementObject pool;
			// try to find it in the pool
			if(string.IsNullOrEmpty(adapter.PoolID))
			{
                // An empty PoolID selects the primordial Ethernet pool; any other ID is looked up
                // among the non-primordial pools by GetPoolObjectById.
                pool = GetPrimordialPool(ResourceType.EthernetConnection);
			}
			else
			{
				pool = GetPoolObjectById(adapter.PoolID);
			}
			if (pool == null)
			{
				return null;
			}
			// The pool is disposed once its default allocation template has been fetched and
			// filled in.
			using (pool)
			{
				// The template is a separate object bound by path, so the edits below change only
				// the local copy; they reach the host only as text through AddResourceSettings.
				using (ManagementObject allocations = GetPoolResourceAllocationsettingData(pool)) 
				{
					allocations["ElementName"] = "Dynamic Ethernet Switch Port";
					allocations["Parent"] = portSettingsPath;
					// The adapter's PoolID is copied as it stands, so the primordial-pool case
					// writes the same empty value that selected that pool.
					allocations[poolIDProperty] = adapter.PoolID;
					if (!string.IsNullOrEmpty(adapter.HostResource))
					{
						// The switch is resolved from the adapter's host resource through
						// FindVirtualSwitchV3 and stored as a one-element array. When HostResource
						// is empty, the template's own value is kept.
						string hostResource = FindVirtualSwitchV3(adapter.HostResource);
						allocations[hostResourceProperty] = new string[] { hostResource };
					}
					// The port is enabled only when the adapter names a virtual switch; otherwise
					// it is created in the disabled state.
					allocations["EnabledState"] = string.IsNullOrEmpty(adapter.VirtualSwitchName) ? EnabledState.Disabled : EnabledState.Enabled;
					// AddResourceSettings takes embedded instances as CIM DTD 2.0 text, one string
					// for each setting.
					string[] settings = new string[] { allocations.GetText(TextFormat.CimDtd20) };
					bool done = false;
					string result = AddResourceSettings(managementService, definedSystem.Path.Path, settings, allocations.ClassPath.RelativePath, ref done, ref errors);
					// The done flag gates the result, so a failed add yields null. A successful
					// add can also yield null when no resulting path could be found.
					return done ? result : null;
				}
			}
		}

		/// <summary>
		/// Adds a port allocation named portName to the switch at switchPath through
		/// SwitchManagementService. The template always comes from the primordial Ethernet pool.
		/// The return value is the add's success flag. The early false returns leave
		/// resultingSetting untouched, and on success it may still be null.
		/// </summary>
		bool CreateEthernetSwitchPortResourceAllocationSettings(string switchPath, string portName, string hostResource, ref string resultingSetting, ref string errors)
		{
			if (SwitchManagementService == null || string.IsNullOrEmpty(switchPath))
			{
				return false;
			}
			ManagementObject pool = GetPrimordialPool(ResourceType.EthernetConnection);
			if (pool == null)
			{
				return false;
			}
			using (pool)
			{
				using (ManagementObject allocations = GetPoolResourceAllocationsettingData(pool))
				{
					allocations["ElementName"] = portName;
					allocations[hostResourceProperty] = new string[] { hostResource };
					bool done = false;
					string[] settings = new string[] { allocations.GetText(TextFormat.CimDtd20) };
					// The done flag starts as false because AddResourceSettings leaves it
					// unchanged when it rejects its arguments.
					resultingSetting = AddResourceSettings(SwitchManagementService, switchPath, settings, allocations.ClassPath.RelativePath, ref done, ref errors);
					return done;
				}
			}
		}

		/// <summary>
		/// Returns the first non-primordial Msvm_ResourcePool whose PoolID matches, or null for an
		/// empty ID or no match.
		/// </summary>
		ManagementObject GetPoolObjectById(string poolId)
		{
			if (string.IsNullOrEmpty(poolId))
			{
				return null;
			}
			// The ID is escaped by EscapeWqlString before it is placed inside the quoted literal.
			// The Primordial='False' filter keeps primordial pools out of the result.
			string query = string.Format("SELECT * FROM Msvm_ResourcePool WHERE PoolID='{0}' AND Primordial='False'", EscapeWqlString(poolId));
			ObjectQuery searchQuery = new ObjectQuery(query);
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, searchQuery))
			{
				foreach (ManagementObject poolObj in searcher.Get())
				{
					return poolObj;
				}
			}
			return null;
		}

		/// <summary>
		/// Walks from the pool to its Msvm_AllocationCapabilities and then through
		/// Msvm_SettingsDefineCapabilities, picking the relation whose ValueRole is Default. That
		/// relation's PartComponent names the default settings instance, and the result is null
		/// when no such relation exists.
		/// </summary>
		ManagementObject GetPoolResourceAllocationsettingData(ManagementObject poolObj)
		{
			if (poolObj == null)
			{
				return null;
			}
			using(ManagementObjectCollection relatedCapabilities = poolObj.GetRelated("Msvm_AllocationCapabilities"))
			{
				foreach (ManagementObject capability in relatedCapabilities)
				{
					// Each capability and relation is disposed as iteration goes on; returning
					// from inside still runs these using blocks, so only the newly created object
					// escapes.
					using (capability)
					{
						using (ManagementObjectCollection defineCaps = capability.GetRelationships("Msvm_SettingsDefineCapabilities"))
						{
							foreach (ManagementObject obj in defineCaps)
							{
								using (obj)
								{
									// ValueRole is converted to a 16-bit integer and compared with
									// the enum value cast the same way.
									if (Convert.ToInt16(obj["ValueRole"]) == (short)ValueRole.Default)
									{
										// The template is bound in the pool's own scope, and the
										// result is a new object the caller must dispose.
										return new ManagementObject(poolObj.Scope, new ManagementPath(obj["PartComponent"].ToString()), null);
									}
								}
							}
						}
					}
				}
			}
			return null;
		}

		/// <summary>
		/// Performs the same association walk as GetPoolResourceAllocationsettingData, but starts
		/// from every allocation capability of resourceType and requires both ValueRole and
		/// ValueRange to match the arguments.
		/// </summary>
		ManagementObject GetSettingDefineCapabilities(ResourceType resourceType, ValueRole role, ValueRange range)
		{
			// The resource type is cast to ushort so the WHERE clause compares the numeric code
			// and not the enum name.
			string queryString = string.Format("SELECT * FROM Msvm_AllocationCapabilities WHERE ResourceType={0}", (ushort)resourceType);
			ObjectQuery capabilitiesQuery = new ObjectQuery(queryString);
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, capabilitiesQuery))
			{
				foreach (ManagementObject capabilities in searcher.Get())
				{
					using (capabilities)
					{
						using (ManagementObjectCollection relations = capabilities.GetRelationships("Msvm_SettingsDefineCapabilities"))
						{
							foreach (ManagementObject relation in relations)
							{
								using (relation)
								{
									if (relation.GetPropertyValue<ValueRole>("ValueRole") == role && relation.GetPropertyValue<ValueRange>("ValueRange") == range)
									{
										string settingPath = relation.GetPropertyValue<string>("PartComponent");
										// The setting is bound from its path alone, without the
										// Scope used by the query. An empty PartComponent gives
										// null instead of an object.
										return string.IsNullOrEmpty(settingPath) ? null : new ManagementObject(settingPath);
									}
								}
							}
						}
					}
				}
			}
			return null;
		}

        /// <summary>
        /// Returns the featureClass settings already associated with allocationSettings, with
        /// isNewInstance false. Failing that, it returns the template reached through the
        /// Msvm_EthernetSwitchFeatureCapabilities whose ElementName equals featureName, with
        /// isNewInstance true. The flag drives SetFeatureSettings' choice between add and modify.
        /// When nothing is found the result is null and the flag stays true.
        /// </summary>
        ManagementObject GetSwitchFeatureSettingsObject(ManagementObject allocationSettings, string featureClass, string featureName, out bool isNewInstance)
		{
			isNewInstance = false;
			if (allocationSettings == null || string.IsNullOrEmpty(featureClass))
			{
				return null;
			}
			// check wheter we can find a feature
			using (ManagementObjectCollection existingFeatures = allocationSettings.GetRelated(featureClass))
			{
				if (existingFeatures != null)
				{
					foreach (ManagementObject feature in existingFeatures)
					{
						isNewInstance = false;
						// The first associated feature is taken as the existing one; any others
						// are ignored.
						return feature;
					}
				}
			}			
			// try to find the corresponding object
			isNewInstance = true;
			// The fallback matches capabilities by display name, then follows the association to
			// featureClass and uses the first related settings object as a fresh template.
			ObjectQuery featureQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetSwitchFeatureCapabilities WHERE ElementName = '{0}'", EscapeWqlString(featureName)));
			using (ManagementObjectSearcher featureSearcher = new ManagementObjectSearcher(Scope, featureQuery))
			{
				foreach (ManagementObject capabilitiesObj in featureSearcher.Get())
				{
					using (ManagementObjectCollection featureSettings = capabilitiesObj.GetRelated(featureClass))
					{
						foreach (ManagementObject settingsObj in featureSettings)
						{
							return settingsObj;
						}
					}
				}
			}
            
			return null;
		}

        /// <summary>
        /// Performs only the template lookup of GetSwitchFeatureSettingsObject, skipping the check
        /// for an already attached feature, so the caller always receives the capability's default
        /// settings for featureName, or null.
        /// </summary>
        ManagementObject GetNewSwitchFeatureSettingsObject(ManagementObject allocationSettings, string featureClass, string featureName)
        {
            ObjectQuery featureQuery = new ObjectQuery(string.Format("SELECT * FROM Msvm_EthernetSwitchFeatureCapabilities WHERE ElementName = '{0}'", EscapeWqlString(featureName)));
            using (ManagementObjectSearcher featureSearcher = new ManagementObjectSearcher(Scope, featureQuery))
            {
                foreach (ManagementObject capabilitiesObj in featureSearcher.Get())
                {
                    using (ManagementObjectCollection featureSettings = capabilitiesObj.GetRelated(featureClass))
                    {
                        foreach (ManagementObject settingsObj in featureSettings)
                        {
                            return settingsObj;
                        }
                    }
                }
            }

            return null;
        }



		/// <summary>
		/// A new instance is attached to the configuration at portSettingsPath, and an existing one
		/// is modified in place; portSettingsPath is used only on the add path.
		/// </summary>
		bool SetFeatureSettings(ManagementObject managementService, string portSettingsPath, ManagementObject featureSettings, bool isNew, ref string error)
		{
			if(isNew)
			{
				return AddFeatureSettings(managementService, portSettingsPath, featureSettings, ref error);
			}
			else 
			{
				return ModifyFeatureSettings(managementService, featureSettings, ref error);
			}
		}

		/// <summary>
		/// Attaches featureSettings, sent as serialized text, to the configuration at
		/// portSettingsPath. Only managementService is checked, so featureSettings must not be
		/// null.
		/// </summary>
		bool AddFeatureSettings(ManagementObject managementService, string portSettingsPath, ManagementObject featureSettings, ref string error)
		{
			if (managementService == null)
			{
				return false;
			}

			bool result = false;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(addFeatureSettingsMethod))
			{
				parameters[affectedConfigurationParam] = portSettingsPath;
				// The feature is sent as a one-element array of embedded-instance text, the same
				// form that resource settings use.
				parameters[featureSettingsParam] = new string[] { featureSettings.GetText(TextFormat.CimDtd20) };
				ManagementBaseObject outParams = managementService.InvokeMethod(addFeatureSettingsMethod, parameters, null);
				using(outParams)
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						result = JobCompleted(outParams, ref error);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						result = true;
					}
					else
					{
						result = false;
						Tracer.TraceError("HyperVManager.AddFeatureSettings failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Sends the whole serialized feature back to the service. No target path is passed, so the
		/// serialized object itself identifies what changes, and it should come from an existing
		/// association (isNewInstance false).
		/// </summary>
		bool ModifyFeatureSettings(ManagementObject managementService, ManagementObject featureSettings, ref string error)
		{
			if (managementService == null)
			{
				return false;
			}
			bool result = false;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(modifyFeatureSettingsMethod))
			{
				parameters[featureSettingsParam] = new string[] { featureSettings.GetText(TextFormat.CimDtd20) };
				ManagementBaseObject outParams = managementService.InvokeMethod(modifyFeatureSettingsMethod, parameters, null);
				using (outParams)
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						result = JobCompleted(outParams, ref error);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						result = true;
					}
					else
					{
						result = false;
						Tracer.TraceError("HyperVManager.ModifyFeatureSettings failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Unlike add and modify, removal passes the object's WMI path instead of its text, so
		/// featureSettings must be a live instance that has a path.
		/// </summary>
		bool DeleteFeatureSettings(ManagementObject managementService, ManagementObject featureSettings, ref string error)
		{
			if (managementService == null)
			{
				return false;
			}

			bool result = false;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(removeFeatureSettingsMethod))
			{
				parameters[featureSettingsParam] = new string[] { featureSettings.Path.Path };
				ManagementBaseObject outParams = managementService.InvokeMethod(removeFeatureSettingsMethod, parameters, null);
				using (outParams)
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						result = JobCompleted(outParams, ref error);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						result = true;
					}
					else
					{
						result = false;
						Tracer.TraceError("HyperVManager.DeleteFeatureSettings failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Returns the path of the first synthetic diskette drive setting whose InstanceID starts
		/// with "Microsoft:" followed by systemName, or null. For example, systemName "VM1" becomes
		/// the pattern LIKE 'Microsoft:VM1%'.
		/// </summary>
		string FindDisketteDrivePath(string systemName)
		{
			if (string.IsNullOrEmpty(systemName))
			{
				return null;
			}
			string result = null;
			ObjectQuery settingDataQuery =
				new ObjectQuery(string.Format("SELECT * FROM MsVM_ResourceAllocationSettingData WHERE instanceId Like 'Microsoft:{0}%' AND resourceSubtype = 'Microsoft Synthetic Diskette Drive'", EscapeWqlString(systemName)));
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, settingDataQuery))
			{
				foreach (ManagementObject diskette in searcher.Get())
				{
					result = diskette.Path.Path;
					// Only the path string leaves the method, so the object is disposed here
					// before the loop stops.
					diskette.Dispose();
					break;
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the serialized settings to the virtual machine at vmPath and returns the
		/// NewResources output array on success. It returns null on failure, or on a missing
		/// service, path or settings.
		/// </summary>
		string[] AddVirtualResource(ManagementObject managementService, string vmPath, string[] settings, ref string errors)
		{
			if (managementService == null || string.IsNullOrEmpty(vmPath) || settings == null || settings.Length == 0)
			{
				return null;
			}
			bool succeeded;
			string[] result = null;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(addVirtualSystemResourcesMethod))
			{
				parameters["TargetSystem"] = vmPath;
				// These parameter names are literal strings, while AddResourceSettings uses named
				// constants; WMI matches parameter names without regard to case.
				parameters["ResourcesettingData"] = settings;
				ManagementBaseObject outParams = managementService.InvokeMethod(addVirtualSystemResourcesMethod, parameters, null);

				using (outParams)
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.AddVirtualResource failed, error code {0}", outParams[returnValueParam]);
					}
					if (succeeded)
					{
						// NewResources is read only after a success, so a failed job never yields
						// a partial array.
						result = (string[])outParams["NewResources"];
					}
				}
			}
			return result;
		}

		/// <summary>
		/// Adds the serialized settings to the configuration at vmPath and returns the path of one
		/// created setting, reporting success through succeeded. The early null return leaves
		/// succeeded unchanged, which is why both callers here set it to false first.
		/// </summary>
		string AddResourceSettings(ManagementObject managementService, string vmPath, string[] settings, string settingsClassName, ref bool succeeded, ref string errors)
		{
			if (managementService == null || string.IsNullOrEmpty(vmPath) || settings == null || settings.Length == 0)
			{
				return null;
			}
			// From here on every path sets succeeded explicitly, so a caller's earlier value
			// cannot leak through.
			succeeded = false;
			string result = null;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(addResourceSettingsMethod))
			{
				parameters[affectedConfigurationParam] = vmPath;
				parameters[resourceSettingsParam] = settings;
				using (ManagementBaseObject outParams = managementService.InvokeMethod(addResourceSettingsMethod, parameters, null))
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.AddResourceSettings failed, error code {0}", outParams[returnValueParam]);
					}

					if (succeeded)
					{
						// When the output lists resulting settings, only the first entry is
						// returned, even if several settings were passed in.
						string[] newSettings = outParams.GetPropertyValue<string[]>("ResultingResourceSettings");
						if (newSettings != null && newSettings.Length > 0) 
						{
							result = newSettings[0];
						}
						else
						{
							// try to find the resource
							if (!string.IsNullOrEmpty(settingsClassName))
							{
							    // When no resulting settings are listed, the method follows the
							    // Job reference to objects of settingsClassName.
							    // CreateEthernetPortResourceAllocationSettings passes the
							    // allocation object's class name for this. Without a class name or
							    // a job path, the result stays null even though succeeded is true.
							    string jobPath = outParams.GetPropertyValue<string>("Job");
                                   
								if (!string.IsNullOrEmpty(jobPath))
								{
									using (ManagementObject job = new ManagementObject(jobPath))
									{
										using (ManagementObjectCollection associatedSettings = job.GetRelated(settingsClassName))
										{
											foreach (ManagementObject setting in associatedSettings)
											{
												using (setting)
												{
													result = setting.Path.Path;
													// The path is copied before the using block disposes
													// the setting, and break stops after the first
													// related object.
													break;
												}
											}
										}
									}
								}
							}
						}
					}
				}
			}
			return result;
		}


		/// <summary>
		/// Updates existing resource settings sent as serialized text. No target system is passed,
		/// so each embedded instance identifies what it changes. A null or empty array returns
		/// false without calling the service.
		/// </summary>
		bool ModifyResourceSettings(ManagementObject managementService, string[] settings, ref string errors)
		{
			if (managementService == null || settings == null || settings.Length == 0)
			{
				return false;
			}
			bool succeeded = false;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(modifyResourceSettingsMethod))
			{
				parameters[resourceSettingsParam] = settings;
				using (ManagementBaseObject outParams = managementService.InvokeMethod(modifyResourceSettingsMethod, parameters, null))
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.ModifyResourceSettings failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return succeeded;
		}

		/// <summary>
		/// Only the service and vmPath are required; settings is passed to the service as given.
		/// </summary>
		bool ModifySystemResources(ManagementObject managementService, string vmPath, string[] settings, ref string errors)
		{
			if (managementService == null || string.IsNullOrEmpty(vmPath))
			{
				return false;
			}
			bool succeeded;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(modifyVirtualSystemResourcesMethod))
			{
				parameters["ComputerSystem"] = vmPath;
				parameters["ResourcesettingData"] = settings;
				using (ManagementBaseObject outParams = managementService.InvokeMethod(modifyVirtualSystemResourcesMethod, parameters, null))
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.ModifySystemResources failed, error code {0}", outParams[returnValueParam]);
					}
				}

			}
			return succeeded;
		}

		bool RemoveVirtualResources(ManagementObject managementService, string vmPath, string resourceSettingsPath, ref string errors)
		{
			if (managementService == null || string.IsNullOrEmpty(vmPath) || string.IsNullOrEmpty(resourceSettingsPath))
			{
				return false;
			}
			bool succeeded;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(removeVirtualSystemResourcesMethod))
			{
				parameters["TargetSystem"] = vmPath;
				parameters["ResourcesettingData"] = new string[] { resourceSettingsPath
};
				ManagementBaseObject outParams = managementService.InvokeMethod(removeVirtualSystemResourcesMethod, parameters, null);
				using (outParams)
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.RemoveVirtualResources failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return succeeded;
		}

		bool ModifySystemSettings(ManagementObject managementService, ManagementObject definedSystem, string settings, ref string errors)
		{
			if (managementService == null || definedSystem == null)
			{
				return false;
			}

			bool succeeded;
			using (ManagementBaseObject parameters = managementService.GetMethodParameters(modifyVirtualSystemMethod))
			{
				// ComputerSystem receives the ManagementObject itself rather than a path string,
				// while SystemSettingData receives the caller's settings text.
				parameters["ComputerSystem"] = definedSystem;
				parameters["SystemSettingData"] = settings;
				using (ManagementBaseObject outParams = managementService.InvokeMethod(modifyVirtualSystemMethod, parameters, null))
				{
					if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
					{
						succeeded = JobCompleted(outParams, ref errors);
					}
					else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
					{
						succeeded = true;
					}
					else
					{
						succeeded = false;
						Tracer.TraceError("HyperVManager.ModifySystemSettings failed, error code {0}", outParams[returnValueParam]);
					}
				}
			}
			return succeeded;
		}

		/// <summary>
		/// Fetches its own Msvm_VirtualSystemManagementService from Scope on each call and disposes
		/// it afterwards, so callers pass only the modified settings object. That object is
		/// serialized whole.
		/// </summary>
		bool ModifySystemSettingsV3(ManagementObject systemSettings, ref string errors)
		{
			if (systemSettings == null)
			{
				return false;
			}
			bool succeeded;
			using (ManagementObject managementService = GetManagementService("Msvm_VirtualSystemManagementService", Scope))
			{
				using (ManagementBaseObject parameters = managementService.GetMethodParameters(modifySystemSettingsMethod))
				{
					parameters["SystemSettings"] = systemSettings.GetText(TextFormat.CimDtd20);
					using (ManagementBaseObject outParams = managementService.InvokeMethod(modifySystemSettingsMethod, parameters, null))
					{
						if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Started)
						{
							succeeded = JobCompleted(outParams, ref errors);
						}
						else if ((ReturnCode)outParams[returnValueParam] == ReturnCode.Completed)
						{
							succeeded = true;
						}
						else
						{
							succeeded = false;
							Tracer.TraceError("HyperVManager.ModifySystemSettingsV3 failed, error code {0}", outParams[returnValueParam]);
						}
					}
				}
			}
			return succeeded;
		}

		/// <summary>
		/// Creates a dynamic or a fixed disk at context.Path, with context.MaxSize as the maximum
		/// internal size. A missing path or any other disk type is traced and returns false before
		/// the service is called.
		/// </summary>
		bool CreateDynamicOrFixedVHD(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null || string.IsNullOrEmpty(context.Path))
			{
				Tracer.TraceError("HyperVManager.CreateDynamicOrFixedVHD: Invalid parameters.");
				return false;
			}
			if (context.Type != VirtualDiskType.Dynamic && context.Type != VirtualDiskType.Fixed)
			{
				Tracer.TraceError("HyperVManager.CreateDynamicOrFixedVHD: Invalid disk type {0}", context.Type);
				return false;
			}

			// there is one API for fixed disk and one for dynamic, so pick the matching one
			bool result = false;
			// The type picks between two service methods; the other checks above guarantee that
			// only these two types reach this line.
			string apiName = context.Type == VirtualDiskType.Dynamic ? createDynamicVirtualHardDiskMethod : createFixedVirtualHardDiskMethod;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(apiName))
			{
				parameters["Path"] = context.Path;
				parameters["MaxInternalSize"] = context.MaxSize;
				ManagementBaseObject outParams = imageService.InvokeMethod(apiName, parameters, null);
				using (outParams)
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// Creates a differencing disk at context.Path whose parent is context.Source, which must
		/// be a non-empty string. A PhysicalDiskDrive source, for example, fails the string test
		/// and returns false.
		/// </summary>
		bool CreateDifferencingVHD(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null || !(context.Source is string) || string.IsNullOrEmpty (context.Source as string))
			{
				Tracer.TraceError("HyperVManager.CreateDifferencingVHD: Invalid parameters.");
				return false;
			}

			if (context.Type != VirtualDiskType.Differencing)
			{
				Tracer.TraceError("HyperVManager.CreateDifferencingVHD: Invalid disk type {0}", context.Type);
				return false;
			}
			bool result = false;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(createDifferencingVirtualHardDiskMethod))
			{
				parameters["Path"] = context.Path;
				parameters["ParentPath"] = context.Source;
				ManagementBaseObject outParams = imageService.InvokeMethod(createDifferencingVirtualHardDiskMethod, parameters, null);
				using (outParams)
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// The whole disk description is built from the context by GetVirtualDiskSettingsData, so
		/// this method checks only the service and the context itself.
		/// </summary>
		bool CreateVHD(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null)
			{
				Tracer.TraceError("HyperVManager.CreateDifferencingVHD: Invalid parameters.");
				return false;
			}

			bool result = false;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(createVirtualHardDiskMethod))
			{
				parameters["VirtualDiskSettingData"] = GetVirtualDiskSettingsData(context);
				using (ManagementBaseObject outParams = imageService.InvokeMethod(createVirtualHardDiskMethod, parameters, null))
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// Creates a floppy image at context.Path. The type must be Floppy, and no size or source
		/// is sent.
		/// </summary>
		bool CreateVirtualFloppyDisk(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null || string.IsNullOrEmpty(context.Path))
			{
				Tracer.TraceError("HyperVManager.CreateVirtualFloppyDisk: Invalid parameters.");
				return false;
			}
			if (context.Type != VirtualDiskType.Floppy)
			{
				Tracer.TraceError("HyperVManager.CreateVirtualFloppyDisk: Invalid disk type {0}", context.Type);
				return false;
			}
			bool result = false;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(createVirtualFloppyDiskMethod))
			{
				parameters["Path"] = context.Path;
				ManagementBaseObject outParams = imageService.InvokeMethod(createVirtualFloppyDiskMethod, parameters, null);
				using (outParams)
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// Converts a physical disk into a virtual disk at context.Path. context.Source must be a
		/// PhysicalDiskDrive, and other sources return false without a trace.
		/// </summary>
		bool CreateVHDFromPhysicalDisk(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null)
			{
				return false;
			}
			PhysicalDiskDrive physicalDisk = context.Source as PhysicalDiskDrive;
			if (physicalDisk == null)
			{
				return false;
			}
			bool result = false;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(convertVirtualHardDiskMethod))
			{
				// The drive's Id serves as the source path, and the disk type is sent as its
				// numeric ushort value.
				parameters["SourcePath"] = physicalDisk.Id;
				parameters["DestinationPath"] = context.Path;
				parameters["Type"] = (ushort)context.Type;
				using (ManagementBaseObject outParams = imageService.InvokeMethod(convertVirtualHardDiskMethod, parameters, null))
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// Uses the same source rule as CreateVHDFromPhysicalDisk, but the destination and type
		/// travel inside the settings text built by GetVirtualDiskSettingsData.
		/// </summary>
		bool CreateVHDFromPhysicalDiskV3(ManagementObject imageService, VirtualDiskOperationContext context)
		{
			if (imageService == null || context == null)
			{
				return false;
			}
			PhysicalDiskDrive physicalDisk = context.Source as PhysicalDiskDrive;
			if (physicalDisk == null)
			{
				return false;
			}
			bool result = false;
			using (ManagementBaseObject parameters = imageService.GetMethodParameters(convertVirtualHardDiskMethod))
			{
				parameters["SourcePath"] = physicalDisk.Id;
				// This changes the caller's context: MaxSize is 0 in the settings text and stays 0
				// after the method returns.
				context.MaxSize = 0;
				parameters["VirtualDiskSettingData"] = GetVirtualDiskSettingsData(context);

				using (ManagementBaseObject outParams = imageService.InvokeMethod(convertVirtualHardDiskMethod, parameters, null))
				{
					result = ProcessVirtualDiskJob(outParams, context);
				}
			}
			return result;
		}

		/// <summary>
		/// Chooses the format from the file extension only. For example, "disk.VHDX" gives VHDX
		/// because the comparison ignores case, while "disk.vhd" or a name without an extension
		/// gives VHD. A null context or path gives Invalid.
		/// </summary>
		static VirtualDiskFormat InferVHDFormat(VirtualDiskOperationContext context)
		{
			if (context == null || context.Path == null)
			{
				return VirtualDiskFormat.Invalid;
			}
			if (context.Path.EndsWith(".vhdx", StringComparison.OrdinalIgnoreCase))
			{
				return VirtualDiskFormat.VHDX;
			}
			return VirtualDiskFormat.VHD;
		}

		/// <summary>
		/// Reads only EnabledState of the Msvm_ComputerSystem with the given Name and maps it to a
		/// GuestState. An empty name, or no matching system, gives None.
		/// </summary>
		GuestState GetCurrentInstanceState(string instanceName)
		{
			if (string.IsNullOrEmpty(instanceName))
			{
				return GuestState.None;
			}
			ObjectQuery vmQuery = new ObjectQuery(string.Format("SELECT EnabledState FROM Msvm_ComputerSystem WHERE Name='{0}'", EscapeWqlString(instanceName)));
			GuestState result = GuestState.None;
			using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(Scope, vmQuery))
			{
				foreach (ManagementObject vm in searcher.Get())
				{
					using (vm)
					{
						// get its state
						ushort state = (ushort)vm["EnabledState"];
						// When IsHyperV3 holds, the raw code is translated by
						// ConvertToLegacyState; otherwise the numeric value is reused as a
						// GuestState unchanged.
						if (IsHyperV3())
						{
							result = ConvertToLegacyState(state);
						}
						else
						{
							result = (GuestState)state;
						}
						break;
					}
				}
			}
			return result;
		}
	}
}
