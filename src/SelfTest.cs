/*
 * Runs an end-to-end self-check. It gathers a hardware snapshot through the PowerShell "Inventory"
 * step, validates it, checks notification rules against hand-built findings, runs the policy,
 * feature and remote-diagnosis test suites, then renders the main window off-screen to PNG files.
 * Each passing step appends a summary line to a list, and any failure throws. As a result,
 * test-results.txt is written only after every step succeeded. The same snapshot feeds the
 * remote-diagnosis tests and the window preview.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DriverPilot {
public static class SelfTest {
    public static async Task Run() {
        var checks = new List<string>();
        var json = await PowerShell.Run("Inventory", 180);
        // A null deserialization result is turned into an exception so that a failed inventory
        // aborts the run instead of causing a null dereference later.
        var snap = JsonSerializer.Deserialize<Snapshot>(json, Store.Json) ?? throw new Exception("Inventory returned null");
        if (snap.Devices.Count < 1 || string.IsNullOrEmpty(snap.Cpu)) throw new Exception("Hardware enumeration failed");
        checks.Add($"Hardware scan: {snap.Devices.Count} devices, {snap.Findings.Count} findings, {snap.Warnings.Count} warnings.");
        // Any missing detail section fails the run, and the inventory's warnings are included in
        // the message to show why.
        var d=snap.Details ?? throw new Exception("Detail inventory missing"); if(d.Cpu==null||d.Memory==null||d.Storage==null||d.Platform==null||d.Gpus==null)throw new Exception("Detail inventory incomplete: "+string.Join("; ",snap.Warnings)); checks.Add($"Detail inventory: {d.Memory.Modules?.Count??0} memory modules, {d.Gpus.Count} display adapters, {d.Storage.Disks?.Count??0} disks, nvidia-smi rows {d.NvidiaSmi?.Count??0}.");
        if (Rules.ShouldNotify(new Finding("disabled","WLAN","disabled","Info","","",1,null,null,"",0,0), new Preferences())) throw new Exception("Disabled device notification regression");
        var acked = new Preferences(); acked.Ignored.Add("ignored");
        if (Rules.ShouldNotify(new Finding("ignored","Known","known","Warnung","","",1,null,null,"",0,0), acked)) throw new Exception("Known issue notification regression");
        // Uses the same preferences as the previous check, so suppression is shown to depend on
        // the ignored id rather than silencing all warnings.
        if (!Rules.ShouldNotify(new Finding("new","Fault","fault","Warnung","","",1,null,null,"",0,0), acked)) throw new Exception("New fault notification failed");
        checks.Add("Notifications: informational and acknowledged findings suppressed; new warnings enabled.");
        checks.Add(await PowerShell.Run("PolicyTests", 180));
        checks.Add(FeatureTests.Run());
        checks.Add(RemoteDiagnosisTests.Run(snap));
        checks.Add("Codex tests skipped: app-server starts only for an explicit user action in the app.");
        var window = new MainWindow();
        window.LoadPreview(snap);
        var control = (FrameworkElement)window.Content;
        // The window is never shown, so layout must be forced by hand; otherwise
        // RenderTargetBitmap would render an unarranged tree.
        control.Measure(new Size(1280, 850));
        control.Arrange(new Rect(0, 0, 1280, 850));
        control.UpdateLayout();
        // At 96 DPI one device-independent unit equals one pixel, so the bitmap matches the 1280 x
        // 850 layout exactly.
        var bitmap = new RenderTargetBitmap(1280, 850, 96, 96, PixelFormats.Pbgra32);
        bitmap.Render(control);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        using (var stream = File.Create(Path.Combine(AppContext.BaseDirectory, "preview.png"))) encoder.Save(stream);
        checks.Add("WPF overview rendered at 1280 x 850.");
        foreach (var page in new[]{1,2,3,4,5,6,8,9,10,11}) {
            window.SelectPreviewPage(page);
            control.Measure(new Size(1000,700)); control.Arrange(new Rect(0,0,1000,700)); control.UpdateLayout();
            var b2=new RenderTargetBitmap(1000,700,96,96,PixelFormats.Pbgra32); b2.Render(control);
            var e2=new PngBitmapEncoder(); e2.Frames.Add(BitmapFrame.Create(b2));
            // The using declaration disposes each file stream at the end of its loop iteration.
            using var s2=File.Create(Path.Combine(AppContext.BaseDirectory,$"preview-{page}.png")); e2.Save(s2);
        }
        checks.Add("All ten additional WPF pages rendered at minimum size 1000 x 700.");
        window.StopForTest();
        File.WriteAllText(Path.Combine(AppContext.BaseDirectory, "test-results.txt"), string.Join(Environment.NewLine, checks));
    }
}
}
