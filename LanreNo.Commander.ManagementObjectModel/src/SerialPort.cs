namespace LanreNo.Commander.ManagementObjectModel
{
    /// <summary>
    /// A COM port of a virtual machine and the pipe it is connected to. An empty connection
    /// leaves the port unconnected.
    /// </summary>
    public sealed class SerialPort
    {
        public SerialPort(string name, string connection)
        {
            this.Name = name;
            this.Connection = connection;
        }

        public string Name { get; private set; }

        public string Connection { get; private set; }
    }
}
