/*
 * Provides an editing panel for one virtual switch's name, notes, connection type, external
 * adapter, host sharing, VLAN ID and SR-IOV setting, and writes each edit straight back into the
 * bound VirtualNetwork object. BindToDataCore loads the switch into the controls with the
 * trackChanges gate closed. After that, the control change handlers push edits through
 * UpdateBindingInfoAndPorts, UpdateBindingInfo or direct property setters. AdjustButtons runs
 * after almost every change to recompute which controls are enabled and to clear options that no
 * longer apply. A StatusChanged subscription on the switch reports changes to existing ports back
 * to the NetworkManager as view modifications.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using LanreNo.Commander.AssemblyResources;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
	/// <summary>
	/// Every handler and update path reaches the switch through the VirtualNetwork property, so
	/// while nothing is bound they all return without acting.
	/// </summary>
	internal  	class VirtualNetworkView : NetworkManagerView
	{
		/// <summary>
		/// Holds the bound item, taken from NetworkManagerItem with an as-cast, so a different item
		/// type leaves this null and the view inert.
		/// </summary>
		private VirtualNetworkItem item;
		/// <summary>
		/// Serves as the combo box's data source, so combo index i is the adapter at index i here;
		/// it is refetched on each bind.
		/// </summary>
		private ReadOnlyCollection<SwitchEthernetPort> externalPorts;
		private	bool adjustingButtons;
		private bool	isDisposed;
		/// <summary>
		/// Closed during construction and binding so that filling the controls does not write the
		/// same values back into the switch.
		/// </summary>
		private bool	trackChanges;
		/// <summary>
		/// Keeps the layout shift from being applied again when Rebind runs InitializeNetworkData a
		/// second time.
		/// </summary>
		private bool layoutAdjusted;
		/// <summary>
		/// Captured from the manager during binding; IsHyperV3 compares against it.
		/// </summary>
		private PlatformVersionInfo version;

		/// <summary>
		/// Builds the controls, shows the header image and opens the change gate before any switch
		/// is bound.
		/// </summary>
		public VirtualNetworkView()
		{
			InitializeComponent();

			// Takes the image from the assembly resources and makes the bitmap's default
			// transparent color see-through before showing it.
			var	bitmap	= Resource.VNetworkManager;
			bitmap.MakeTransparent();
			pbImage.Image	= bitmap;

			// Runs before trackChanges is set, so OnVLANIDChanged ignores it.
			nupVLANID.Value	= 2;

      trackChanges    = true;

      // With no switch bound yet, Ports and Extensions start disabled.
      AdjustButtons();
		}

		/// <summary>
		/// Cleans up in this order: detach the status handler, dispose owned components, let the
		/// base class clean up, then record that disposal is done.
		/// </summary>
		protected override void Dispose(bool disposing)
		{
			// Makes a repeated Dispose call a no-op.
			if (isDisposed)
      {
				return; 
			} 

			if (disposing)
			{
				if (VirtualNetwork != null)
				{
					// Detaches from the switch so it no longer holds this view through the
					// handler.
					VirtualNetwork.StatusChanged	-= OnStatusChanged;
				}

				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);

			isDisposed	= true;
		}

		/// <summary>
		/// Also called from Rebind. If the switch, the manager or its inner Manager is missing, it
		/// returns before touching the gate, so trackChanges keeps its current value.
		/// </summary>
		protected override void BindToDataCore()
		{
			item	= NetworkManagerItem as VirtualNetworkItem;

			if ((VirtualNetwork == null) ||
				  (NetworkManager == null) ||
					(NetworkManager.Manager == null))
      {
				return; 
			}

			// Filling the controls fires their change handlers. With tracking off, those handlers
			// do not write the values back into the switch.
			trackChanges				= false;

			Control	cover	= null;
			
			try
			{
				// Shows the manager's busy cover while the switch data loads; the finally block
				// hides it even when loading throws.
				cover	= NetworkManager.ShowBackgroundMessage();

				InitializeNetworkData();

				// Subscribes only after the controls are filled, so status events raised during
				// loading never reach the handler.
				VirtualNetwork.StatusChanged	+= OnStatusChanged;
			}
			finally
			{
				if (cover != null)
				{
					NetworkManager.HideBackgroundMessage(cover);
				}
			}

      // Runs while the gate is still closed, so any checkbox it clears here does not write back to
      // the switch.
      AdjustButtons();

			trackChanges						= true;
		}

		/// <summary>
		/// Returns null whenever no VirtualNetworkItem is bound.
		/// </summary>
		private	VirtualNetwork	VirtualNetwork
		{
			get
			{
				return	(item != null) ? item.VirtualNetwork : null;
			}
		}

		/// <summary>
		/// True from platform version 6.2 upward. A 6.3 host gives true and 6.1 gives false.
		/// </summary>
		private	bool	IsHyperV3
		{
			get
			{
				// CompareTo of 6.2 against the host version is at most zero exactly when the host
				// is 6.2 or newer.
				return	(new PlatformVersionInfo(6, 2).CompareTo(version) <= 0);
			}
		}

		private void InitializeNetworkData()
		{
			// Read first because IsHyperV3, used two lines below, depends on it.
			version	= NetworkManager.Manager.VersionInfo;

			txtName.Text	= item.Name;
			txtDescription.Text				= item.GetNotes();
			// Notes can be edited only from 6.2 on.
			txtDescription.ReadOnly			= !IsHyperV3;

			// Rebinding the combo can raise SelectedIndexChanged, which is ignored here because
			// the gate is closed.
			externalPorts	= NetworkManager.Manager.GetExternalEthernetPortAdapters();
			
			cbxExternalInterfaces.DisplayMember	= "Name";
			cbxExternalInterfaces.DataSource		= externalPorts;

			var	bindingInfo	= VirtualNetwork.GetBindingInfo();

			// Returning here also skips AdjustLayout, so the controls stay where they are.
			if (bindingInfo == null)
      {
				return;
			}

			switch (bindingInfo.ConnectionType)
			{
				case VPortConnectionType.External:
          rbutExternal.Checked  = true;
					cbxAllowHostAccess.Checked	= bindingInfo.AllowHostConnection;

					// Selects the first adapter that matches the bound interface; if none matches,
					// the combo keeps whatever selection data binding left.
					for (int	i = 0; i < externalPorts.Count; ++i)
					{
						if (externalPorts[i].IsSameInterface(bindingInfo.ExternalInterface))
						{
							cbxExternalInterfaces.SelectedIndex	= i;
							break;
						}
					}

					cbxEnableSRIOV.Checked		= VirtualNetwork.IOVPreferred;

					// While SR-IOV is preferred on an initialized switch, the connection type
					// cannot leave External.
					if (VirtualNetwork.IOVPreferred &&
						  ((VirtualNetwork.Status & DeviceStatus.Existing) == DeviceStatus.Existing))
					{
						rbutInternal.Enabled	= false;
						rbutPrivate.Enabled		= false;
					}

					break;

				case VPortConnectionType.Internal:
          rbutInternal.Checked  = true;
					break;

				// Any unknown type is shown as Private.
				default:
				case VPortConnectionType.None:
          rbutPrivate.Checked   = true;
					break;
			}

			// The spinner accepts 1 to 4094, so 0 means no VLAN and is never written into it.
			if (bindingInfo.VlanId > 0)
			{
				// Checking the box before setting the value puts both VLAN controls in their saved
				// state together.
				cbxVLAN.Checked	= true;
				nupVLANID.Value	= bindingInfo.VlanId;
			}
			else
			{
				cbxVLAN.Checked	= false;
			}

			AdjustLayout();
		}

		/// <summary>
		/// Runs once per view. Before 6.2 it hides SR-IOV and Extensions and shifts every control
		/// below the SR-IOV checkbox up by its height. At design size that is 22, so the VLAN
		/// header moves from 337 to 315.
		/// </summary>
		private void AdjustLayout()
		{
			if (layoutAdjusted)
			{
				return;
			}

			layoutAdjusted	= true;

			if (!IsHyperV3)
			{
				butExtensions.Visible		= false;
				cbxEnableSRIOV.Visible	= false;

				// The query runs lazily inside the foreach. The SR-IOV checkbox is not moved
				// itself, so its Bottom (232 + 22 = 254 at design size) stays fixed while the loop
				// runs. For example, rbutInternal at 267 moves to 245.
				var	controls	= from control in Controls.Cast<Control>()
													where (control.Top > cbxEnableSRIOV.Bottom)
													select control;

				// Suspends layout so the moves are applied as one batch.
				SuspendLayout();

				foreach (var	control in controls)
				{
					control.Top	-= cbxEnableSRIOV.Height;
				}

				ResumeLayout();
			}
		}

		/// <summary>
		/// Unsubscribes first because BindToDataCore subscribes again, which would otherwise
		/// deliver every status change twice.
		/// </summary>
		private void Rebind()
		{
			// VirtualNetwork is not null-checked here; the only caller, OnPorts, has already
			// checked it.
			VirtualNetwork.StatusChanged	-= OnStatusChanged;

			BindToDataCore();

      // Repeats the enable pass now that the gate is open again, and also covers the case where
      // BindToDataCore returned early.
      AdjustButtons();
		}

		/// <summary>
		/// Describes each host-facing port as a SwitchEthernetPort, taking the name and path from
		/// the port's connection end point. Ports still flagged Added are skipped.
		/// </summary>
		private SwitchEthernetPort[] GetInternalInterfaces()
		{
			if ((VirtualNetwork == null) ||
				  (VirtualNetwork.Ports == null))
      {
				return null; 
			}

			var	internalInterfaces	= (from port in VirtualNetwork.Ports
																where (port.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																			 port.ConnectionType == VPortConnectionType.Internal
															select	new SwitchEthernetPort()
																	{
																		Name							= port.ConnectionEndPoint,
																		Path							= port.ConnectionEndPointPath,
																		SwitchPortPath		= port.Path,
																		Id								= port.Id,
																		Value							= port.Value
																	}).ToArray();

			// ToArray never yields null, so in practice this turns an empty result into null for
			// the binding.
			return	((internalInterfaces != null) && (internalInterfaces.Length > 0)) ?
				internalInterfaces : null;
		}

		/// <summary>
		/// Keeps the host ports in step with the chosen connection type. Internal removes external
		/// ports, External without host sharing removes host ports, and Private removes both.
		/// Internal, or External with sharing, adds one host port named after the switch when none
		/// exists.
		/// </summary>
		private void UpdateBindingInfoAndPorts()
		{
			// Every port query skips ports flagged Added. For example, moving from External with
			// sharing to Private removes the existing External and Internal ports, adds nothing,
			// and then writes a None binding with no adapter.
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
      {
				return; 
			}

			var	connectionType			= GetConnectionType();
			var	allowHostAccess			= cbxAllowHostAccess.Checked;

			VirtualSwitchPort[]		portsToRemove	= null;
			VirtualSwitchPort[]		portsToAdd		= null;

			if (connectionType == VPortConnectionType.Internal)
			{
				portsToRemove	=
					VirtualNetwork.Ports.Where(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																					 p.ConnectionType == VPortConnectionType.External).ToArray();
			}
			else if ((connectionType	== VPortConnectionType.External) &&
				(!allowHostAccess))
			{
				portsToRemove	=
					VirtualNetwork.Ports.Where(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																					 p.ConnectionType == VPortConnectionType.Internal).ToArray();
			}
			else if (connectionType == VPortConnectionType.None)
			{
				portsToRemove	=
					VirtualNetwork.Ports.Where(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																					(p.ConnectionType == VPortConnectionType.External ||
																					 p.ConnectionType == VPortConnectionType.Internal)).ToArray();
			}

			if ((connectionType == VPortConnectionType.Internal) ||
				  ((connectionType == VPortConnectionType.External) && allowHostAccess))
			{
        // Adds a host port only when there is no existing one, so repeated toggles never create a
        // second port.
        if (!VirtualNetwork.Ports.Any(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																					 p.ConnectionType == VPortConnectionType.Internal))
        {
					portsToAdd	= new VirtualSwitchPort[]
					{
						VirtualNetwork.CreateHostPort(VirtualNetwork.Name)
					};
				} 
			}

			var	newExternalInterface	= GetExternalInterface();

			if (connectionType == VPortConnectionType.External)
			{
				var	oldExternalInterface	= VirtualNetwork.GetBindingInfo().ExternalInterface;

				// A missing adapter on either side, or a name change (case ignored), also drops
				// the existing external ports so the switch rebinds to the new adapter.
				if ((newExternalInterface == null) ||
					  (oldExternalInterface == null) ||
						(!string.Equals(newExternalInterface.Name, oldExternalInterface.Name, StringComparison.OrdinalIgnoreCase)))
				{
					// No port can be listed twice, because on this branch the earlier list can
					// hold only Internal ports.
					var	temp	= (portsToRemove != null) ? new List<VirtualSwitchPort>(portsToRemove) :
						new List<VirtualSwitchPort>();

          temp.AddRange(VirtualNetwork.Ports.Where(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
                                                        p.ConnectionType == VPortConnectionType.External));

					portsToRemove	= temp.ToArray();
				}
			}
			
			// Removals run before additions.
			if (portsToRemove != null)
			{
				foreach (var p in portsToRemove)
				{
					VirtualNetwork.RemovePort(p);
				}
			}

			if (portsToAdd != null)
			{
				foreach (var p in portsToAdd)
				{
					VirtualNetwork.AddPort(p);
				}
			}

			var	internalAdapters	=
				VirtualNetwork.Ports.Any(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																		   p.ConnectionType == VPortConnectionType.Internal);

			// Host sharing is taken from the ports that exist after the changes, not from the
			// checkbox.
			VirtualNetwork.UpdateBindInfo(new VirtualNetwork.VirtualNetworkBindingInfo(VirtualNetwork.Name,
				connectionType, (connectionType == VPortConnectionType.External) && internalAdapters,
				GetVlanId(),
				(connectionType == VPortConnectionType.External) ? newExternalInterface : null,
				GetInternalInterfaces()));

      // May clear checkboxes, whose handlers re-enter this method; the re-entry is harmless
      // because the gate is open and AdjustButtons guards itself.
      AdjustButtons();
		}

		/// <summary>
		/// Rewrites the binding without touching ports. Host sharing comes straight from the
		/// checkbox here.
		/// </summary>
		private void UpdateBindingInfo()
		{
			// Used by the VLAN handler, where the port set does not change.
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
			{
				return;
			}

			// Shares its connection-type and adapter rules with UpdateBindingInfoAndPorts, so both
			// paths write the same kind of binding.
			var	connectionType = GetConnectionType();

			VirtualNetwork.UpdateBindInfo(new VirtualNetwork.VirtualNetworkBindingInfo(
				VirtualNetwork.Name,
				connectionType,
				cbxAllowHostAccess.Checked,
				GetVlanId(),
				(connectionType == VPortConnectionType.External) ? GetExternalInterface() : null,
				GetInternalInterfaces()));
		}

		private	VPortConnectionType	GetConnectionType()
		{
			// Private is never read directly, and rbutPrivate has no handler; moving to Private is
			// seen through the other radio button's CheckedChanged when it clears.
			return	(rbutExternal.Checked) ? VPortConnectionType.External :
				(rbutInternal.Checked) ? VPortConnectionType.Internal :
				VPortConnectionType.None;
		}

		/// <summary>
		/// Returns 0 whenever the VLAN checkbox is disabled or unchecked. The cast cannot overflow
		/// because the spinner stays within 1 to 4094.
		/// </summary>
		private	ushort	GetVlanId()
		{
			// For example, a checked, enabled box with the spinner at 100 gives 100, while the
			// same box disabled gives 0.
			return	((cbxVLAN.Enabled) && (cbxVLAN.Checked)) ?
				(ushort)nupVLANID.Value : (ushort)0;
		}

		/// <summary>
		/// Returns null when nothing is selected or the data source is not the adapter list.
		/// </summary>
		private SwitchEthernetPort	GetExternalInterface()
		{
			// The count check guards against a selection index that is past the end of the current
			// list.
			int	i	= cbxExternalInterfaces.SelectedIndex;

			return	((i >= 0) &&
							 (cbxExternalInterfaces.DataSource is ReadOnlyCollection<SwitchEthernetPort>) &&
							 (((ReadOnlyCollection<SwitchEthernetPort>)cbxExternalInterfaces.DataSource).Count > i)) ?
				((ReadOnlyCollection<SwitchEthernetPort>)cbxExternalInterfaces.DataSource)[i] : null;
		}

		/// <summary>
		/// Setting Checked below raises CheckedChanged, which reaches UpdateBindingInfoAndPorts and
		/// then this method again. The flag stops that recursion, but the handlers still push their
		/// changes because trackChanges stays true.
		/// </summary>
		private void	AdjustButtons()
		{
			// Existing switches lock SR-IOV; only a switch that is unbound or still flagged Added
			// may change it, and then only for External.
			if (adjustingButtons)
      {
				return; 
			}

			adjustingButtons	= true;

			try
			{
				// Ports and Extensions need a switch that exists on the host, so both are off for
				// a switch still flagged Added.
				if ((VirtualNetwork == null) ||
					  ((VirtualNetwork.Status & DeviceStatus.Added) == DeviceStatus.Added))
				{
					butPorts.Enabled							= false;
					butExtensions.Enabled					= false;
					cbxEnableSRIOV.Enabled				= rbutExternal.Checked;
				}
				else
				{
					cbxEnableSRIOV.Enabled				= false;

					var	connectionType							= GetConnectionType();

					// For External, Ports is enabled only once an external port exists.
					butPorts.Enabled							= (connectionType != VPortConnectionType.External) ||
																					VirtualNetwork.Ports.Any(p =>
																					(p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																					p.ConnectionType == VPortConnectionType.External);
					butExtensions.Enabled					= IsHyperV3;
				}

        if (rbutExternal.Checked)
        {
					cbxExternalInterfaces.Enabled	= true;
					cbxAllowHostAccess.Enabled		= true;

					// A host VLAN is offered only while the host shares the adapter. Losing
					// sharing clears it.
					cbxVLAN.Enabled	= cbxAllowHostAccess.Checked;

					// Clearing the box raises OnVLANIDChanged, which writes a VLAN ID of 0 into
					// the binding.
					if (!cbxVLAN.Enabled)
					{
						cbxVLAN.Checked					= false;
					}

					nupVLANID.Enabled				= cbxVLAN.Checked;
				}
				else
				{
					// Internal keeps the VLAN option. Private clears it, and any non-external type
					// also clears SR-IOV and host sharing.
					cbxVLAN.Enabled					= rbutInternal.Checked;

					if (!rbutInternal.Checked)
					{
						cbxVLAN.Checked				= false;
					}

					nupVLANID.Enabled				= cbxVLAN.Checked;
					// Clearing these raises OnSRIOVChanged and OnDefinitionChanged, so the switch
					// loses SR-IOV and its host ports are reconciled.
					cbxEnableSRIOV.Checked			= false;
					cbxExternalInterfaces.Enabled	= false;
					cbxAllowHostAccess.Checked		= false;
					cbxAllowHostAccess.Enabled		= false;
				}
      }
      finally
      {
        adjustingButtons  = false;
      }
    }

		/// <summary>
		/// Runs on every keystroke, so the switch name, which also names new host ports and the
		/// binding, follows the text box live.
		/// </summary>
		private void OnNameChanged(object sender, EventArgs e)
		{
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
      {
				return;
			}

			VirtualNetwork.Name		= txtName.Text;
		}

		private void OnDescriptionChanged(object sender, EventArgs e)
		{
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
      {
				return;
			}

			// Editing is possible only when the box is not read-only, which InitializeNetworkData
			// allows from 6.2 on.
			VirtualNetwork.Notes	= txtDescription.Text;
		}

		/// <summary>
		/// An adapter change can drop the existing external ports, so it takes the full
		/// reconciliation path.
		/// </summary>
		private void OnExternalInterfaceNameChanged(object sender, EventArgs e)
		{
			UpdateBindingInfoAndPorts();
		}

		private void OnVLANIDChanged(object sender, EventArgs e)
		{
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
      {
				return;
			}

			// Marks the initialized host ports for update so they pick up the new VLAN. Both the
			// checkbox and the spinner raise this handler.
			var	ports	= VirtualNetwork.Ports.Where(p =>
				(p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
				((p.Status & DeviceStatus.Existing) == DeviceStatus.Existing) &&
				p.ConnectionType == VPortConnectionType.Internal).ToArray();

			foreach (var p in ports)
			{
				p.Status			|= DeviceStatus.Modified;
			}

			UpdateBindingInfo();

      AdjustButtons();
		}

		/// <summary>
		/// Shared by the External and Internal radio buttons and the host-sharing checkbox.
		/// </summary>
		private void OnDefinitionChanged(object sender, EventArgs e)
		{
			UpdateBindingInfoAndPorts();
		}

    /// <summary>
    /// Lets the user edit the switch's ports in a modal dialog, then realigns the binding with the
    /// resulting port set.
    /// </summary>
    private void OnPorts(object sender, EventArgs e)
    {
			if ((VirtualNetwork == null) || (NetworkManager == null))
      {
				return; 
			}

			var	dlg	= new VirtualNetworkPortsDlg()
			{
				UIService				= NetworkManager.UIService,
				VirtualNetwork	= VirtualNetwork
			};
			dlg.StartPosition	= FormStartPosition.CenterParent;

			// Cancelling the dialog leaves the binding and controls unchanged.
			if (dlg.ShowDialog(this) == DialogResult.OK)
      {
				// If the dialog added or removed ports, the type is derived again. Internal with
				// no host port left becomes Private, and Private that gained one becomes Internal.
				// External stays External, with sharing only while a host port exists. The VLAN ID
				// is kept from the old binding.
				var	oldBindInfo	= VirtualNetwork.GetBindingInfo();

        // Ports that are only flagged Modified do not trigger a rebuild; only additions or
        // deletions do.
        var hasModifiedPorts  = VirtualNetwork.Ports.Any(p =>
                                  (p.Status & DeviceStatus.Deleted) == DeviceStatus.Deleted ||
                                  (p.Status & DeviceStatus.Added) == DeviceStatus.Added);

        if (hasModifiedPorts)
        {
					var	hasInternalAdapters	=
						VirtualNetwork.Ports.Any(p => (p.Status & DeviceStatus.Added) != DeviceStatus.Added &&
																				 p.ConnectionType == VPortConnectionType.Internal);
					var	type	= oldBindInfo.ConnectionType;

					if ((type == VPortConnectionType.Internal) && (!hasInternalAdapters))
					{
						type	= VPortConnectionType.None;
					}
					else if (type == VPortConnectionType.None)
					{
						if (hasInternalAdapters)
						{
							type	= VPortConnectionType.Internal;
						}
					}

					// Reads the adapter from the combo and the host ports from the current port
					// list, not from the old binding.
					var	newBindInfo	= new VirtualNetwork.VirtualNetworkBindingInfo(
						VirtualNetwork.Name,
						type,
						(type == VPortConnectionType.External) && hasInternalAdapters,
						oldBindInfo.VlanId,
						(type == VPortConnectionType.External) ? GetExternalInterface() : null,
						GetInternalInterfaces());

					VirtualNetwork.UpdateBindInfo(newBindInfo);

					// Reloads the controls from the updated binding.
					Rebind();
				}
			}
    }

		/// <summary>
		/// The dialog result is not inspected and the view is not rebound afterwards.
		/// </summary>
		private void OnExtensions(object sender, EventArgs e)
		{
			if (VirtualNetwork == null)
      {
				return;
			}

			var	dlg	= new VirtualNetworkExtensionsDlg()
			{
				VirtualNetwork	= VirtualNetwork
			};
			dlg.StartPosition	= FormStartPosition.CenterParent;

			dlg.ShowDialog(this);
		}

		/// <summary>
		/// Raised by the bound switch and only while the gate is open, so events during binding are
		/// dropped.
		/// </summary>
		private void OnStatusChanged(object sender, StatusChangedEventArgs e)
		{
			if (!trackChanges)
      {
				return;
			} 

			if (e == null)
			{
				return;
			}

			if (NetworkManager == null)
      {
				return;
			}

			// Only a status change on an initialized port that is not newly added marks the view
			// modified.
			if ((((e.NewStatus & DeviceStatus.Existing) == DeviceStatus.Existing) &&
					 ((e.NewStatus & DeviceStatus.Added) != DeviceStatus.Added)))
      {
				NetworkManager.OnViewModified(this);
			}
		}

		/// <summary>
		/// Removes the whole switch through the manager, with no confirmation prompt in this view.
		/// </summary>
		private void OnRemove(object sender, EventArgs e)
		{
			if ((VirtualNetwork == null) ||
				  (NetworkManager == null) ||
					(NetworkManager.VirtualNetworkManager == null) ||
					(NetworkManager.UIService == null))
      {
				return; 
			}

			// A switch the manager refuses to remove is reported and left in place.
			if (!NetworkManager.VirtualNetworkManager.CanRemoveVirtualNetwork(VirtualNetwork))
			{
				NetworkManager.UIService.ShowError(Resource.CanNotDeleteVirtualSwitchFromPool);
				return;
			}

			NetworkManager.VirtualNetworkManager.RemoveVirtualNetwork(VirtualNetwork);
		}

    /// <summary>
    /// Writes IOVPreferred straight to the switch without rebuilding the binding.
    /// </summary>
    private void OnSRIOVChanged(object sender, EventArgs e)
    {
			if (!trackChanges)
      {
				return;
			} 

			if (VirtualNetwork == null)
      {
				return;
			}

			VirtualNetwork.IOVPreferred	= cbxEnableSRIOV.Checked;
		}

		/// <summary>
		/// Creates and places every control and wires each handler, except that rbutPrivate has
		/// none; the spinner range of 1 to 4094 is set here.
		/// </summary>
		private void InitializeComponent()
		{
			lProperties				= new System.Windows.Forms.Label();
			pbImage					= new System.Windows.Forms.PictureBox();
			rbutExternal			= new System.Windows.Forms.RadioButton();
			rbutInternal			= new System.Windows.Forms.RadioButton();
			rbutPrivate				= new System.Windows.Forms.RadioButton();
			lName					= new System.Windows.Forms.Label();
			txtName					= new System.Windows.Forms.TextBox();
			txtDescription			= new System.Windows.Forms.TextBox();
			lDescription			= new System.Windows.Forms.Label();
			lConnectionType			= new System.Windows.Forms.Label();
			cbxExternalInterfaces	= new System.Windows.Forms.ComboBox();
			cbxAllowHostAccess		= new System.Windows.Forms.CheckBox();
			butPorts				= new System.Windows.Forms.Button();
			butRemove				= new System.Windows.Forms.Button();
			nupVLANID				= new System.Windows.Forms.NumericUpDown();
			lVLANID					= new System.Windows.Forms.Label();
			cbxVLAN					= new System.Windows.Forms.CheckBox();
			cbxEnableSRIOV			= new System.Windows.Forms.CheckBox();
			lVLANIDHeader			= new System.Windows.Forms.Label();
			butExtensions			= new System.Windows.Forms.Button();
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).BeginInit();
			((System.ComponentModel.ISupportInitialize)(this.nupVLANID)).BeginInit();
			this.SuspendLayout();
			// 
			// lProperties
			// 
			this.lProperties.AutoSize					= true;
			this.lProperties.FlatStyle					= System.Windows.Forms.FlatStyle.System;
			this.lProperties.Font						= new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lProperties.Location					= new System.Drawing.Point(44, 17);
			this.lProperties.Name						= "lProperties";
			this.lProperties.Size						= new System.Drawing.Size(198, 17);
			this.lProperties.TabIndex					= 0;
			this.lProperties.Text						= "Virtual Network Properties";
			// 
			// pbImage
			// 
			this.pbImage.Location						= new System.Drawing.Point(10, 15);
			this.pbImage.Margin							= new System.Windows.Forms.Padding(0);
			this.pbImage.Name							= "pbImage";
			this.pbImage.Size							= new System.Drawing.Size(20, 20);
			this.pbImage.SizeMode						= System.Windows.Forms.PictureBoxSizeMode.AutoSize;
			this.pbImage.TabIndex						= 5;
			this.pbImage.TabStop						= false;
			// 
			// rbutExternal
			// 
			this.rbutExternal.AutoSize					= true;
			this.rbutExternal.Location					= new System.Drawing.Point(14, 144);
			this.rbutExternal.Name						= "rbutExternal";
			this.rbutExternal.Size						= new System.Drawing.Size(80, 21);
			this.rbutExternal.TabIndex					= 6;
			this.rbutExternal.TabStop					= true;
			this.rbutExternal.Text						= "External";
			this.rbutExternal.UseVisualStyleBackColor	= true;
			rbutExternal.CheckedChanged				+= OnDefinitionChanged;
			// 
			// rbutInternal
			// 
			this.rbutInternal.AutoSize					= true;
			this.rbutInternal.Location					= new System.Drawing.Point(14, 267);
			this.rbutInternal.Name						= "rbutInternal";
			this.rbutInternal.Size						= new System.Drawing.Size(106, 21);
			this.rbutInternal.TabIndex					= 10;
			this.rbutInternal.TabStop					= true;
			this.rbutInternal.Text						= "Internal only";
			this.rbutInternal.UseVisualStyleBackColor	= true;
			rbutInternal.CheckedChanged				+= OnDefinitionChanged;
			// 
			// rbutPrivate
			// 
			this.rbutPrivate.AutoSize					= true;
			this.rbutPrivate.Location					= new System.Drawing.Point(14, 299);
			this.rbutPrivate.Name						= "rbutPrivate";
			this.rbutPrivate.Size						= new System.Drawing.Size(225, 21);
			this.rbutPrivate.TabIndex					= 11;
			this.rbutPrivate.TabStop					= true;
			this.rbutPrivate.Text						= "Private virtual machine network";
			this.rbutPrivate.UseVisualStyleBackColor	= true;
			// 
			// lName
			// 
			this.lName.AutoSize							= true;
			this.lName.FlatStyle						= System.Windows.Forms.FlatStyle.System;
			this.lName.Location							= new System.Drawing.Point(11, 50);
			this.lName.Name								= "lName";
			this.lName.Size								= new System.Drawing.Size(49, 17);
			this.lName.TabIndex							= 1;
			this.lName.Text								= "Name:";
			// 
			// txtName
			// 
			this.txtName.Anchor							= ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtName.Location						= new System.Drawing.Point(60, 47);
			this.txtName.Name							= "txtName";
			this.txtName.Size							= new System.Drawing.Size(382, 22);
			this.txtName.TabIndex						= 2;
			txtName.TextChanged						+= OnNameChanged;
			// 
			// txtDescription
			// 
			this.txtDescription.AcceptsReturn			= true;
			this.txtDescription.Anchor					= ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.txtDescription.Location				= new System.Drawing.Point(60, 75);
			this.txtDescription.Multiline				= true;
			this.txtDescription.Name					= "txtDescription";
			this.txtDescription.ReadOnly				= true;
			this.txtDescription.ScrollBars				= System.Windows.Forms.ScrollBars.Vertical;
			this.txtDescription.Size					= new System.Drawing.Size(382, 22);
			this.txtDescription.TabIndex				= 4;
			txtDescription.TextChanged				+= OnDescriptionChanged;
			// 
			// lDescription
			// 
			this.lDescription.AutoSize					= true;
			this.lDescription.FlatStyle					= System.Windows.Forms.FlatStyle.System;
			this.lDescription.Location					= new System.Drawing.Point(11, 78);
			this.lDescription.Name						= "lDescription";
			this.lDescription.Size						= new System.Drawing.Size(49, 17);
			this.lDescription.TabIndex					= 3;
			this.lDescription.Text						= "Notes:";
			// 
			// lConnectionType
			// 
			this.lConnectionType.AutoSize				= true;
			this.lConnectionType.FlatStyle				= System.Windows.Forms.FlatStyle.System;
			this.lConnectionType.Font					= new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lConnectionType.Location				= new System.Drawing.Point(7, 114);
			this.lConnectionType.Name					= "lConnectionType";
			this.lConnectionType.Size					= new System.Drawing.Size(130, 17);
			this.lConnectionType.TabIndex				= 5;
			this.lConnectionType.Text					= "Connection Type";
			// 
			// cbxExternalInterfaces
			// 
			this.cbxExternalInterfaces.Anchor			= ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
																							| System.Windows.Forms.AnchorStyles.Right)));
			this.cbxExternalInterfaces.DropDownStyle	= System.Windows.Forms.ComboBoxStyle.DropDownList;
			this.cbxExternalInterfaces.FlatStyle		= System.Windows.Forms.FlatStyle.System;
			this.cbxExternalInterfaces.FormattingEnabled	= true;
			this.cbxExternalInterfaces.Location		= new System.Drawing.Point(47, 172);
			this.cbxExternalInterfaces.Name			= "cbxExternalInterfaces";
			this.cbxExternalInterfaces.Size			= new System.Drawing.Size(395, 24);
			this.cbxExternalInterfaces.TabIndex		= 7;
			cbxExternalInterfaces.SelectedIndexChanged	+= OnExternalInterfaceNameChanged;
			// 
			// cbxAllowHostAccess
			// 
			this.cbxAllowHostAccess.AutoSize			= true;
			this.cbxAllowHostAccess.FlatStyle			= System.Windows.Forms.FlatStyle.System;
			this.cbxAllowHostAccess.Location			= new System.Drawing.Point(47, 203);
			this.cbxAllowHostAccess.Name				= "cbxAllowHostAccess";
			this.cbxAllowHostAccess.Size				= new System.Drawing.Size(396, 22);
			this.cbxAllowHostAccess.TabIndex			= 8;
			this.cbxAllowHostAccess.Text				= "Allow host operating system to share this network adapter";
			this.cbxAllowHostAccess.UseVisualStyleBackColor	= true;
			cbxAllowHostAccess.CheckedChanged			+= OnDefinitionChanged;
			// 
			// butPorts
			// 
			this.butPorts.Anchor						= ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butPorts.FlatStyle						= System.Windows.Forms.FlatStyle.System;
			this.butPorts.Location						= new System.Drawing.Point(254, 429);
			this.butPorts.Name							= "butPorts";
			this.butPorts.Size							= new System.Drawing.Size(91, 28);
			this.butPorts.TabIndex						= 17;
			this.butPorts.Text							= "Ports...";
			this.butPorts.UseVisualStyleBackColor		= true;
			butPorts.Click								+= OnPorts;
			// 
			// butRemove
			// 
			this.butRemove.Anchor						= ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butRemove.FlatStyle					= System.Windows.Forms.FlatStyle.System;
			this.butRemove.Location						= new System.Drawing.Point(351, 429);
			this.butRemove.Name							= "butRemove";
			this.butRemove.Size							= new System.Drawing.Size(91, 28);
			this.butRemove.TabIndex						= 18;
			this.butRemove.Text							= "Remove";
			this.butRemove.UseVisualStyleBackColor		= true;
			butRemove.Click								+= OnRemove;
			// 
			// nupVLANID
			// 
			this.nupVLANID.Location						= new System.Drawing.Point(103, 392);
			this.nupVLANID.Maximum						= new decimal(new int[] {
																			4094,
																			0,
																			0,
																			0});
			this.nupVLANID.Minimum						= new decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			this.nupVLANID.Name							= "nupVLANID";
			this.nupVLANID.Size							= new System.Drawing.Size(75, 22);
			this.nupVLANID.TabIndex						= 15;
			this.nupVLANID.Value						= new decimal(new int[] {
																			1,
																			0,
																			0,
																			0});
			nupVLANID.ValueChanged						+= OnVLANIDChanged;
			// 
			// lVLANID
			// 
			this.lVLANID.AutoSize						= true;
			this.lVLANID.FlatStyle						= System.Windows.Forms.FlatStyle.System;
			this.lVLANID.Location						= new System.Drawing.Point(39, 395);
			this.lVLANID.Name							= "lVLANID";
			this.lVLANID.Size							= new System.Drawing.Size(65, 17);
			this.lVLANID.TabIndex						= 14;
			this.lVLANID.Text							= "VLAN ID:";
			// 
			// cbxVLAN
			// 
			this.cbxVLAN.AutoSize						= true;
			this.cbxVLAN.FlatStyle						= System.Windows.Forms.FlatStyle.System;
			this.cbxVLAN.Location						= new System.Drawing.Point(14, 367);
			this.cbxVLAN.Name							= "cbxVLAN";
			this.cbxVLAN.Size							= new System.Drawing.Size(214, 22);
			this.cbxVLAN.TabIndex						= 13;
			this.cbxVLAN.Text							= "Access host through a VLAN";
			this.cbxVLAN.UseVisualStyleBackColor		= true;
			cbxVLAN.CheckedChanged						+= OnVLANIDChanged;
			// 
			// cbxEnableSRIOV
			// 
			this.cbxEnableSRIOV.AutoSize				= true;
			this.cbxEnableSRIOV.FlatStyle				= System.Windows.Forms.FlatStyle.System;
			this.cbxEnableSRIOV.Location				= new System.Drawing.Point(47, 232);
			this.cbxEnableSRIOV.Name					= "cbxEnableSRIOV";
			this.cbxEnableSRIOV.Size					= new System.Drawing.Size(323, 22);
			this.cbxEnableSRIOV.TabIndex				= 9;
			this.cbxEnableSRIOV.Text					= "Enable Single-Root I/O Virtualization (SR-IOV)";
			this.cbxEnableSRIOV.UseVisualStyleBackColor	= true;
			cbxEnableSRIOV.CheckedChanged				+= OnSRIOVChanged;
			// 
			// lVLANIDHeader
			// 
			this.lVLANIDHeader.AutoSize					= true;
			this.lVLANIDHeader.FlatStyle				= System.Windows.Forms.FlatStyle.System;
			this.lVLANIDHeader.Font						= new System.Drawing.Font("Microsoft Sans Serif", 7.8F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
			this.lVLANIDHeader.Location					= new System.Drawing.Point(7, 337);
			this.lVLANIDHeader.Name						= "lVLANIDHeader";
			this.lVLANIDHeader.Size						= new System.Drawing.Size(68, 17);
			this.lVLANIDHeader.TabIndex					= 12;
			this.lVLANIDHeader.Text						= "VLAN ID";
			// 
			// butExtensions
			// 
			this.butExtensions.Anchor					= ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
			this.butExtensions.FlatStyle				= System.Windows.Forms.FlatStyle.System;
			this.butExtensions.Location					= new System.Drawing.Point(157, 429);
			this.butExtensions.Name						= "butExtensions";
			this.butExtensions.Size						= new System.Drawing.Size(91, 28);
			this.butExtensions.TabIndex					= 16;
			this.butExtensions.Text						= "Extensions...";
			this.butExtensions.UseVisualStyleBackColor	= true;
			butExtensions.Click							+= OnExtensions;
			// 
			// VirtualNetworkView
			// 
			this.AutoScaleDimensions					= new System.Drawing.SizeF(8F, 16F);
			this.AutoScaleMode							= System.Windows.Forms.AutoScaleMode.Font;
			this.AutoScroll								= true;
			this.AutoScrollMinSize						= new System.Drawing.Size(360, 380);
			this.BackColor								= System.Drawing.SystemColors.Window;
			this.Controls.Add(this.butExtensions);
			this.Controls.Add(this.lVLANIDHeader);
			this.Controls.Add(this.cbxEnableSRIOV);
			this.Controls.Add(this.nupVLANID);
			this.Controls.Add(this.lVLANID);
			this.Controls.Add(this.cbxVLAN);
			this.Controls.Add(this.butRemove);
			this.Controls.Add(this.butPorts);
			this.Controls.Add(this.cbxAllowHostAccess);
			this.Controls.Add(this.cbxExternalInterfaces);
			this.Controls.Add(this.lConnectionType);
			this.Controls.Add(this.txtDescription);
			this.Controls.Add(this.lDescription);
			this.Controls.Add(this.txtName);
			this.Controls.Add(this.lName);
			this.Controls.Add(this.rbutPrivate);
			this.Controls.Add(this.rbutInternal);
			this.Controls.Add(this.rbutExternal);
			this.Controls.Add(this.pbImage);
			this.Controls.Add(this.lProperties);
			this.Margin									= new System.Windows.Forms.Padding(0);
			this.Name									= "VirtualNetworkView";
			this.Size									= new System.Drawing.Size(450, 467);
			((System.ComponentModel.ISupportInitialize)(this.pbImage)).EndInit();
			((System.ComponentModel.ISupportInitialize)(this.nupVLANID)).EndInit();
			this.ResumeLayout(false);
			this.PerformLayout();

		}
		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Label lProperties;
		private System.Windows.Forms.PictureBox pbImage;
		private System.Windows.Forms.RadioButton rbutExternal;
		private System.Windows.Forms.RadioButton rbutInternal;
		private System.Windows.Forms.RadioButton rbutPrivate;
		private System.Windows.Forms.Label lName;
		private System.Windows.Forms.TextBox txtName;
		private System.Windows.Forms.TextBox txtDescription;
		private System.Windows.Forms.Label lDescription;
		private System.Windows.Forms.Label lConnectionType;
		/// <summary>
		/// Lists the entries of externalPorts by their Name property.
		/// </summary>
		private System.Windows.Forms.ComboBox cbxExternalInterfaces;
		private System.Windows.Forms.CheckBox cbxAllowHostAccess;
		private System.Windows.Forms.Button butPorts;
		private System.Windows.Forms.Button butRemove;
		private System.Windows.Forms.NumericUpDown nupVLANID;
		private System.Windows.Forms.Label lVLANID;
		/// <summary>
		/// Both this checkbox and the spinner raise OnVLANIDChanged.
		/// </summary>
		private System.Windows.Forms.CheckBox cbxVLAN;
		private System.Windows.Forms.CheckBox cbxEnableSRIOV;
		private System.Windows.Forms.Label lVLANIDHeader;
		private System.Windows.Forms.Button butExtensions;
  }
}
