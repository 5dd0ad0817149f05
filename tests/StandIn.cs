using System.Diagnostics;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Windows.Forms;
using Microsoft.Win32;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SchoolCartAutoInstaller.Tests;

/// <summary>
/// Starts the Google stand-in (stubs/google/server.js) on a free port and points the installer at it,
/// with the curl xdg-open stand-in first on PATH. Disposing ends the stand-in and every alert helper
/// that an install through it started.
/// </summary>
sealed class StandIn : IDisposable
{
    static readonly string Stubs = FindStubs(AppContext.BaseDirectory);
    readonly Process node;
    public readonly string Base;
    public readonly HttpClient Http = new();

    public StandIn(bool deny = false)
    {
        node = Process.Start(new ProcessStartInfo("node", $"\"{Path.Combine(Stubs, "google", "server.js")}\" 0{(deny ? " --deny" : "")}") { UseShellExecute = false, RedirectStandardOutput = true })!;
        Base = node.StandardOutput.ReadLine()!;
        Environment.SetEnvironmentVariable("GOOGLE_BASE_URL", Base);
        if (!Environment.GetEnvironmentVariable("PATH")!.StartsWith(Stubs)) Environment.SetEnvironmentVariable("PATH", Stubs + ":" + Environment.GetEnvironmentVariable("PATH"));
    }

    static string FindStubs(string dir) => Directory.Exists(Path.Combine(dir, "stubs", "google")) ? Path.Combine(dir, "stubs") : FindStubs(Path.GetDirectoryName(dir.TrimEnd('/'))!);

    /// <summary>
    /// Runs f on the one UI thread of the tests. Mono marshals every WinForms continuation to the
    /// thread that made the first control, so all forms and helpers are made there, where a message
    /// loop runs.
    /// </summary>
    public static T OnUi<T>(Func<T> f) => (T)Ui.Invoke(f);
    static readonly Control Ui = StartUi();
    static Control StartUi()
    {
        Control? ui = null; var ready = new ManualResetEventSlim();
        var thread = new Thread(() => { ui = new Control(); ui.CreateControl(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start(); ready.Wait(); return ui!;
    }

    public static T Field<T>(object o, string name) => (T)o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(o)!;
    public static void SetField(object o, string name, object? value) => o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(o, value);
    public static object Call(object o, string name, params object[] args) => o.GetType().GetMethod(name, BindingFlags.NonPublic | BindingFlags.Instance)!.Invoke(o, args)!;

    public sealed class Installed { public string Log = "", WebUrl = "", HelperKey = ""; public bool CopyEnabled, OpenEnabled; }

    /// <summary>Types the PINs and code into a new InstallerForm and presses its button, as a user does.</summary>
    public Installed Install(string officePin = "0123", string adminPin = "0456", string accessCode = "우리학교코드")
    {
        var done = new TaskCompletionSource<Installed>();
        var form = OnUi(() =>
        {
            var f = new InstallerForm();
            Field<TextBox>(f, "officeSetupPin").Text = officePin; Field<TextBox>(f, "adminSetupPin").Text = adminPin; Field<TextBox>(f, "staffAccessCode").Text = accessCode;
            f.FormClosing += (_, _) =>
            {
                string run = (string)Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run")!.GetValue("SchoolCartAlertHelper")!;
                done.TrySetResult(new() { Log = Field<TextBox>(f, "log").Text, CopyEnabled = Field<Button>(f, "copy").Enabled, OpenEnabled = Field<Button>(f, "open").Enabled, WebUrl = Field<string>(f, "webUrl"), HelperKey = run.Split(' ').Last() });
            };
            f.Show(); Field<Button>(f, "install").PerformClick();
            return f;
        });
        Assert.True(done.Task.Wait(TimeSpan.FromSeconds(60)), "the install did not finish: " + OnUi(() => Field<TextBox>(form, "log").Text));
        return done.Task.Result;
    }

    /// <summary>A google.script.run call as the page makes it: the answer's value, or its error.</summary>
    public JsonNode? Run(Installed app, string fn, params string[] args)
    {
        var body = new JsonObject { ["fn"] = fn, ["args"] = new JsonArray(args.Select(a => (JsonNode?)a).ToArray()) };
        var r = Http.PostAsync(app.WebUrl, new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json")).Result;
        var j = JsonNode.Parse(r.Content.ReadAsStringAsync().Result)!;
        return j["error"] is JsonNode e ? throw new Exception(e.GetValue<string>()) : j["value"];
    }

    public string Get(Installed app, string query = "") => Http.GetStringAsync(app.WebUrl + query).Result;

    /// <summary>
    /// Draws these shops with the served page's own render in Node and runs the onclick of each card's
    /// buttons: the calls they make, as name(arguments), or the error of one that does not run.
    /// </summary>
    public string[] Buttons(Installed app, JsonNode stores)
    {
        const string draw = """
            const vm = require('vm'), [html, stores] = require('fs').readFileSync(0, 'utf8').split('\0');
            let cards = ''; const el = {classList: {add() {}, remove() {}}, style: {}, insertAdjacentHTML(_, h) { cards += h; }};
            const page = vm.createContext({document: {getElementById: () => el, addEventListener() {}}, localStorage: {getItem: () => ''}, location: {pathname: '/'}, setTimeout() {}, setInterval() {}});
            vm.runInContext(html.slice(html.lastIndexOf('<script>') + 8, html.lastIndexOf('</script>')) + ';stores=' + stores + ';render()', page);
            const calls = []; for (const f of ['start', 'finish', 'cancelU', 'completeP', 'requestConcurrent', 'completeConcurrent']) page[f] = (...a) => calls.push(f + '(' + a.join() + ')');
            for (const [, js] of cards.matchAll(/onclick="([^"]*)"/g)) try { vm.runInContext(js.replace(/&quot;/g, '"').replace(/&lt;/g, '<').replace(/&gt;/g, '>').replace(/&amp;/g, '&'), page); } catch (e) { calls.push(e.message); }
            console.log(calls.join('\n'));
            """;
        string script = Path.Combine(Path.GetTempPath(), "school-cart-buttons.js");
        File.WriteAllText(script, draw);
        using var run = Process.Start(new ProcessStartInfo("node", $"\"{script}\"") { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 })!;
        var input = new StreamWriter(run.StandardInput.BaseStream, new UTF8Encoding(false));
        input.Write(Get(app) + "\0" + stores.ToJsonString()); input.Close();
        return run.StandardOutput.ReadToEnd().Split(['\n'], StringSplitOptions.RemoveEmptyEntries);
    }

    /// <summary>All that the stand-in holds (its GET /): spreadsheets as displayed, projects, deployments.</summary>
    public JsonNode Held() => JsonNode.Parse(Http.GetStringAsync(Base + "/").Result)!;

    /// <summary>The alert helpers started by installs through this stand-in, found by the web app address in their command line.</summary>
    public List<Process> Helpers()
    {
        var found = new List<Process>();
        foreach (var dir in Directory.GetDirectories("/proc"))
            try { if (File.ReadAllText(Path.Combine(dir, "cmdline")).Contains("/helper\0" + Base + "/")) found.Add(Process.GetProcessById(int.Parse(Path.GetFileName(dir)))); } catch (Exception) { }
        return found;
    }

    public void Dispose()
    {
        foreach (var helper in Helpers()) try { helper.Kill(); } catch (InvalidOperationException) { }
        try { node.Kill(); } catch (InvalidOperationException) { }
        node.Dispose();
    }
}
