/*
 * Lets the user choose what the left or right commander view should show. When the dialog is
 * shown, it moves itself beside the target view and preselects the category that matches that
 * view's current type. Picking a category in the list puts a ViewSelector of the matching type
 * into the right-hand split panel, creating it only when the panel holds no control of that type.
 * Closing with OK asks the active selector to validate its settings and keeps the dialog open if
 * validation fails. ServiceProvider, TargetView, Target and Context are copied into each selector
 * when it is created, so they should be set before a category is selected.
 */
namespace LanreNo.Commander.Dialogs
{
	using System;
	using System.Collections.Generic;
	using System.ComponentModel;
	using System.Diagnostics.CodeAnalysis;
	using System.Drawing;
	using System.Linq;
	using System.Windows.Forms;
	using LanreNo.Commander.AssemblyResources;
	using LanreNo.Commander.Controls;
	using LanreNo.Commander.Views;
	using LanreNo.Diagnostic;
	using LanreNo.Diagnostic.ExceptionHandling;

	[SuppressMessage("Microsoft.Maintainability", "CA1506:AvoidExcessiveClassCoupling", Justification = "Cross class/namespace coupling is fine here because of the nature of the dialog box implemented.")]
	internal partial class SelectSourceDlg : Form, IContextSelector
	{
		/// <summary>
		/// Values double as indices into listCategories: HyperV 0, FileSystem 1 and
		/// ServerManagement 2 follow the designer's item order, and Invalid means nothing is
		/// selected.
		/// </summary>
		private enum Category
		{
			Invalid = -1,
			HyperV = 0,
			FileSystem,
			ServerManagement
		}

		private UIService uiService;

		public SelectSourceDlg()
		{
			InitializeComponent();
			Utils.AdjustFooter(this.panelFooter);

			this.Text = AssemblyResources.Resource.SelectSourceDlgCaption;
		}

		public String Target { get; set; }

		#region IContextSelector Members

		public Object Context { get; set; }

		public ViewDesigantion TargetView { get; set; }

		public IServiceProvider ServiceProvider { get; set; }

		public Guid SelectionContextId
		{
			get { return UIContextIds.SelectViewContextId; }
		}

		#endregion

		#region Private Methods

		/// <summary>
		/// Resolves the service lazily and caches it. While no provider or service is available it
		/// returns null and tries again on the next access.
		/// </summary>
		private UIService UIService
		{
			get
			{
				if (this.uiService == null)
				{
					if (this.ServiceProvider != null)
					{
						this.uiService = this.ServiceProvider.GetService(typeof(UIService)) as UIService;
					}
				}

				return this.uiService;
			}
		}

