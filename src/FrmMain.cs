/*
 * Runs as a hidden form whose tray icon shows the state of one Windows service and whose context
 * menu can start or stop that service. On load it takes a named mutex so that a second copy exits.
 * It then reads the machine and service names from this executable's app settings, opens a
 * ServiceController and re-reads the status every second through a UI timer. RefreshStatus turns
 * each status into an icon and tooltip. The menu's Opening handler re-reads the status so that
 * Start is enabled only when the service is stopped and Stop only when it is running. Closing the
 * form disposes the timer and controller and hides the icon.
 */
using System;
using System.Windows.Forms;
using System.ServiceProcess;
using System.Configuration;
using System.Reflection;
using System.Threading;

namespace Wallboard.Service.Controller
{
    public class FrmMain : Form
    {
        private System.ComponentModel.IContainer components = null;
        private NotifyIcon                notifyIcon;
        private ContextMenuStrip          contextMenu;
        private ToolStripMenuItem         contextMenuStart;
        private ToolStripMenuItem         contextMenuStop;
        private ToolStripSeparator        toolStripSeparator1;
        private ToolStripMenuItem         contextMenuAbout;
        private ToolStripMenuItem         contextMenuExit;
        private ToolStripSeparator        toolStripSeparator2;
        private ToolStripMenuItem         contextMenuAdmin;

        /// <summary>
        /// Static, so it lives for the whole process; a second process that cannot acquire it exits
        /// during load.
        /// </summary>
        private static Mutex              m_mutex;
        private ServiceController         m_controller = null;
        private System.Windows.Forms.Timer m_timer = null;
        /// <summary>
        /// The {0} slot takes a one-word state such as "Running". NotifyIcon limits tooltip length,
        /// so the formatted text must stay short.
        /// </summary>
        private static string             m_fmtToolTip = "Wallboard.Service for Cisco CTIOS: {0}";

