/*
 * Chooses what the process does from its command-line switches. Each test switch runs its tests,
 * writes the result text or the exception text to a file, and exits with code 0 or 1. With no test
 * switch, startup may first wait for another process to end, then takes a global lifecycle gate.
 * It then either runs maintenance or opens the main window, allowing one desktop instance. The
 * remote transparency and system report tests are checked before base.OnStartup, and the remaining
 * switches after it.
 */
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows;
namespace DriverPilot;
public partial class App : Application
{
	private Mutex? single;

	protected override async void OnStartup(StartupEventArgs e)
	{
		if (e.Args.Contains("--remote-transparency-test"))
		{
			// Keeps the application alive across the awaited test, since no window opens, until
			// Shutdown is called.
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			var output = AppContext.BaseDirectory;
			int outputIndex = Array.IndexOf(e.Args, "--remote-transparency-output");
			// A folder given after the output switch replaces the base directory, so
			// "--remote-transparency-output out" writes to the full path of out. A switch with no
			// value after it is ignored.
			if (outputIndex >= 0 && outputIndex + 1 < e.Args.Length) output = Path.GetFullPath(e.Args[outputIndex+1]);
			try
			{
				Directory.CreateDirectory(output);
				var resultPath = Path.Combine(output,"remote-transparency-test-results.txt");
				File.WriteAllText(resultPath, await RemoteTransparencyTests.Run(output));
				Shutdown(0);
			}
			catch(Exception failure)
			{
				// Writing the failure file is guarded, so an unwritable folder still reaches
				// Shutdown(1).
				try { File.WriteAllText(Path.Combine(output,"remote-transparency-test-failure.txt"),failure.ToString()); } catch { }
				Shutdown(1);
			}
			return;
		}
		if (e.Args.Contains("--system-report-test"))
		{
			ShutdownMode = ShutdownMode.OnExplicitShutdown;
			var output = AppContext.BaseDirectory;
			int outputIndex = Array.IndexOf(e.Args, "--system-report-output");
			if (outputIndex >= 0 && outputIndex + 1 < e.Args.Length) output = Path.GetFullPath(e.Args[outputIndex + 1]);
			try
			{
				Directory.CreateDirectory(output);
				var backend = SystemReportTests.RunBackend();
				var result = backend + '\n' + await SystemReportTests.RunUi(output);
				File.WriteAllText(Path.Combine(output, "system-report-test-results.txt"), result);
				Shutdown(0);
			}
			catch (Exception failure)
			{
				try { File.WriteAllText(Path.Combine(output, "system-report-test-failure.txt"), failure.ToString()); } catch { }
				Shutdown(1);
			}
			return;
		}
		base.OnStartup(e);

		// Only the exact two-argument form waits. For example, "--wait-for 1234" waits up to 20
		// seconds for process 1234 to exit.
		if (e.Args.Length == 2 && e.Args[0] == "--wait-for" && int.TryParse(e.Args[1], out int processId))
		{
			try
			{
				using var waitingProcess = Process.GetProcessById(processId);
				await waitingProcess.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(20));
			}
			catch (ArgumentException)
			{
				// Der ursprüngliche Prozess ist bereits beendet.
			}
			catch
			{
				// A timeout, or any error other than the already-exited case, ends startup with
				// code 1.
				Shutdown(1);
				return;
			}
		}

		if (e.Args.Contains("--manufacturer-test"))
		{
			try
			{
				var resultPath = Path.Combine(AppContext.BaseDirectory, "manufacturer-test-results.txt");
				File.WriteAllText(resultPath, await ManufacturerTests.Run());
				Shutdown(0);
			}
			catch (Exception failure)
			{
				File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "manufacturer-test-failure.txt"), failure.ToString());
				Shutdown(1);
			}
			return;
		}

		if (e.Args.Contains("--pipe-fixture"))
		{
			try
			{
				await TransportTests.EmitFixture();
				Shutdown(0);
			}
			catch
			{
				Shutdown(1);
			}
			return;
		}

		if (e.Args.Contains("--transport-test"))
		{
			try
			{
				var resultPath = Path.Combine(AppContext.BaseDirectory, "transport-test-results.txt");
				File.WriteAllText(resultPath, await TransportTests.Run());
				Shutdown(0);
			}
			catch (Exception failure)
			{
				File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "transport-test-failure.txt"), failure.ToString());
				Shutdown(1);
			}
			return;
		}

		if (e.Args.Contains("--self-test"))
		{
			try
			{
				await SelfTest.Run();
				Shutdown(0);
			}
			catch (Exception failure)
			{
				File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "test-failure.txt"), failure.ToString());
				Shutdown(1);
			}
			return;
		}

		LifecycleGate? gate;
		// Startup ends with code 1 if the gate cannot be taken or throws.
		try { gate = LifecycleGate.TryEnter("Global\\DriverPilot.UninstallLifecycle"); }
		catch { Shutdown(1); return; }
		if (gate == null) { Shutdown(1); return; }
		// The using scope releases the gate on every way out of the method.
		using var gateScope = gate;

		DispatcherUnhandledException += (_, args) =>
		{
			// Marking the exception handled keeps the application running after it is logged and
			// shown.
			Store.Log("Fehler", args.Exception.Message); MessageBox.Show(args.Exception.Message, "DriverPilot"); args.Handled = true;
		};

		if (e.Args.Contains("--maintenance"))
		{
			// Releases the gate before the long maintenance run instead of holding it throughout.
			gate.Dispose();
			try { await PowerShell.Run("Maintenance", 10800); Shutdown(0); }
			catch (Exception failure) { Store.Log("Wartungsfehler", failure.Message); Shutdown(1); }
			return;
		}

		// The mutex stays held until OnExit. A second instance finds it already created and quits.
		single = new Mutex(true, "Local\\DriverPilot.Desktop", out bool createdNew);
		if (!createdNew)
		{
			MessageBox.Show("DriverPilot läuft bereits. Öffne es über das Symbol im Infobereich.");
			Shutdown(); return;
		}
		// Releases the gate only after the single-instance check has passed.
		gate.Dispose();
		var window = new MainWindow();
		MainWindow = window;
		// With --tray the window stays hidden, but initialization still runs.
		if (!e.Args.Contains("--tray")) window.Show();
		await window.InitializeAsync();
	}

	protected override void OnExit(ExitEventArgs e)
	{
		// single is null on the test and maintenance paths, hence the null check.
		single?.Dispose();
		base.OnExit(e);
	}
}
