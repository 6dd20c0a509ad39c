namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// Loads the container's data into its properties and returns whether that worked. context
    /// is the property being read.
    /// </summary>
    internal delegate bool FetchData(ManagementPropertyContainer container, object context);
}
