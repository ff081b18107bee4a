/*
 * Main either forwards its command-line words to an already running copy through a named pipe and
 * quits, or creates the Maid context and runs it. The Maid loads daemon definitions from the
 * registry and builds the window. It then starts a thread that serves the pipe, turning each
 * message into an exit, start, stop or restart of one daemon. With --auto, every daemon is started
 * at the first idle moment. On application exit the pipe thread is cancelled, each running daemon
 * is stopped and awaited in turn, and the thread is joined.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Text;

namespace DaemonMaid
{
    /// <summary>
    ///  Holds the main application context and has a separate thread that listens to incoming commands
    ///  that might not come through standard input.
    /// </summary>
    public class Maid : ApplicationContext
    {
        private Window window; // top level UI
        private Thread messages_thread; // thread handling commands
        /// <summary>
        /// Cancelled in exit to break message_loop out of its wait for a client.
        /// </summary>
        private CancellationTokenSource messages_cancel;

        /// <summary>
        /// Filled once by load_config in the constructor; Window, message_loop, startup and exit
        /// all read it.
        /// </summary>
        internal List<Daemon> daemons;

        public Maid()
        {
            daemons = new List<Daemon>();
            // Must precede the Window construction, because the window builds its tabs and menu
            // from this list.
            load_config(); // Read any specified daemons from the registry
            // Under Mono each daemon holds a pool thread while it waits for the process to exit,
            // and the output reads keep another busy, so the pool must have room left for the
            // pipe's accept.
            ThreadPool.SetMinThreads(Environment.ProcessorCount + 2 * daemons.Count, Environment.ProcessorCount);

            window = new Window(this);
            Application.ApplicationExit += exit;

            // Start the thread
            messages_thread = new Thread(message_loop);
            messages_cancel = new CancellationTokenSource();
            // A thread created this way is a foreground thread, so exit has to cancel and join it
            // before the process can end.
            messages_thread.Start();
        }

        /// <summary>
        ///  Read registry.
        /// </summary>
        private void load_config()
        {
            // System-wide keys and user-specific keys
            load_config_key(Registry.LocalMachine);
            // Machine-wide entries are added before per-user ones, and both are appended, so a key
            // name present under both hives yields two daemons.
            load_config_key(Registry.CurrentUser);
            // Each subkey holds the name and location of one daemon.
            // HKEY/Software/daemon-maid/<daemon>/
            //       (default)       : string - The actual name to be displayed [optional]
            //       StartExe        : string - The filepath to the executable to be started
            //       StartArgs       : string - Command line args for the start executable
            //       StopExe         : string - The executable to stop the daemon [optional]
            //       StopArgs        : string - Command line args for the stop executable [optional]
        }

        /// <summary>
        ///  Read registry and populate daemon list.
        /// </summary>
        private void load_config_key(RegistryKey key)
        {
            // Opened read-only; if the key is absent, this hive contributes no daemons.
            using var config_key = key.OpenSubKey(@"Software\daemon-maid");
            if (config_key == null)
                return;

            foreach (var key_name in config_key.GetSubKeyNames())
                load_daemon(config_key, key_name);
        }

        /// <summary>
        ///  Adds a daemon to the list. Returns silently if the data isn't complete.
        /// </summary>
        private void load_daemon(RegistryKey config_key, string key_name)
        {
            using var key = config_key.OpenSubKey(key_name);

            // StartExe is the only required value; a subkey without it is skipped, while the other
            // values may be null and are passed on as null.
            var start_exe = key.GetValue("StartExe")?.ToString();
            if (start_exe == null)
                return;

            var start_args = key.GetValue("StartArgs")?.ToString();
            var stop_exe = key.GetValue("StopExe")?.ToString();
            var stop_args = key.GetValue("StopArgs")?.ToString();
            // GetValue(null) reads the key's default value; Daemon falls back to the key name when
            // it is null.
            var display_name = key.GetValue(null)?.ToString();
            daemons.Add(new Daemon(key_name, display_name, start_exe, start_args, stop_exe, stop_args));
        }

        /// <summary>
        ///  Handles messages that the second instance receives and then sends to the first.
        /// </summary>
        private void message_loop()
        {
            // One instance, byte mode, current user only; the client in Main connects to the
            // same name.
            var pipe = new NamedPipeServerStream("daemon-maid", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
            while (!messages_cancel.IsCancellationRequested)
            {
                try
                {
                    // Get a message from the second instance
                    pipe.WaitForConnectionAsync().Wait(messages_cancel.Token);
                    var buffer = new byte[1024];
                    pipe.Read(buffer);
                    // One read of up to 1024 bytes; the unused tail of the buffer stays zero and
                    // is trimmed off after decoding.
                    var message = Encoding.UTF8.GetString(buffer).TrimEnd('\0');

                    // Find daemon if referenced
                    var args = message.Split(" ");
                    Daemon daemon = null;
                    if (args.Length > 1)
                        daemon = daemons.FirstOrDefault(d => d.name == args[1]);

                    switch (args[0])
                    {
                        // Shut the app down
                        case "daemon-stop":
                            // Shuts down the whole running copy, not a single daemon.
                            Application.Exit();
                            break;

                        case "start":
                            // The _safe variants act only in a state that suits the action, so an
                            // out-of-order command is ignored instead of throwing IllegalState.
                            daemon?.start_safe();
                            break;

                        case "stop":
                            daemon?.stop_safe();
                            break;

                        case "restart":
                            daemon?.restart_safe();
                            break;
                    }

                    // Disconnecting frees the single pipe instance so the next client can connect.
                    pipe.Disconnect();
                }
                catch (OperationCanceledException)
                {
                    // Reached when exit cancels the wait; the loop condition is then false and the
                    // thread ends.
                    pipe.Close();
                }
                catch (Exception)
                {
                    // Reinitialize the pipe before losing this thread
                    try
                    {
                        pipe.Close();
                    }
                    catch (Exception)
                    {
                    }
                    pipe = new NamedPipeServerStream("daemon-maid", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.CurrentUserOnly);
                }
            }
        }

        /// <summary>
        ///  Tries to start up by queueing onto idle.
        /// </summary>
        private void startup(object sender, EventArgs e)
        {
            // Unsubscribing first makes this run once, on the first idle after Application.Run
            // starts, when the window and pipe thread already exist.
            Application.Idle -= startup;
            // start_safe skips any daemon that is not Stopped or in Error.
            daemons.ForEach(d => d.start_safe());
        }

        /// <summary>
        ///  Shuts down the message pipe and any daemons being tracked when the application quits.
        /// </summary>
        private void exit(object sender, EventArgs e)
        {
            // Cancelling first stops the pipe thread from taking new commands while the daemons
            // are being stopped.
            messages_cancel.Cancel();
            // Each stop is waited on in turn, so the program does not finish until every stop
            // command or kill has completed. It runs on the thread pool, since its awaits would
            // otherwise resume on this UI thread, which is blocked in Wait.
            daemons.ForEach(d => Task.Run(d.stop_safe).Wait());
            messages_thread.Join();
        }

        /// <summary>
        ///  Opens the app, possibly passing messages to the main instance and closing.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.SetHighDpiMode(HighDpiMode.SystemAware);
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // Only meaningful when no other arguments are given; with commands present, no main
            // instance is started.
            bool auto_mode = false; // true implies daemon startup
            var messages = new Queue<string>(); // messages to send to the main instance if there is one

            // Check arguments
            foreach (var arg in args)
            {
                // Every argument except --auto becomes part of the message, e.g. "--auto stop web"
                // sends "stop web" and starts nothing locally.
                switch (arg)
                {
                    // Flag for daemon startup
                    case "--auto":
                        auto_mode = true;
                        break;

                    // Daemon manipulation args
                    default:
                        messages.Enqueue(arg);
                        break;
                }
            }

            // Send message to main instance if present
            if (messages.Count > 0)
            {
                using var pipe = new NamedPipeClientStream(".", "daemon-maid", PipeDirection.InOut, PipeOptions.CurrentUserOnly);
                // Connect waits up to five seconds for the running copy's pipe server to accept;
                // with no running copy, nothing is sent and the exit code is 1.
                try
                {
                    pipe.Connect(5000);
                }
                catch (TimeoutException)
                {
                    Environment.ExitCode = 1;
                    return;
                }
                pipe.Write(Encoding.UTF8.GetBytes(string.Join(" ", messages)));
                pipe.Close();
            }
            else
            {
                // Start new main instance
                var context = new Maid();

                // Start every daemon at the first idle moment
                if (auto_mode)
                    Application.Idle += context.startup;

                // Open first UI instance
                Application.Run(context);
            }
        }
    }
}
