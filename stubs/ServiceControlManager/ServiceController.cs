// Stand-in for the Windows Service Control Manager, which these machines lack: a service is a file
// named after it in the folder $SCM_DIR, holding the name of its state (for example "Running").
// Only what FrmMain calls is here.
using System;
using System.IO;

namespace System.ServiceProcess
{
    public enum ServiceControllerStatus
    {
        Stopped = 1,
        StartPending = 2,
        StopPending = 3,
        Running = 4,
        ContinuePending = 5,
        PausePending = 6,
        Paused = 7
    }

    public class ServiceController : IDisposable
    {
        private string m_path;
        private string m_machineName;
        private ServiceControllerStatus m_status;

        public ServiceController(string name, string machineName)
        {
            m_path = Path.Combine(Environment.GetEnvironmentVariable("SCM_DIR") ?? ".", name);
            m_machineName = machineName;
        }

        public ServiceControllerStatus Status
        {
            // Before the first Refresh this stub returns 0, which is no defined state, unlike the
            // real class, which queries the service on its first read.
            get { return m_status; }
        }

        public bool CanStop
        {
            get { return m_status == ServiceControllerStatus.Running; }
        }

        public void Refresh()
        {
            if (m_machineName != "." && !String.Equals(m_machineName, Environment.MachineName, StringComparison.OrdinalIgnoreCase))
            {
                throw new InvalidOperationException(String.Format("Cannot open Service Control Manager on computer '{0}'.", m_machineName));
            }
            if (!File.Exists(m_path))
            {
                throw new InvalidOperationException(String.Format("Service {0} was not found on computer '{1}'.", Path.GetFileName(m_path), m_machineName));
            }
            m_status = (ServiceControllerStatus)Enum.Parse(typeof(ServiceControllerStatus), File.ReadAllText(m_path).Trim());
        }

        public void Start()
        {
            Change(ServiceControllerStatus.Stopped, ServiceControllerStatus.Running);
        }

        public void Stop()
        {
            Change(ServiceControllerStatus.Running, ServiceControllerStatus.Stopped);
        }

        public void Dispose()
        {
        }

        private void Change(ServiceControllerStatus from, ServiceControllerStatus to)
        {
            Refresh();
            if (m_status != from)
            {
                throw new InvalidOperationException(String.Format("Service {0} is {1}, not {2}.", Path.GetFileName(m_path), m_status, from));
            }
            File.WriteAllText(m_path, to.ToString());
        }
    }
}
