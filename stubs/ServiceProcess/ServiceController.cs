// Stand-in for Windows' service manager, for the Utility and ENConfigUI under Mono: an assembly named
// System.ServiceProcess 4.0.0.0 that Mono loads before its own when its folder is on MONO_PATH. It keeps each
// service's state as the value "Status" in the service's key of the registry
// (HKLM\System\CurrentControlSet\Services\<name>, where the installer writes ImagePath), a service that is not
// there is refused, and Start and Stop only change that state and say so on standard error: no program is started.
using Microsoft.Win32;
using System.Threading;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        Running = 4
    }

    public class TimeoutException : Exception
    {
        public TimeoutException(string message) : base(message) { }
    }

    public class ServiceController
    {
        private readonly string serviceName;

        public ServiceController(string name)
        {
            serviceName = name;
        }

        private RegistryKey OpenKey(bool writable)
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey("System\\CurrentControlSet\\Services\\" + serviceName, writable);
            if (key == null)
            {
                throw new InvalidOperationException("Service " + serviceName + " was not found on computer '.'.");
            }
            return key;
        }

        public ServiceControllerStatus Status
        {
            get
            {
                using (RegistryKey key = OpenKey(false))
                {
                    return (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), (string)key.GetValue("Status", "Stopped"));
                }
            }
        }

        private void SetStatus(ServiceControllerStatus status)
        {
            using (RegistryKey key = OpenKey(true))
            {
                key.SetValue("Status", status.ToString());
            }
            Console.Error.WriteLine("Service manager stand-in: " + serviceName + " is " + status + ".");
        }

        public void Start()
        {
            SetStatus(ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            SetStatus(ServiceControllerStatus.Stopped);
        }

        public void WaitForStatus(ServiceControllerStatus desiredStatus, TimeSpan timeout)
        {
            DateTime until = DateTime.Now + timeout;
            while (Status != desiredStatus)
            {
                if (DateTime.Now >= until)
                {
                    throw new TimeoutException("Time out has expired and the operation has not been completed.");
                }
                Thread.Sleep(250);
            }
        }

        public void Close()
        {
        }
    }
}