        public FrmMain()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Items in the context menu appear in AddRange order: Start, Stop, separator, Admin,
        /// separator, About, Exit.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.notifyIcon = new NotifyIcon(this.components);
            this.contextMenu = new ContextMenuStrip(this.components);
            this.contextMenuStart = new ToolStripMenuItem();
            this.contextMenuStop = new ToolStripMenuItem();
            this.toolStripSeparator1 = new ToolStripSeparator();
            this.contextMenuAbout = new ToolStripMenuItem();
            this.contextMenuExit = new ToolStripMenuItem();
            this.toolStripSeparator2 = new ToolStripSeparator();
            this.contextMenuAdmin = new ToolStripMenuItem();
            this.contextMenu.SuspendLayout();
            this.SuspendLayout();
            //
            // notifyIcon
            //
            this.notifyIcon.ContextMenuStrip = this.contextMenu;
            this.notifyIcon.Visible = true;
            this.notifyIcon.MouseMove += new MouseEventHandler(this.notifyIcon_MouseMove);
            //
            // contextMenu
            //
            this.contextMenu.Items.AddRange(new ToolStripItem[] {
                this.contextMenuStart,
                this.contextMenuStop,
                this.toolStripSeparator1,
                this.contextMenuAdmin,
                this.toolStripSeparator2,
                this.contextMenuAbout,
                this.contextMenuExit});
            this.contextMenu.Name = "contextMenu";
            this.contextMenu.Size = new System.Drawing.Size(178, 148);
            this.contextMenu.Opening += new System.ComponentModel.CancelEventHandler(this.contextMenu_Opening);
            //
            // contextMenuStart
            //
            this.contextMenuStart.Name = "contextMenuStart";
            this.contextMenuStart.Size = new System.Drawing.Size(177, 22);
            this.contextMenuStart.Text = "Start Service";
            this.contextMenuStart.Click += new EventHandler(this.contextMenuStart_Click);
            //
            // contextMenuStop
            //
            this.contextMenuStop.Name = "contextMenuStop";
            this.contextMenuStop.Size = new System.Drawing.Size(177, 22);
            this.contextMenuStop.Text = "Stop Service";
            this.contextMenuStop.Click += new EventHandler(this.contextMenuStop_Click);
            //
            // toolStripSeparator1
            //
            this.toolStripSeparator1.Name = "toolStripSeparator1";
            this.toolStripSeparator1.Size = new System.Drawing.Size(174, 6);
            //
            // contextMenuAbout
            //
            this.contextMenuAbout.Name = "contextMenuAbout";
            this.contextMenuAbout.Size = new System.Drawing.Size(177, 22);
            this.contextMenuAbout.Text = "About Wallboard...";
            this.contextMenuAbout.Click += new EventHandler(this.contextMenuAbout_Click);
            //
            // contextMenuExit
            //
            this.contextMenuExit.Name = "contextMenuExit";
            this.contextMenuExit.Size = new System.Drawing.Size(177, 22);
            this.contextMenuExit.Text = "Exit";
            this.contextMenuExit.Click += new EventHandler(this.contextMenuExit_Click);
            //
            // toolStripSeparator2
            //
            this.toolStripSeparator2.Name = "toolStripSeparator2";
            this.toolStripSeparator2.Size = new System.Drawing.Size(174, 6);
            //
            // contextMenuAdmin
            //
            this.contextMenuAdmin.Name = "contextMenuAdmin";
            this.contextMenuAdmin.Size = new System.Drawing.Size(177, 22);
            this.contextMenuAdmin.Text = "Launch Admin";
            this.contextMenuAdmin.Click += new EventHandler(this.contextMenuAdmin_Click);
            //
            // FrmMain
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(292, 273);
            this.ControlBox = false;
            this.Name = "FrmMain";
            this.ShowIcon = false;
            this.ShowInTaskbar = false;
            this.Text = "Form1";
            this.WindowState = FormWindowState.Minimized;
            this.Load += new EventHandler(this.FrmMain_Load);
            this.FormClosed += new FormClosedEventHandler(this.FrmMain_FormClosed);
            this.contextMenu.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        private void FrmMain_Load(object sender, EventArgs e)
        {
            // The form is minimized, has no taskbar entry and is hidden, so only the tray icon is
            // visible.
            this.Hide();

            try
            {
                // Get exclusive service controller machine
                m_mutex = new Mutex(true, "Wallboard.Service.Controller.Cisco");
                // A zero timeout makes WaitOne return at once; false means another process already
                // owns the mutex.
                if (m_mutex.WaitOne(0, true) == false) Application.Exit();

                // Open a connection to the service controller
                Configuration config = ConfigurationManager.OpenExeConfiguration(Assembly.GetExecutingAssembly().Location);
                KeyValueConfigurationCollection settings = config.AppSettings.Settings;
                // A missing key makes the indexer return null, so .Value throws and the catch
                // below exits the application.
                string machineName = settings["MachineName"].Value;
                string serviceName = settings["ServiceName"].Value;
                m_controller = new ServiceController(serviceName, machineName);

                // Setup and start the refresh timer
                RefreshStatus();
                m_timer = new System.Windows.Forms.Timer();
                // A Forms timer ticks on the UI thread, so RefreshStatus can update notifyIcon
                // directly.
                m_timer.Interval = 1000;
                m_timer.Tick += new EventHandler(m_timer_Tick);
                m_timer.Start();
            }
            catch
            {
                Application.Exit();
            }
        }

        private void FrmMain_FormClosed(object sender, FormClosedEventArgs e)
        {
            // The null assignment runs whether or not the timer existed.
            if (m_timer != null) m_timer.Dispose(); m_timer = null;
            if (m_controller != null) m_controller.Dispose(); m_controller = null;
            // Hiding the icon keeps it from lingering in the tray after the process ends.
            notifyIcon.Visible = false;
        }

        private void m_timer_Tick(object sender, EventArgs e)
        {
            RefreshStatus();
        }

