using System.Reflection;
using System.Runtime.Loader;
using Mono.Cecil;

namespace WorkSkin.Windows;

public class EngineClientTests
{
    /// <summary>Process ids of running injectors started for this port.</summary>
    private static int[] Injectors(int port) =>
        Directory.EnumerateDirectories("/proc")
            .Select(Path.GetFileName)
            .Where(name => int.TryParse(name, out _))
            .Where(name =>
            {
                // A process can exit between the listing and this read. The trailing NUL keeps
                // port 4587 from matching 45871.
                try { return File.ReadAllText($"/proc/{name}/cmdline").Contains($"injector.js\0--port\0{port}\0"); }
                catch (IOException) { return false; }
            })
            .Select(name => int.Parse(name!))
            .ToArray();

    [Fact]
    public async Task ApplyReturnsWhatTheEngineComputedFromTheTheme()
    {
        // SetMany merges into this file, so the name written here survives into the engine's
        // result.
        File.WriteAllText(AppPaths.ThemePath, """{"name":"夜色"}""");
        ThemeSnapshot.SetMany(new Dictionary<string, object> { ["video"] = "/m/rain.mp4", ["backgroundBrightness"] = 0.45 });
        using var engine = new EngineClient("http://127.0.0.1:1/") { TargetApplication = "doubao" };
        using var result = await engine.RunAsync("apply");
        var root = result.RootElement;
        Assert.Equal(("doubao", "夜色", "/m/rain.mp4"), (root.GetProperty("application").GetString(), root.GetProperty("theme").GetString(), root.GetProperty("background").GetString()));
        // The theme sets neither overlay opacity nor theme brightness, so 0.08 and 1.0 are values
        // the engine supplies.
        Assert.Equal((0.45, 0.08, 1.0), (root.GetProperty("backgroundBrightness").GetDouble(), root.GetProperty("videoOverlayOpacity").GetDouble(), root.GetProperty("themeBrightness").GetDouble()));
        Assert.Equal("auto", root.GetProperty("textColor").GetString());
    }

    [Fact]
    public async Task FailingCommandCarriesTheEngineError()
    {
        using var engine = new EngineClient("http://127.0.0.1:1/");
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => engine.RunAsync("explode"));
        // The engine's message, including the command name, reaches the caller.
        Assert.Contains("未知的主题引擎命令：explode", error.Message);
    }

    [Fact]
    public void WatcherStopsAndDisposeEndsARunningOne()
    {
        var engine = new EngineClient("http://127.0.0.1:1/");
        // Each step uses its own port so that Injectors counts only that step's process.
        engine.StartWatcher(45871);
        Assert.Single(Injectors(45871));
        engine.StopWatcher();
        Assert.Empty(Injectors(45871));

        engine.StartWatcher(45872);
        var pid = Assert.Single(Injectors(45872));
        engine.Dispose();
        // The /proc entry being gone shows the process ended, not just that it was detached.
        Assert.False(Directory.Exists($"/proc/{pid}"));
        Assert.Throws<ObjectDisposedException>(() => engine.StartWatcher(45873));
    }
}

public class EngineIntegrityTests
{
    private static string BuiltEngine => Path.Combine(AppPaths.InstallRoot, "engine");

