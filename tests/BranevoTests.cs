/*
 * Drives the type named "Branevo" through reflection. A class fixture runs a Python server script
 * on a loopback port over a temporary folder, and the tests write response bodies into that
 * folder. Each window test opens the form, feeds it links one at a time and reads the status label
 * once each import finishes. Main, Endpoint and CountNodes are non-public statics that are invoked
 * directly. xUnit builds one fixture for the class, so every test shares the same server and
 * folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// Starts the Nexus stand-in (stubs/nexus) on a free port, serving a folder that the tests fill.
public sealed class NexusStandIn : IDisposable {
    /// <summary>
    /// Creating the "json" subdirectory and taking its Parent yields the fresh GUID directory with
    /// "json" already inside, which the copy and Serve both write into.
    /// </summary>
    public readonly string Folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "json")).Parent.FullName;
    public readonly int Port;
    private readonly Process server;
    public NexusStandIn()
    {
        string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/nexus"));
        File.Copy(Path.Combine(stubs, "root/json/SampleToken-0001"), Path.Combine(Folder, "json/SampleToken-0001"));
        // Binding to port 0 makes the OS pick a free port. The listener is then stopped so the
        // server process can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start(); Port = ((IPEndPoint)listener.LocalEndpoint).Port; listener.Stop();
        server = Process.Start(new ProcessStartInfo("python3", $"\"{stubs}/server.py\" {Port} \"{Folder}\"") { UseShellExecute = false, RedirectStandardOutput = true });
        // Reading one line blocks until the server prints its first output, so no test sends a
        // request before that point.
        server.StandardOutput.ReadLine();
    }
    /// <summary>
    /// The recursive delete also removes every body the tests served.
    /// </summary>
    public void Dispose() { server.Kill(); Directory.Delete(Folder, true); }
}

public class BranevoTests : IClassFixture<NexusStandIn> {
    private static readonly Type Program = Type.GetType("Branevo, Branevo");
    private readonly NexusStandIn nexus;
    public BranevoTests(NexusStandIn nexus) { this.nexus = nexus; }

    private static object Call(string method, params object[] args)
    {
        // The exception raised inside the invoked method is rethrown, so assertions see it rather
        // than TargetInvocationException.
        try { return Program.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, args); }
        catch (TargetInvocationException exception) { throw exception.InnerException; }
    }
    private static T Field<T>(Form form, string name) => (T)Program.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
    private string Link(string token) => $"https://localhost:{nexus.Port}/json/{token}";
    /// <summary>
    /// The file remains in the shared folder for the fixture's lifetime and is served under the
    /// returned link.
    /// </summary>
    private string Serve(string token, string body) { File.WriteAllText(Path.Combine(nexus.Folder, "json", token), body); return Link(token); }

    // Pastes each link into the window, presses the button and returns what the label then says.
    private static string[] CheckInWindow(params string[] links)
    {
        // Work the form posts to this context runs on the test thread whenever the loop below
        // pumps messages.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        using (var form = (Form)Activator.CreateInstance(Program, true)) {
            form.Show(); var link = Field<TextBox>(form, "link"); var import = Field<Button>(form, "import");
            var answers = new string[links.Length];
            for (int i = 0; i < links.Length; i++) {
                link.Text = links[i]; import.PerformClick();
                // The link box must already be empty right after the click, before the import
                // completes.
                Assert.Equal("", link.Text);
                // The import button stays disabled while a check runs. This polls every 10 ms with
                // no timeout.
                while (!import.Enabled) { Application.DoEvents(); Thread.Sleep(10); }
                answers[i] = Field<Label>(form, "status").Text;
            }
            return answers;
        }
    }

    [Fact]
    public void SelfTestExitsZero() => Assert.Equal(0, Call("Main", (object)new[] { "--self-test" }));

    [Fact]
    public void WindowCountsTheCandidatesOfASubscription()
    {
        string padded = "[{\"autoSelect\":{},\"observatory\":{},\"routing\":{\"balancers\":[{\"selector\":[\"x\"]}]},\"outbounds\":[{\"tag\":\"x1\"}]}]";
        // ASCII spaces are JSON whitespace, so the body is exactly 4,194,304 bytes and is expected
        // to be accepted. The over-4MiB body in the next test is one byte longer and is rejected.
        padded = padded.PadRight(4 * 1024 * 1024);
        Assert.Equal(new[] { "Профиль «Автовыбор» прочитан. Кандидатов: 3.", "Профиль «Автовыбор» прочитан. Кандидатов: 1." },
            CheckInWindow(Link("SampleToken-0001"), Serve("exactly-4MiB", padded)));
    }

    [Fact]
    public void WindowReportsEachFault()
    {
        // A directory served under json is expected to produce the fourth status, HTTP 301.
        Directory.CreateDirectory(Path.Combine(nexus.Folder, "json", "a-folder"));
        Assert.Equal(new[] {
            "Введите HTTPS-ссылку подписки Nexus.", "Введите HTTPS-ссылку подписки Nexus.",
            "Ошибка сети или HTTPS при обращении к Nexus.", "Nexus вернул HTTP 301.", "Ответ Nexus слишком большой.",
            "Nexus не вернул JSON подписки.", "В ответе Nexus нет действующего профиля «Автовыбор».",
        }, CheckInWindow(
            $"http://localhost:{nexus.Port}/json/SampleToken-0001", $"https://user@localhost:{nexus.Port}/json/SampleToken-0001",
            Link("UnknownToken-0001"), Link("a-folder"), Serve("over-4MiB", new string(' ', 4 * 1024 * 1024 + 1)),
            Serve("not-json", "<html>"), Serve("no-profile", "[{\"autoSelect\":{},\"routing\":{}},{}]")));
    }

    [Fact]
    public void EndpointRewritesSubscriptionPathsToJson()
    {
        Func<string, string> endpoint = link => ((Uri)Call("Endpoint", link)).AbsoluteUri;
        Assert.Equal("https://host/json/abcdefghijkl", endpoint("https://host/abcdefghijkl/"));
        Assert.Equal("https://host/json/tok", endpoint("https://host/sub-plain/tok"));
        Assert.Equal("https://host/other/abcdefghijkl?x=1", endpoint("https://host/other/abcdefghijkl?x=1"));
    }

    [Fact]
    public void CountNodesPassesOverProfilesWithoutObservatoryOrMatchesAndCountsATagOnce()
    {
        const string routing = "\"routing\":{\"balancers\":[{\"selector\":[\"vpn-\"]}]}";
        string document = "[{\"autoSelect\":{}," + routing + ",\"outbounds\":[{\"tag\":\"vpn-a\"}]},"
            + "{\"autoSelect\":{},\"observatory\":{}," + routing + ",\"outbounds\":[{\"tag\":\"direct\"}]},"
            + "{\"autoSelect\":{},\"burstObservatory\":{}," + routing + ",\"outbounds\":[{\"tag\":\"vpn-b\"},{\"tag\":\"vpn-b\"},{\"tag\":\"vpn-c\"}]}]";
        // The first profile has no observatory and the second has no tag matching "vpn-". The
        // third counts vpn-b once plus vpn-c, which gives 2.
        Assert.Equal(2, Call("CountNodes", document));
    }
}
