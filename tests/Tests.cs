/*
 * Runs the program's jobs the way Main joins them: a Maid on its own UI thread for the window and
 * tray jobs, then DaemonMaid.exe itself for --auto, the pipe commands and daemon-stop. The daemons
 * are shell scripts listed in Mono's registry under a temporary home. Ends with "N passed, N failed".
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using DaemonMaid;

static class Tests
{
    /// <summary>
    /// The temporary folder, which is also HOME for the inner run, holds the registry, daemon.sh
    /// and the .pid and .stopped files the scripts write.
    /// </summary>
    static string dir;
    /// <summary>
    /// The counters are raised by test; the exit code is 0 only when failed stays zero.
    /// </summary>
    static int passed, failed;

    static int Main()
    {
        // Both processes compute the same path. The outer one sets HOME to exactly this string,
        // which is how the inner one recognises itself.
        dir = Path.Combine(Path.GetTempPath(), "daemon-maid-tests");
        // Mono finds the user's registry through HOME as read when it starts, so the tests run
        // again in a second process whose home is a new temporary folder.
        if (Environment.GetEnvironmentVariable("HOME") != dir)
        {
            // A folder left by an earlier run is removed, so the registry and pid files start
            // empty.
            if (Directory.Exists(dir))
                Directory.Delete(dir, true);
            Directory.CreateDirectory(dir);
            // UseShellExecute must be false for the EnvironmentVariables change to reach the
            // child.
            var info = new ProcessStartInfo("mono", Assembly.GetExecutingAssembly().Location) { UseShellExecute = false };
            info.EnvironmentVariables["HOME"] = dir;
            var tests = Process.Start(info);
            // The outer process passes the inner run's exit code on as its own, so a failure count
            // above zero still surfaces as exit code 1.
            tests.WaitForExit();
            Directory.Delete(dir, true);
            return tests.ExitCode;
        }
        // daemon.sh writes its pid to "$1.pid" and prints a numbered line every 0.1 s. On TERM it
        // prints bye and exits with code $2, or 0 if $2 is not given.
        File.WriteAllText(Path.Combine(dir, "daemon.sh"),
            "echo $$ > \"$1.pid\"\ntrap 'echo bye; exit ${2:-0}' TERM\ni=0\nwhile :; do i=$((i+1)); echo \"line $i\"; sleep 0.1; done\n");
        // alpha has a shown name and a stop command that marks alpha.stopped and kills the pid
        // from its file. beta has neither. crash runs sh -c and exits 3. nostart has no StartArgs,
        // and the window test expects it not to be listed.
        list("alpha", "Alpha", $"{dir}/daemon.sh {dir}/alpha", "/bin/sh", $"-c \"echo x >> {dir}/alpha.stopped; kill $(cat {dir}/alpha.pid)\"");
        list("beta", null, $"{dir}/daemon.sh {dir}/beta", null, null);
        list("crash", null, "-c \"echo boom; exit 3\"", null, null);
        list("nostart", null, null, "/bin/true", null);

        test("rules: wrong moves throw IllegalState, the _safe variants ignore them", rules_illegal_state);
        test("rules: a failed launch and an exit nobody asked for give Error", rules_error);
        test("rules: a requested stop that exits nonzero gives Error", rules_stop_nonzero);
        window_jobs();
        program_jobs();

        Console.WriteLine($"{passed} passed, {failed} failed");
        return failed == 0 ? 0 : 1;
    }

    /// <summary>
    /// Each daemon is a subkey under Software\daemon-maid, with its shown name in the default
    /// value. StartExe is written only together with StartArgs and is always /bin/sh.
    /// </summary>
    static void list(string key, string name, string start_args, string stop_exe, string stop_args)
    {
        // Closing the key writes it to disk, where the program started later reads it.
        using var k = Registry.CurrentUser.CreateSubKey(@"Software\daemon-maid\" + key);
        if (name != null) k.SetValue("", name);
        if (start_args != null) k.SetValue("StartExe", "/bin/sh");
        if (start_args != null) k.SetValue("StartArgs", start_args);
        if (stop_exe != null) k.SetValue("StopExe", stop_exe);
        if (stop_args != null) k.SetValue("StopArgs", stop_args);
    }

    // Rules of Daemon's state machine

    static void rules_illegal_state()
    {
        // The state rules use their own pid names (n, m, q, z), separate from the listed daemons.
        // Wait() wraps the IllegalState in an AggregateException, which is why throws also checks
        // InnerException.
        var d = new Daemon("n", null, "/bin/sh", $"{dir}/daemon.sh {dir}/n", null, null);
        throws(() => d.stop().Wait());
        throws(() => d.restart().Wait());
        d.stop_safe().Wait();
        check(d.state == Daemon.State.Stopped, "stop_safe changed a stopped daemon");
        d.start();
        // The pid taken here is compared later to show that start_safe did not launch a second
        // script.
        var pid = pid_of("n");
        throws(d.start);
        d.start_safe();
        check(d.state == Daemon.State.Started && pid_of("n") == pid, "start_safe acted on a started daemon");
        // n has no stop command, so stop has to end the process itself; alive then checks /proc.
        d.stop().Wait();
        check(!alive(pid), "the daemon still runs");
    }

    static void rules_error()
    {
        // The executable does not exist, so the state is checked right after start with no
        // waiting.
        var missing = new Daemon("m", null, dir + "/missing", null, null, null);
        missing.start();
        check(missing.state == Daemon.State.Error, "a failed launch is " + missing.state);
        // /bin/true exits 0 on its own. The Error state appears only once the exit is noticed, so
        // it is polled.
        var quits = new Daemon("q", null, "/bin/true", null, null, null);
        quits.start();
        wait(() => quits.state == Daemon.State.Error, "an exit with code 0 that nobody asked for gave " + quits.state);
    }

    static void rules_stop_nonzero()
    {
        // The second script argument 5 makes the TERM trap exit with code 5. The stop command
        // sends that TERM through the pid file.
        var d = new Daemon("z", null, "/bin/sh", $"{dir}/daemon.sh {dir}/z 5", "/bin/sh", $"-c \"kill $(cat {dir}/z.pid)\"");
        d.start();
        // Waits for the pid file, so the stop command's cat finds it.
        pid_of("z");
        d.stop().Wait();
        check(d.state == Daemon.State.Error, "a stop with exit code 5 gave " + d.state);
    }

    // The window and tray jobs, through a Maid run as Main runs it

    static Control ui;

    /// <summary>
    /// Invoke runs the action on the UI thread and blocks until it finishes, because the controls
    /// belong to that thread.
    /// </summary>
    static void on_ui(Action action) => ui.Invoke(action);

    static T on_ui<T>(Func<T> func) => (T)ui.Invoke(func);

    /// <summary>
    /// Reads a private instance field by reflection; an unknown name leaves GetField null and the
    /// call throws.
    /// </summary>
    static T field<T>(object o, string name) =>
        (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);

    static void window_jobs()
    {
        Maid maid = null;
        var ready = new ManualResetEvent(false);
        var ui_thread = new Thread(() =>
        {
            maid = new Maid();
            // ready is set only after the handle exists; Invoke on a control without a handle
            // would throw.
            ui = new Control();
            ui.CreateControl();
            ready.Set();
            // Blocks this thread until the program exits; the Exit test joins it.
            Application.Run(maid);
        });
        // Windows Forms needs its UI thread in a single-threaded apartment.
        ui_thread.SetApartmentState(ApartmentState.STA);
        ui_thread.Start();
        ready.WaitOne();
        var window = field<Form>(maid, "window");
        var daemons = field<List<Daemon>>(maid, "daemons");
        var tabs = field<TabControl>(window, "tab_control");
        var menu = field<ContextMenuStrip>(window, "menu");
        // Alpha comes from the key's default value, while beta has no name and keeps its key name.
        Daemon alpha = daemons.FirstOrDefault(d => d.name == "Alpha"), beta = daemons.FirstOrDefault(d => d.name == "beta");
        TabPage tab(Daemon d) => on_ui(() => tabs.TabPages.Cast<TabPage>().First(t => t.Text == d.name));
        // The submenu indexes used here are 0 for the state text, 2 for Start/Stop and 3 for
        // Restart.
        ToolStripMenuItem sub(Daemon d, int i) =>
            on_ui(() => (ToolStripMenuItem)menu.Items.OfType<DaemonMenuItem>().First(m => m.Text == d.name).DropDownItems[i]);
        string text(object c) => on_ui(() => c is Control k ? k.Text : ((ToolStripItem)c).Text);

        test("start: one tab and one tray submenu per listed daemon", () =>
        {
            var names = string.Join(",", daemons.Select(d => d.name).OrderBy(n => n));
            check(names == "Alpha,beta,crash", "daemons " + names);
            check(on_ui(() => string.Join(",", tabs.TabPages.Cast<TabPage>().Select(t => t.Text).OrderBy(n => n))) == names, "tabs differ");
            var items = on_ui(() => menu.Items.Cast<ToolStripItem>().Select(i => i is ToolStripSeparator ? "-" : i.Text).ToList());
            // Seven entries: Show, one more item, the three daemon submenus at positions 2 to 4,
            // and two more items ending with Exit.
            check(items.First() == "Show" && items.Last() == "Exit" && items.Count == 7 && string.Join(",", items.Skip(2).Take(3).OrderBy(n => n)) == names, "menu " + string.Join(",", items));
        });

        test("Show from the tray; closing the window only hides it", () =>
        {
            on_ui(field<ToolStripMenuItem>(window, "show_item").PerformClick);
            check(on_ui(() => window.Visible), "Show left the window hidden");
            // Close is expected to hide the window, not dispose it, so Show can bring the same
            // window back.
            on_ui(window.Close);
            check(on_ui(() => !window.Visible && !window.IsDisposed), "the close did not just hide");
            on_ui(field<ToolStripMenuItem>(window, "show_item").PerformClick);
            check(on_ui(() => window.Visible && tabs.TabCount == 3), "shown again differently");
        });

        test("start and stop from the tab button and the tray submenu, with state shown", () =>
        {
            on_ui(() => tabs.SelectedTab = tab(alpha));
            var button = field<Button>(tab(alpha), "action_button");
            var label = field<Label>(tab(alpha), "status_label");
            on_ui(button.PerformClick);
            // The failure message is built before polling starts, so it reports the label as it
            // was at that moment. wait polls up to 100 times at 100 ms.
            wait(() => text(label) == "Started" && text(button) == "Stop" && text(sub(alpha, 0)) == "Started", "tab after start: " + text(label));
            var pid = pid_of("alpha");
            on_ui(button.PerformClick);
            wait(() => text(label) == "Stopped" && text(button) == "Start" && text(sub(alpha, 2)) == "Start", "tab after stop: " + text(label));
            // alpha.stopped exists only if alpha's stop command ran.
            check(File.Exists(dir + "/alpha.stopped") && !alive(pid), "the stop command did not stop it");

            // beta has no stop command, so Stop from the submenu has to end its process directly.
            on_ui(sub(beta, 2).PerformClick);
            wait(() => beta.state == Daemon.State.Started && text(sub(beta, 0)) == "Started", "beta after start: " + beta.state);
            pid = pid_of("beta");
            on_ui(sub(beta, 2).PerformClick);
            wait(() => beta.state == Daemon.State.Stopped && text(sub(beta, 0)) == "Stopped", "beta after kill: " + beta.state);
            check(!alive(pid), "beta still runs");
        });

        test("a crashing daemon ends in Error in its tab", () =>
        {
            var crash = daemons.First(d => d.name == "crash");
            on_ui(() => tabs.SelectedTab = tab(crash));
            // crash exits 3 without being asked, which must show as Error.
            on_ui(field<Button>(tab(crash), "action_button").PerformClick);
            wait(() => text(field<Label>(tab(crash), "status_label")) == "Error", "crash is " + crash.state);
        });

        test("restart from the tray submenu", () =>
        {
            // alpha was stopped by the earlier test, so item 2 starts it here.
            on_ui(sub(alpha, 2).PerformClick);
            var pid = pid_of("alpha");
            on_ui(sub(alpha, 3).PerformClick);
            // A restarted script rewrites alpha.pid with a new pid.
            wait(() => File.Exists(dir + "/alpha.pid") && pid_of("alpha") != pid && alpha.state == Daemon.State.Started, "not restarted: " + alpha.state);
        });

        test("output is added live while the tab is shown and reloaded when it is shown again", () =>
        {
            on_ui(() => tabs.SelectedTab = tab(alpha));
            var box = field<TextBox>(tab(alpha), "log_box");
            var before = text(box).Length;
            // The new text must end with the daemon's last logged line.
            wait(() => text(box).Length > before && text(box).EndsWith(alpha.log.Last()), "no live output");
            on_ui(() => tabs.SelectedTab = tab(beta));
            // alpha keeps logging while beta's tab is shown. Returning to alpha's tab must reload
            // the whole log. The minus one allows for a line arriving between the reload and the
            // count.
            Thread.Sleep(500);
            on_ui(() => tabs.SelectedTab = tab(alpha));
            check(on_ui(() => box.Text.Split(new[] { "\r\n" }, 0).Length >= alpha.log.Count - 1), "not reloaded");
        });

        test("Exit stops every running daemon and ends the program", () =>
        {
            // This starts beta again; alpha is still running from the restart test.
            on_ui(sub(beta, 2).PerformClick);
            var pids = new[] { pid_of("alpha"), pid_of("beta") };
            // Removing the marker means it can only reappear if Exit ran alpha's stop command.
            File.Delete(dir + "/alpha.stopped");
            on_ui(field<ToolStripMenuItem>(window, "exit_item").PerformClick);
            check(ui_thread.Join(20000), "Application.Run did not return");
            check(File.Exists(dir + "/alpha.stopped") && !pids.Any(alive), "a daemon still runs");
        });
    }

    // The jobs of DaemonMaid.exe started as a user starts it

    static Process run(params string[] args)
    {
        var exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DaemonMaid.exe");
        var p = Process.Start(new ProcessStartInfo("mono", exe + " " + string.Join(" ", args)) { UseShellExecute = false });
        // With no arguments or --auto, this is the long-running instance and is returned at once.
        // Any other command is a second instance that must end within 10 s, or it is killed.
        if (args.Length == 0 || args[0] == "--auto")
            return p;
        var ended = p.WaitForExit(10000);
        if (!ended)
            p.Kill();
        check(ended, "the second instance hangs");
        return p;
    }

    static void program_jobs()
    {
        // Old pid files are deleted so pid_of waits for the ones written by --auto.
        File.Delete(dir + "/alpha.pid");
        File.Delete(dir + "/beta.pid");
        var main = run("--auto");
        int alpha = 0, beta = 0;
        // The test passes if both pid files appear; pid_of throws otherwise.
        test("--auto starts every daemon", () =>
        {
            alpha = pid_of("alpha");
            beta = pid_of("beta");
        });

        test("a second instance forwards stop, start and restart NAME", () =>
        {
            File.Delete(dir + "/alpha.stopped");
            // run waits only for the forwarding instance to exit; the daemon stops later, so the
            // result is polled.
            run("stop", "Alpha");
            wait(() => File.Exists(dir + "/alpha.stopped") && !alive(alpha), "stop Alpha");
            File.Delete(dir + "/alpha.pid");
            run("start", "Alpha");
            alpha = pid_of("alpha");
            run("restart", "Alpha");
            wait(() => pid_of("alpha") != alpha, "restart Alpha");
            alpha = pid_of("alpha");
        });

        test("an unknown command or name is ignored", () =>
        {
            run("stop", "nobody");
            run("halt", "Alpha");
            // Commands match the shown name Alpha, so the key name alpha counts as unknown.
            run("stop", "alpha");
            Thread.Sleep(1000);
            check(alive(alpha) && alive(beta) && !main.HasExited, "something was stopped");
        });

        test("daemon-stop stops every running daemon and ends the program; a later command fails", () =>
        {
            run("daemon-stop");
            check(main.WaitForExit(20000), "the program still runs");
            check(!alive(alpha) && !alive(beta), "a daemon still runs");
            // With no running instance left, a command exits with code 1.
            check(run("start", "Alpha").ExitCode == 1, "a command with no running copy succeeded");
        });
        // Kills a main instance left running after a failed test.
        if (!main.HasExited)
            main.Kill();
    }

    // Helpers

    static void test(string name, Action body)
    {
        // One failing test is counted and reported, and the remaining tests still run.
        try
        {
            body();
            passed++;
            Console.WriteLine("pass: " + name);
        }
        catch (Exception e)
        {
            failed++;
            Console.WriteLine("FAIL: " + name + ": " + e.Message);
        }
    }

    static void check(bool ok, string why)
    {
        if (!ok)
            throw new Exception(why);
    }

    static void throws(Action action)
    {
        try
        {
            // Accepts IllegalState thrown directly, as start does, or wrapped by Task.Wait.
            action();
        }
        catch (Exception e) when (e is Daemon.IllegalState || e.InnerException is Daemon.IllegalState)
        {
            return;
        }
        throw new Exception("no IllegalState");
    }

    static void wait(Func<bool> ok, string why)
    {
        // About 10 s at most; the final ok() call decides the result even when the loop ran out.
        for (var i = 0; i < 100 && !ok(); i++)
            Thread.Sleep(100);
        check(ok(), why);
    }

    // Waits for the daemon script to write its process id.
    static int pid_of(string name)
    {
        var path = Path.Combine(dir, name + ".pid");
        int pid = 0;
        // TryParse fails on a file the script has only partly written, so the read is retried.
        wait(() => File.Exists(path) && int.TryParse(File.ReadAllText(path).Trim(), out pid), name + " did not start");
        return pid;
    }

    static bool alive(int pid)
    {
        var stat = "/proc/" + pid + "/stat";
        try
        {
            // A process counts as gone when its /proc entry is missing or its state field after
            // the command name is Z (zombie). A read can still fail if the process vanishes after
            // the Exists check.
            return File.Exists(stat) && !File.ReadAllText(stat).Contains(") Z ");
        }
        catch (IOException)
        {
            return false;
        }
    }
}