    [Fact]
    public void VerifyPassesAsBuiltAndRefusesAChangedOrMissingFile()
    {
        // The engine folder as built must pass before the copies are altered.
        EngineIntegrity.Verify(BuiltEngine);
        var copy = Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "engine-copy")).FullName;
        foreach (var file in Directory.GetFiles(BuiltEngine)) File.Copy(file, Path.Combine(copy, Path.GetFileName(file)));
        // A single appended newline is enough to fail, and the message names the changed file.
        File.AppendAllText(Path.Combine(copy, "engine.js"), "\n");
        Assert.Contains("engine.js", Assert.Throws<InvalidDataException>(() => EngineIntegrity.Verify(copy)).Message);
        // engine.js is restored so that only the missing injector.js is under test.
        File.Copy(Path.Combine(BuiltEngine, "engine.js"), Path.Combine(copy, "engine.js"), overwrite: true);
        File.Delete(Path.Combine(copy, "injector.js"));
        Assert.Throws<FileNotFoundException>(() => EngineIntegrity.Verify(copy));
    }

    [Fact]
    public void VerifyRefusesAManifestPathThatLeavesTheRoot()
    {
        // A copy of this assembly whose embedded manifest names a file above the engine folder.
        var tampered = Path.Combine(TestEnvironment.Home, "tampered.dll");
        using (var module = ModuleDefinition.ReadModule(typeof(EngineIntegrity).Assembly.Location))
        {
            var manifest = module.Resources.Single(resource => resource.Name == "WorkSkin.Windows.EngineIntegrityManifest.json");
            module.Resources.Remove(manifest);
            // Without the module initializer, so that loading the copy does not set up the tests again.
            var moduleType = module.Types.Single(type => type.Name == "<Module>");
            moduleType.Methods.Remove(moduleType.Methods.Single(method => method.IsConstructor && method.IsStatic));
            module.Resources.Add(new EmbeddedResource(manifest.Name, Mono.Cecil.ManifestResourceAttributes.Public,
                """{"algorithm":"SHA256","files":{"../engine.js":"00"}}"""u8.ToArray()));
            module.Write(tampered);
        }
        // A collectible load context lets the altered copy load alongside the test assembly.
        var verify = new AssemblyLoadContext("tampered", isCollectible: true).LoadFromAssemblyPath(tampered)
            .GetType("WorkSkin.Windows.EngineIntegrity")!.GetMethod("Verify")!;
        // Reflection wraps the thrown exception, so the real error is the inner one.
        var error = Assert.Throws<TargetInvocationException>(() => verify.Invoke(null, [BuiltEngine])).InnerException;
        Assert.Equal("主题引擎完整性清单包含非法路径", Assert.IsType<InvalidDataException>(error).Message);
    }
}

public class PackagedApplicationTests
{
    [Fact]
    public void ResolveIdReadsTheNearestManifest()
    {
        // The part after the double underscore in the folder name ends up in the id, because the
        // manifest's Identity has no publisher.
        var package = Directory.CreateDirectory(Path.Combine(TestEnvironment.Home, "Vendor.WorkBuddy_1.4.0.0_x64__8wekyb3d8bbwe")).FullName;
        Directory.CreateDirectory(Path.Combine(package, "app"));
        File.WriteAllText(Path.Combine(package, "AppxManifest.xml"), """
            <Package xmlns="http://schemas.microsoft.com/appx/manifest/foundation/windows10">
              <Identity Name="Vendor.WorkBuddy" Version="1.4.0.0" />
              <Applications>
                <Application Id="Helper" Executable="app/Helper.exe" />
                <Application Id="App" Executable="app/WorkBuddy.exe" />
              </Applications>
            </Package>
            """);
        // "App" is chosen because its Executable matches, even though "Helper" comes first.
        Assert.Equal("Vendor.WorkBuddy_8wekyb3d8bbwe!App", PackagedApplication.ResolveId(Path.Combine(package, "app", "WorkBuddy.exe")));
        // An executable inside a package but named by no Application throws. One outside any
        // package gives null.
        Assert.Throws<InvalidOperationException>(() => PackagedApplication.ResolveId(Path.Combine(package, "app", "Other.exe")));
        Assert.Null(PackagedApplication.ResolveId(Path.Combine(Path.GetTempPath(), "no-package", "WorkBuddy.exe")));
    }

    [Fact]
    public void FromIdIgnoresCaseAndFallsBackToWorkBuddy()
    {
        Assert.Equal("豆包", SupportedAIApplication.FromId("DouBao").DisplayName);
        Assert.Same(SupportedAIApplication.WorkBuddy, SupportedAIApplication.FromId("unknown"));
    }
}