		private void AdjustSettingsForTarget()
		{
			this.lHeader.Text = String.Format("Select source for {0} view", (this.TargetView == ViewDesigantion.Left ? "left" : "right"));
			// Fallback when the target is neither side, the view manager is missing, or the view
			// is not a CommanderView: preselect Hyper-V without moving the dialog. Selecting an
			// item raises SelectedIndexChanged, which builds the selector.
			if ((this.TargetView != ViewDesigantion.Left && this.TargetView != ViewDesigantion.Right)
			     || this.ServiceProvider == null
			     || (this.ServiceProvider.GetService(typeof(IViewManagerService)) as IViewManagerService) is not IViewManagerService viewManager
			     || viewManager.GetView(this.TargetView) is not CommanderView targetView)
			{
				this.listCategories.SelectedIndices.Clear();
				var index = (int)SelectSourceDlg.Category.HyperV;
				if (index < this.listCategories.Items.Count)
				{
					this.listCategories.Items[index].Selected = true;
				}

				return;
			}

			// Screen origin of the target view, shifted horizontally below so the dialog sits
			// beside the view while staying within the virtual screen width.
			var locationPoint = targetView.PointToScreen(new Point(0, 0));
			int offsetx;
			if (this.TargetView == ViewDesigantion.Left)
			{
				var desktopRect = SystemInformation.VirtualScreen;
				// Left view: move right by the view's width, but not so far that the dialog passes
				// the screen's right edge or x 0. With a 1920 width, a 436 dialog and the view at
				// x 0 with width 900: min(1484, 900) = 900, so the dialog opens at x 900.
				offsetx = Math.Min(desktopRect.Width - (this.Width + locationPoint.X), targetView.Width);
				offsetx = Math.Max(-locationPoint.X, offsetx);
			}
			else
			{
				// Right view: move left by the dialog's width, clamped to the same bounds. With
				// the view at x 960: max(-960, -436) = -436 and min(524, -436) = -436, so the
				// dialog's right edge lands at 960.
				offsetx = Math.Max(-locationPoint.X, -this.Width);
				offsetx = Math.Min(SystemInformation.VirtualScreen.Width - (this.Width + locationPoint.X), offsetx);
			}

			locationPoint.Offset(offsetx, 0);
			this.Location = locationPoint;

			this.listCategories.SelectedIndices.Clear();
			// Remote control views have no static type here, so they are matched through the type
			// exposed by the factory.
			if (targetView is FileSystemView)
			{
				this.listCategories.Items[(int)SelectSourceDlg.Category.FileSystem].Selected = true;
			}
			else if (targetView is HyperVGuestsView || targetView is GuestDefinitionView || targetView.GetType() == RemoteControlViewFactory.RemoteControlViewType)
			{
				this.listCategories.Items[(int)SelectSourceDlg.Category.HyperV].Selected = true;
			}
			else
			{
				this.listCategories.Items[(int)SelectSourceDlg.Category.ServerManagement].Selected = true;
			}
		}

		/// <summary>
		/// Selection changes can raise the event while nothing is selected, so an empty selection
		/// maps to Invalid instead of an index.
		/// </summary>
		private SelectSourceDlg.Category GetSelectedCategory()
		{
			if (this.listCategories.SelectedIndices.Count == 0)
			{
				return SelectSourceDlg.Category.Invalid;
			}

			return (SelectSourceDlg.Category)this.listCategories.SelectedIndices[0];
		}

		/// <summary>
		/// Panel2 is kept to at most one selector, so the first control is the active one.
		/// </summary>
		private ViewSelector GetActiveSelector()
		{
			if (this.splitContainer.Panel2.Controls.Count == 0)
			{
				return null;
			}

			return this.splitContainer.Panel2.Controls[0] as ViewSelector;
		}

		private void UpdateCategoryView(SelectSourceDlg.Category category)
		{
			Type controlType = GetTypeForCategory(category);

			// remove unnecessary controls
			if (controlType == null)
			{
				while (this.splitContainer.Panel2.Controls.Count > 0)
				{
					this.splitContainer.Panel2.Controls.RemoveAt(0);
				}

				Tracer.TraceError("SelectSourceDlg.UpdateCategoryView: failed to obtain view type for category {0}.", category);
				return;
			}

			IEnumerable<Control> obsolete = from c in this.splitContainer.Panel2.Controls.Cast<Control>() where c.GetType() != controlType select c;
			foreach (Control c in obsolete)
			{
				this.splitContainer.Panel2.Controls.Remove(c);
			}

			// create proper view on demand
			ViewSelector currentControl;
			// An empty panel means no selector of the wanted type survived the removal, so a new
			// one is created and set up. Otherwise the existing one is reused with its state
			// intact.
			if (this.splitContainer.Panel2.Controls.Count == 0)
			{
				currentControl = Utils.CreateObject(controlType) as ViewSelector;
				if (currentControl == null)
				{
					ExceptionPolicy.RaiseException(new Exception("The class is not a ViewSelector control: " + controlType.FullName));
				}

				currentControl.ServiceProvider = this.ServiceProvider;
				currentControl.Designation = this.TargetView;
				currentControl.Target = this.Target;
				currentControl.Context = this.Context;
				currentControl.Dock = DockStyle.Fill;
				this.splitContainer.Panel2.Controls.Add(currentControl);
			}
			else
			{
				currentControl = this.splitContainer.Panel2.Controls[0] as ViewSelector;
			}

			// set as visible
			currentControl.Visible = true;
			currentControl.Select();
		}

