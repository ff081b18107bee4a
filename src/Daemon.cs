/*
 * Wraps one supervised program as a state machine of Stopped, Starting, Started, Stopping and
 * Error. start launches the executable with its output redirected into a log list. stop runs the
 * stop command or kills the process, then waits for it, and the process's Exited event settles the
 * state to Stopped or Error. Every change goes through the state setter, which checks the
 * transition and raises StateChanged on the calling thread. The plain methods throw IllegalState
 * from a wrong state; the _safe variants check first and do nothing instead.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Threading.Tasks;

namespace DaemonMaid
{
    /// <summary>
    ///  Allows control of a daemon process from the registry.
    /// </summary>
    public class Daemon
    {
        /// <summary>
        ///  Thrown when someone attempts to change state in a stupid way.
        /// </summary>
        public class IllegalState : Exception { }

        public enum State
        {
            Stopped,
            Starting,
            Started,
            Stopping,
            Error
        }

        public delegate void StateChangedDelegate(State old_state, State new_state);
        public delegate void LogUpdatedDelegate(string new_line);
        /// <summary>
        /// Raised synchronously by the state setter, possibly on the thread that delivers the
        /// process's Exited event, so handlers cannot assume the UI thread.
        /// </summary>
        public event StateChangedDelegate StateChanged;
        /// <summary>
        /// Raised from add_log on the thread that reads the process output.
        /// </summary>
        public event LogUpdatedDelegate LogUpdated;

        private string key_name; // So that it can be distinctly identified
        private string start_exe;
        private string start_args;
        private string stop_exe;
        private string stop_args;
        public string name { get; private set; } // The human-readable name to display in UI

        private State state_;
        public State state
        {
            get
            {
                return state_;
            }

            // Allowed moves are Stopped or Error to Starting, Starting to Started, Started to
            // Stopping, Stopping to Stopped, and any state to Error; e.g. setting Stopped while
            // Started throws.
            private set
            {
                // ignore repeats
                if (value == state_)
                    return;

                // Force the correct state transitions
                switch (value)
                {
                    case State.Stopped:
                        if (state_ != State.Stopping)
                            throw new IllegalState();
                        break;

                    case State.Starting:
                        if (state_ is not (State.Stopped or State.Error))
                            throw new IllegalState();
                        break;

                    case State.Started:
                        if (state_ != State.Starting)
                            throw new IllegalState();
                        break;

                    case State.Stopping:
                        if (state_ != State.Started)
                            throw new IllegalState();
                        break;


                    // These two can come from any state
                    case State.Error:
                    default:
                        break;
                }

                // Set our state and alert any listeners
                var old_state = state_;
                state_ = value;
                StateChanged?.Invoke(old_state, state_);
            }
        }

        private Process start_process;
        /// <summary>
        /// Null until the first start; each start replaces it, so the log only holds the latest
        /// run's output.
        /// </summary>
        private List<string> log_lines;
        public ReadOnlyCollection<string> log
        {
            get
            {
                // AsReadOnly wraps the live list, so readers see lines added after the call.
                return log_lines?.AsReadOnly();
            }
        }

        public Daemon(string key_name, string name, string start_exe, string start_args,
                      string stop_exe, string stop_args)
        {
            this.key_name = key_name;
            // The display name falls back to the registry key name when the default value is
            // absent.
            this.name = name ?? key_name;
            this.start_exe = start_exe;
            this.start_args = start_args;
            this.stop_exe = stop_exe;
            this.stop_args = stop_args;
            // Assigned through the field to bypass the transition checks for the initial state.
            state_ = State.Stopped;
        }

        /// <summary>
        ///  Runs the daemon process. Doesn't run stop exe or kill the process if not stopped from the outside.
        /// </summary>
        public void start()
        {
            // Throws IllegalState before any process is created unless the state is Stopped or
            // Error.
            state = State.Starting;
            try
            {
                log_lines = new List<string>();
                start_process = new Process();
                start_process.StartInfo.UseShellExecute = false;
                start_process.StartInfo.FileName = start_exe;
                start_process.StartInfo.Arguments = start_args;
                start_process.StartInfo.CreateNoWindow = true;
                start_process.StartInfo.RedirectStandardOutput = true;
                // Needed for Exited to be raised when the process ends.
                start_process.EnableRaisingEvents = true;
                start_process.OutputDataReceived += add_log;
                start_process.Exited += exited;
                start_process.Start();
                // Must follow Start; from here on, each output line reaches add_log.
                start_process.BeginOutputReadLine();
                // Marked Started as soon as the launch succeeds, without waiting for any sign that
                // the program is ready.
                state = State.Started;
            }
            catch (Exception)
            {
                // A failed launch, e.g. a missing file, leaves the daemon in Error, from which it
                // can be started again.
                state = State.Error;
            }
        }

        /// <summary>
        ///  Stops the daemon process. Runs the stop exe if specified, otherwise kills the start process.
        /// </summary>
        public async Task stop()
        {
            state = State.Stopping;
            try
            {
                // Run stop exe if present
                if (stop_exe != null || stop_args != null)
                {
                    var stop_process = new Process();
                    stop_process.StartInfo.UseShellExecute = false;
                    stop_process.StartInfo.FileName = stop_exe ?? start_exe;
                    stop_process.StartInfo.Arguments = stop_args;
                    stop_process.StartInfo.CreateNoWindow = true;

                    stop_process.Start();
                    // The stop command is waited on before waiting for the daemon's own process.
                    await stop_process.WaitForExitAsync();
                    stop_process.Close();
                }
                else // otherwise, kill it
                {
                    start_process.Kill();
                }
                // Both branches wait for the daemon's process to end; the exited handler, not this
                // method, moves the state to Stopped or Error.
                await start_process.WaitForExitAsync();
                start_process.Close();
            }
            catch (Exception)
            {
                // Any failure while stopping leaves the daemon in Error.
                state = State.Error;
            }
        }

        /// <summary>
        ///  Starts the daemon process unless it is already running, in which case it will be stopped.
        /// </summary>
        public async Task start_stop()
        {
            switch (state)
            {
                case State.Stopped:
                case State.Error:
                    start();
                    break;

                case State.Started:
                    await stop();
                    break;

                // Starting and Stopping are rejected, so a request made during a transition throws
                // instead of overlapping with it.
                default:
                    throw new IllegalState();
            }
        }

        /// <summary>
        ///  Stops then starts a daemon.
        /// </summary>
        public async Task restart()
        {
            // stop throws IllegalState unless the state is Started, so restart is only valid from
            // there.
            await stop();
            start();
        }

        /// <summary>
        ///  Starts the daemon, ignoring illegal states.
        /// </summary>
        public void start_safe()
        {
            switch (state)
            {
                case State.Stopped:
                case State.Error:
                    start();
                    break;
            }
        }

        /// <summary>
        ///  Stops the daemon, ignoring illegal states.
        /// </summary>
        public async Task stop_safe()
        {
            switch (state)
            {
                case State.Started:
                    await stop();
                    break;
            }
        }

        /// <summary>
        /// Unlike restart, also starts a daemon that is Stopped or in Error without stopping it
        /// first.
        /// </summary>
        public async Task restart_safe()
        {
            if (state == State.Started)
                await stop();

            // Start again once it is at rest
            if (state is State.Stopped or State.Error)
                start();
        }

        private void add_log(object sender, DataReceivedEventArgs e)
        {
            // The line also goes to the list that the log property exposes, so a tab shown later
            // can reload it. The null that marks the end of the output is no line.
            if (e.Data == null)
                return;
            log_lines.Add(e.Data);
            LogUpdated?.Invoke(e.Data);
        }

        private void exited(object sender, EventArgs e)
        {
            // Read before any assignment below, since those assignments change state.
            var stopping = state == State.Stopping;
            // During a requested stop, an exit code of 0 or the kill that stands in for a missing
            // stop command counts as Stopped; a nonzero code after the stop command, or an exit
            // that no stop requested, e.g. a crash while Started, gives Error.
            if ((start_process.ExitCode == 0 || stop_exe == null && stop_args == null) && stopping)
            {
                state = State.Stopped;
            }
            else
            {
                state = State.Error;
            }

            // During a stop, stop() closes the process after its own wait, so it is closed here
            // only for exits that no stop requested.
            if (!stopping)
            {
                start_process.Close();
            }
        }

        /// <summary>
        /// True in the resting states where start_stop acts, false while Starting or Stopping.
        /// </summary>
        public bool actionable
        {
            get => state switch
            {
                State.Stopped => true,
                State.Started => true,
                State.Error => true,
                _ => false,
            };
        }
    }
}
