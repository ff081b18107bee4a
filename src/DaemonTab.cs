/*
 * Shows one daemon as a tab page with a start/stop button, a label with its state and a read-only
 * box with its captured output. State changes can arrive on non-UI threads, so they only schedule
 * a refresh on the UI thread's Application.Idle. New output lines are moved to the UI thread with
 * Invoke. Output is appended live only while the tab is visible, and the full stored log is
 * reloaded each time it becomes visible.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace DaemonMaid
{
    public class DaemonTab : TabPage
    {
        private Daemon daemon; // Tracked daemon
        private Button action_button;
        private Label status_label;
        private TextBox log_box;
        private SynchronizationContext ui_context; // The UI thread's, whose Application.Idle its loop raises

        public DaemonTab(Daemon daemon)
        {
            // Set up window
            this.daemon = daemon;
            Text = this.daemon.name;
            AutoSize = true;
            Dock = DockStyle.Fill;
            Padding = new Padding(5);

            // Container panel
            var panel = new Panel();
            panel.Dock = DockStyle.Fill;
            Controls.Add(panel);

            // Log
            var log_group = new GroupBox();
            log_group.Text = "Log";
            log_group.Dock = DockStyle.Fill;
            log_group.Padding = new Padding(5);
            panel.Controls.Add(log_group);

            // Control panel
            var control_panel = new FlowLayoutPanel();
            control_panel.AutoSize = true;
            control_panel.AutoSizeMode = AutoSizeMode.GrowAndShrink;
            control_panel.FlowDirection = FlowDirection.LeftToRight;
            control_panel.Dock = DockStyle.Top;
            control_panel.Padding = new Padding(5);
            panel.Controls.Add(control_panel);

            // Log box
            log_box = new TextBox();
            log_box.Dock = DockStyle.Fill;
            log_box.ReadOnly = true;
            log_box.Multiline = true;
            log_box.ScrollBars = ScrollBars.Both;
            log_box.Text = "";
            // The box starts empty; visible_changed fills it from the daemon's log when the tab is
            // shown.
            log_group.Controls.Add(log_box);

            // Start/stop button
            action_button = new Button();
            action_button.Click += action;
            control_panel.Controls.Add(action_button);

            // Daemon status
            status_label = new Label();
            status_label.Anchor = AnchorStyles.Left;
            status_label.AutoSize = true;
            control_panel.Controls.Add(status_label);

            // UI state event handling
            ui_context = SynchronizationContext.Current;
            update_ui(null, null);
            this.daemon.StateChanged += trigger_update;
            this.daemon.LogUpdated += log_update;
            VisibleChanged += visible_changed;
        }

        /// <summary>
        ///  Tell the application loop to update the UI to match the state.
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
                    // Removing before adding keeps at most one subscription of update_ui, however many
                    // state changes arrive before the next idle.
                    Application.Idle += update_ui;
                }, null);
            }
            catch (InvalidOperationException)
            {
            }
        }

        /// <summary>
        ///  Updates the UI elements to match the daemon's current state.
        /// </summary>
        private void update_ui(object sender, EventArgs e)
        {
            status_label.Text = daemon.state.ToString();
            // The button reads "Start" in Stopped, Stopping and Error and "Stop" in Starting and
            // Started; in Starting and Stopping, actionable also disables it.
            action_button.Text = daemon.state switch
            {
                Daemon.State.Stopped => "Start",
                Daemon.State.Starting => "Stop",
                Daemon.State.Started => "Stop",
                Daemon.State.Stopping => "Start",
                Daemon.State.Error => "Start",
                _ => "Error",
            };
            // actionable is true only for Stopped, Started and Error, the states in which
            // start_stop does not throw.
            action_button.Enabled = daemon.actionable;
        }

        /// <summary>
        ///  Adds a line to the log box if it is visible. Makes sure it doesn't get called from a different thread.
        /// </summary>
        private void log_update(string new_line)
        {
            // Lines that arrive while the tab is hidden are still stored in the daemon's log, and
            // visible_changed shows them later. Once Exit has closed the window, the disposed tab
            // takes no more lines; Mono still calls it visible, and Invoke on it would throw.
            if (!this.Visible || IsDisposed)
                return;

            // Make sure the UI calls get made on the UI thread itself
            if (InvokeRequired)
            {
                // OutputDataReceived runs on a background thread; Invoke reruns this method on the
                // UI thread and waits for it to finish.
                Invoke(new Action<string>(log_update), new object[] { new_line });
                return;
            }

            log_box.AppendText("\r\n" + new_line);
        }

        /// Updates the log text box when the tab is shown. No need for updates while invisible.
        private void visible_changed(object sender, EventArgs e)
        {
            if (!this.Visible)
                return;

            var log = daemon.log;
            // log is null until the daemon's first start creates the list, so a never-started
            // daemon leaves the box untouched.
            if (log == null)
                return;

            // Replacing the whole text, instead of appending, avoids duplicating lines already
            // shown before the tab was hidden.
            log_box.Text = string.Join("\r\n", log);
            // Moving the caret to the end and scrolling to it brings the newest lines into view.
            log_box.SelectionStart = log_box.TextLength;
            log_box.ScrollToCaret();
        }

        // Call this instead of manual start/stop.
        // Actions won't do anything from a non-resting state, like stopping during startup or vice versa.
        // Say, clicking twice really fast.
        private void action(object sender, EventArgs e)
        {
            daemon.start_stop().ConfigureAwait(false);
        }
    }
}