        private void RefreshStatus()
        {
            try
            {
                // ServiceController caches Status until Refresh is called, so without this the
                // icon would never change.
                m_controller.Refresh();
                switch (m_controller.Status)
                {
                    case ServiceControllerStatus.Running:
                        notifyIcon.Icon = Properties.Resources.icoServiceIsRunning;
                        notifyIcon.Text = String.Format(m_fmtToolTip, "Running");
                        break;
                    case ServiceControllerStatus.Stopped:
                        notifyIcon.Icon = Properties.Resources.icoServiceIsStopped;
                        notifyIcon.Text = String.Format(m_fmtToolTip, "Stopped");
                        break;
                    // All pending states and Paused share one icon and the word "Paused". For
                    // example, a StartPending service shows the paused icon for the ticks until it
                    // reports Running.
                    case ServiceControllerStatus.StartPending:
                    case ServiceControllerStatus.StopPending:
                    case ServiceControllerStatus.ContinuePending:
                    case ServiceControllerStatus.PausePending:
                    case ServiceControllerStatus.Paused:
                        notifyIcon.Icon = Properties.Resources.icoServiceIsPaused;
                        notifyIcon.Text = String.Format(m_fmtToolTip, "Paused");
                        break;
                }
            }
            catch
            {
                // Reached when Refresh or Status throws, for example if the service is not
                // installed or the machine cannot be reached.
                notifyIcon.Icon = Properties.Resources.icoServiceNotFound;
                notifyIcon.Text = String.Format(m_fmtToolTip, "Not Found");
            }
        }

        private void contextMenu_Opening(object sender, System.ComponentModel.CancelEventArgs e)
        {
            try
            {
                // Refreshing here makes the enabled state of Start and Stop match the service at
                // the moment the menu opens.
                m_controller.Refresh();
                contextMenuStart.Enabled = (m_controller.Status == ServiceControllerStatus.Stopped);
                contextMenuStop.Enabled  = (m_controller.Status == ServiceControllerStatus.Running);
            }
            catch
            {
                // Only the icon changes here; the tooltip keeps its last text until the next tick.
                notifyIcon.Icon       = Properties.Resources.icoServiceNotFound;
                contextMenuStart.Enabled = false;
                contextMenuStop.Enabled  = false;
            }
        }

        private void contextMenuStart_Click(object sender, EventArgs e)
        {
            try
            {
                // Status is the value cached by the Refresh done when the menu opened.
                if (m_controller.Status == ServiceControllerStatus.Stopped)
                {
                    // Start does not wait for the service to run. The item is disabled until the
                    // next menu opening recomputes it.
                    m_controller.Start();
                    contextMenuStart.Enabled = false;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void contextMenuStop_Click(object sender, EventArgs e)
        {
            try
            {
                // Button2 makes No the default, so pressing Enter does not stop the service.
                DialogResult response = MessageBox.Show("This will stop the Wallboard.Service for Cisco CTIOS.\nAre you sure?", "Warning",
                                                         MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button2);
                if (response == DialogResult.Yes)
                {
                    // CanStop is false for services that refuse stop requests; in that case
                    // nothing happens and no message is shown.
                    if (m_controller.Status == ServiceControllerStatus.Running && m_controller.CanStop)
                    {
                        m_controller.Stop();
                        contextMenuStop.Enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void contextMenuAdmin_Click(object sender, EventArgs e)
        {
            try
            {
                System.Diagnostics.Process process = new System.Diagnostics.Process();
                // The admin program is looked for in this executable's folder first, then by bare file
                // name in the current working directory and the PATH.
                string adminPath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Wallboard.Admin.exe");
                process.StartInfo.FileName = System.IO.File.Exists(adminPath) ? adminPath : "Wallboard.Admin.exe";
                process.Start();
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void contextMenuAbout_Click(object sender, EventArgs e)
        {
            // Product name and version come from the assembly's attributes via Application.
            MessageBox.Show(String.Format("{0}\nVersion {1}", Application.ProductName, Application.ProductVersion), "About Wallboard",
                            MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void contextMenuExit_Click(object sender, EventArgs e)
        {
            // Mono's Application.Exit closes forms without raising FormClosed, so the form is
            // closed first to remove the tray icon.
            this.Close();
            Application.Exit();
        }

        /// <summary>
        /// Wired up in InitializeComponent but does nothing, so the tooltip text changes only
        /// through RefreshStatus.
        /// </summary>
        private void notifyIcon_MouseMove(object sender, MouseEventArgs e)
        {
        }
    }
}
