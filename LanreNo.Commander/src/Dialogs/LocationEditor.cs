using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Drawing.Design;
using System.Windows.Forms;

using LanreNo.Commander.FileBrowser;
using LanreNo.Commander.ManagementObjectModel;

namespace LanreNo.Commander.Dialogs
{
    /// <summary>
    /// What a grid of storage locations gives its editors: the window that owns the dialogs, the
    /// host's manager and its storage pools (null when the host's folders are chosen freely).
    /// </summary>
    interface IStorageInfoProvider
    {
        IWin32Window UIOwner { get; }

        HyperVManager Manager { get; }

        ReadOnlyCollection<StorageResourcePool> StoragePools { get; }
    }

    /// <summary>
    /// Editor of a location in a grid whose object is an <see cref="IStorageInfoProvider"/>: the
    /// "..." button picks a folder on the host; cancelling keeps the value.
    /// </summary>
    sealed class LocationEditor : UITypeEditor
    {
        public override UITypeEditorEditStyle GetEditStyle(ITypeDescriptorContext context)
        {
            return UITypeEditorEditStyle.Modal;
        }

        public override object EditValue(ITypeDescriptorContext context, IServiceProvider provider, object value)
        {
            IStorageInfoProvider storage = context != null ? context.Instance as IStorageInfoProvider : null;
            if (storage == null || storage.Manager == null)
            {
                return value;
            }

            using (SelectFileDlg dialog = new SelectFileDlg())
            {
                dialog.Options = SelectFileOptions.SelectDirectory;
                dialog.TargetConnection = new TargetConnection(storage.Manager.HyperVHost, storage.Manager.Scope != null ? storage.Manager.Scope.Options : null);
                return dialog.ShowDialog(storage.UIOwner) == DialogResult.OK ? dialog.SelectedEntry : value;
            }
        }
    }
}
