/*
 * Builds the hidden main window and the tray icon that stands for the program while it runs. The
 * window holds one tab per daemon, and the tray menu holds Show, one submenu per daemon and Exit,
 * both filled from the Maid's daemon list. Closing the window only hides it. A close that
 * Application.Exit asks for, or any close once the ApplicationExit event has set a flag, is let
 * through and the tray icon is removed.
 */
using System.Windows.Forms;

namespace DaemonMaid
{
    /// <summary>
    ///  Holds the top level windows UI. It is the window that pops up from the tray icon.
    ///  It has a notification icon that opens the window when double clicked and shows the list of daemons when right clicked.
    /// </summary>
    public class Window : Form
    {
        /// <summary>
        /// Supplies the daemon list that update_ui turns into tabs and menu entries.
        /// </summary>
        private Maid maid; // The main class

        // Form UI elements
        private System.ComponentModel.IContainer components;
        private TabControl tab_control;
        private NotifyIcon notify_icon;
        private ContextMenuStrip menu; // Menu showing when right clicked
        private ToolStripMenuItem show_item;
        private ToolStripMenuItem exit_item;
        /// <summary>
        /// Set only by real_exit_detection from Application.ApplicationExit; while it is false,
        /// closing turns every close but Application.Exit's into a hide.
        /// </summary>
        bool real_exit; // True if window closing is actually application exiting

        public Window(Maid maid)
        {
            // Set up window
            this.maid = maid;
            Application.ApplicationExit += real_exit_detection;
            this.Name = "MainWindow";
            Text = "Daemon Maid";
            // The icon comes from a resource embedded in the Maid assembly, and the tray icon
            // reuses it below.
            Icon = new System.Drawing.Icon(typeof(Maid).Assembly.GetManifestResourceStream("DaemonMaid.daemon-maid.ico"));
            // Starts hidden; Application.Run receives the Maid context rather than this form, so
            // the window appears only through show.
            Visible = false;
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new System.Drawing.Size(800, 450);
            Padding = new Padding(5);

            // Layout
            components = new System.ComponentModel.Container();
            tab_control = new TabControl();
            tab_control.Dock = DockStyle.Fill;
            Controls.Add(tab_control);

            // Tray icon
            notify_icon = new NotifyIcon(components);
            notify_icon.Icon = Icon;
            notify_icon.Visible = true;
            notify_icon.DoubleClick += show;
            menu = new ContextMenuStrip();
            notify_icon.ContextMenuStrip = menu;
            show_item = new ToolStripMenuItem();
            show_item.Text = "Show";
            show_item.Click += show;
            exit_item = new ToolStripMenuItem();
            exit_item.Click += exit;
            exit_item.Text = "Exit";

            // Hide when closed
            FormClosing += closing;

            // Runs once here; the daemon list must already be loaded, which Maid does before
            // constructing the window.
            update_ui();
        }

        /// <summary>
        ///  Clears and refills the UI elements.
        /// </summary>
        private void update_ui()
        {
            // Clearing first lets the method run again without duplicate entries.
            tab_control.Controls.Clear();
            menu.Items.Clear();

            // The menu ends up as Show, a separator, one DaemonMenuItem per daemon in list order,
            // a separator, and Exit.
            menu.Items.Add(show_item);
            menu.Items.Add(new ToolStripSeparator());

            // Populate with daemons
            foreach (Daemon daemon in maid.daemons)
            {
                tab_control.Controls.Add(new DaemonTab(daemon));
                menu.Items.Add(new DaemonMenuItem(daemon));
            }

            // Add exit
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(exit_item);
        }

        /// <summary>
        ///  Shows the window and focuses on it.
        /// </summary>
        private void show(object sender, System.EventArgs e)
        {
            this.Show();
            // Activate after Show brings a window that was hidden or behind others to the front.
            this.Activate();
        }

        /// <summary>
        ///  Sets a flag to mark that the main application UI is quitting.
        /// </summary>
        private void real_exit_detection(object sender, System.EventArgs e)
        {
            real_exit = true;
        }

        /// <summary>
        ///  Triggers application exit.
        /// </summary>
        private void exit(object sender, System.EventArgs e)
        {
            // Raises ApplicationExit, which sets real_exit through real_exit_detection and runs
            // Maid's own exit handler.
            Application.Exit();
        }

        // Disposes window UI stuff, but not actual maid stuff
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Disposing components disposes the NotifyIcon, which takes the icon out of the
                // tray.
                components?.Dispose();
            }

            base.Dispose(disposing);
        }

        /// <summary>
        ///  Makes the window not close and hides it, unless it's an actual application quit.
        /// </summary>
        private void closing(object sender, FormClosingEventArgs e)
        {
            if (real_exit || e.CloseReason == CloseReason.ApplicationExitCall)
            {
                // Hiding the icon keeps it from lingering in the notification area once the
                // process is gone.
                notify_icon.Visible = false;
            }
            else
            {
                Hide();
                // Cancelling keeps the form and its tabs alive, so reopening from the tray shows
                // the same controls and logs.
                e.Cancel = true;
            }
        }
    }
}