		private Type GetTypeForCategory(SelectSourceDlg.Category category)
		{
			Type t = null;
			switch (category)
			{
			case SelectSourceDlg.Category.FileSystem:
				t = typeof(FileSystemViewSelector);
				break;
			case SelectSourceDlg.Category.HyperV:
				t = typeof(HyperViewSelector);
				break;
			case SelectSourceDlg.Category.ServerManagement:
				t = typeof(ServerManagementSelector);
				break;
			}

			return t;
		}

		/// <summary>
		/// An unknown category leaves the summary empty.
		/// </summary>
		private void UpdateDescription(SelectSourceDlg.Category category)
		{
			string result = String.Empty;
			switch (category)
			{
			case SelectSourceDlg.Category.FileSystem:
				result = "Display content of selected file system location.";
				break;
			case SelectSourceDlg.Category.HyperV:
				result = "Display and control virtual machines.";
				break;
			case SelectSourceDlg.Category.ServerManagement:
				result = "Manage server configuration.";
				break;
			}

			this.lSummary.Text = result;
		}

		#endregion

		#region UI Events

		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);

			// An invalid target is only traced. No category gets selected, so Panel2 stays empty.
			if (this.TargetView != ViewDesigantion.Left && this.TargetView != ViewDesigantion.Right)
			{
				Tracer.TraceError("SelectSourceDlg.OnShown: invalid target view.");
				return;
			}

			this.AdjustSettingsForTarget();
		}

		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			// Escape closes the dialog unless the focused window is an edit control, which then
			// receives Escape itself.
			if (keyData == Keys.Escape)
			{
				string className = NativeMethods.GetClassName(msg.HWnd);
				if (!String.Equals(className, "edit", StringComparison.OrdinalIgnoreCase))
				{
					this.DialogResult = DialogResult.Cancel;
					return true;
				}
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		protected override void OnClosing(CancelEventArgs e)
		{
			// Only OK is validated. The finally block restores both cursors even when validation
			// cancels the close or throws, and the UIService cursor is restored only if it was
			// captured.
			if (this.DialogResult == DialogResult.OK)
			{
				System.Windows.Forms.Cursor current = null;
				if (this.UIService != null)
				{
					current = this.UIService.Cursor;
					this.UIService.Cursor = Cursors.WaitCursor;
				}

				this.Cursor = Cursors.WaitCursor;
				try
				{
					ViewSelector currentControl = this.GetActiveSelector();
					if (currentControl != null && !currentControl.ValidateSettings())
					{
						e.Cancel = true;
						return;
					}
				}
				finally
				{
					this.Cursor = Cursors.Default;
					if (current != null && this.UIService != null)
					{
						this.UIService.Cursor = current;
					}
				}
			}

			base.OnClosing(e);
		}

		private void OnCategoryChanged(Object sender, EventArgs e)
		{
			SelectSourceDlg.Category category = this.GetSelectedCategory();
			if (category == SelectSourceDlg.Category.Invalid)
			{
				return;
			}

			// Repaints before the selector is created, which can be slow, so the list shows the
			// new selection straight away.
			this.Update();
			Cursor current = this.Cursor;
			this.Cursor = Cursors.WaitCursor;
			try
			{
				this.UpdateCategoryView(category);
				this.UpdateDescription(category);

				this.Cursor = current;
			}
			catch (Exception ex)
			{
				// When the policy reports true the exception is rethrown. Otherwise the cursor is
				// restored and the error is shown to the user.
				if (ExceptionPolicy.HandleException(ex))
				{
					throw;
				}

				this.Cursor = current;
				this.UIService.ShowError(ex);
			}
		}

		#endregion
	}
}
