/*
 * Delegate for saving a ManagementPropertyContainer, returning a bool with error text out.
 */
namespace LanreNo.Commander.ManagementObjectModel
{
    internal delegate bool SaveData(ManagementPropertyContainer container, object context, out string errors);
}
