/*
 * Gives each daemon a tray submenu with a disabled entry showing its state, a start/stop entry and
 * a Restart entry. As with the tab, a state change only schedules a refresh on the UI thread's
 * Application.Idle rather than changing the menu on the thread that caused it.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DaemonMaid
{
    public class DaemonMenuItem : ToolStripMenuItem
    {
        private Daemon daemon; // Daemon being tracked
        private ToolStripMenuItem state_item;
        private ToolStripMenuItem action_item;
        private ToolStripMenuItem restart_item;
        private SynchronizationContext ui_context; // The UI thread's, whose Application.Idle its loop raises

        public DaemonMenuItem(Daemon daemon)
        {
            this.daemon = daemon;
            Text = this.daemon.name;

            state_item = new ToolStripMenuItem();
            // Disabled so it serves as a read-only label for the state.
            state_item.Enabled = false;
            action_item = new ToolStripMenuItem();
            action_item.Click += action;
            restart_item = new ToolStripMenuItem();
            restart_item.Text = "Restart";
            restart_item.Click += restart;

            // Submenu order: state, separator, start/stop, Restart.
            DropDownItems.AddRange(new ToolStripItem[] { state_item, new ToolStripSeparator(), action_item, restart_item });

            ui_context = SynchronizationContext.Current;
            update_ui(null, null);
            this.daemon.StateChanged += trigger_update;
        }

        /// <summary>
        ///  Tell the application loop to update the UI elements
        /// </summary>
        private void trigger_update(Daemon.State old_state, Daemon.State new_state)
        {
            // Application.Idle belongs to the thread that subscribes, so the subscription is posted
            // to the UI thread. Once its loop has ended, as while exit stops the daemons, Post may
            // throw, and there is nothing left to refresh.
            try
            {
                ui_context.Post(_ =>
                {
                    Application.Idle -= update_ui;
                    // Removing before adding keeps at most one subscription of update_ui pending.
                    Application.Idle += update_ui;
                }, null);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        ///  Update the UI elements.
        /// </summary>
        private void update_ui(object sender, EventArgs e)
        {
            state_item.Text = daemon.state.ToString();
            action_item.Text = daemon.state switch
            {
                Daemon.State.Stopped => "Start",
                Daemon.State.Starting => "Stop",
                Daemon.State.Started => "Stop",
                Daemon.State.Stopping => "Start",
                Daemon.State.Error => "Start",
                _ => "Error",
            };
            action_item.Enabled = daemon.actionable;
            // Restart is offered only in Started, because restart calls stop, whose state change
            // throws IllegalState from any other state.
            restart_item.Enabled = daemon.state == Daemon.State.Started;
        }

        /// <summary>
        ///  Performs the button's action.
        /// </summary>
        private void action(object sender, EventArgs e)
        {
            // Start / stop
            daemon.start_stop().ConfigureAwait(false);
        }

        /// <summary>
        ///  Restarts the daemon.
        /// </summary>
        private void restart(object sender, EventArgs e)
        {
            // Awaits the stop process and the daemon's exit before launching again.
            daemon.restart().ConfigureAwait(false);
        }
    }
}
