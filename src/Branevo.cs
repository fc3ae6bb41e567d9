/*
 * A small Windows Forms window takes a subscription link, rewrites it to a JSON endpoint,
 * downloads the reply and reports how many candidate outbounds an auto-select profile lists. The
 * button handler chains Endpoint, Fetch and CountNodes on a thread-pool task so the window stays
 * responsive. InvalidDataException messages go straight to the status label, while network and
 * other failures get fixed text. The "--self-test" argument skips the window, checks Endpoint and
 * CountNodes against built-in data, and returns 0 on success or 1 otherwise.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Drawing;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using System.Web.Script.Serialization;

internal sealed class Branevo : Form {
    /// <summary>
    /// Caps both the bytes read from the network and the JSON length the serializer accepts, at 4
    /// MiB.
    /// </summary>
    private const int MaxResponse = 4 * 1024 * 1024;
    [STAThread]
    private static int Main(string[] args)
    {
        if (args.Length == 1 && args[0] == "--self-test") {
            const string sample = "[{\"autoSelect\":{},\"observatory\":{},\"routing\":{\"balancers\":[{\"selector\":[\"vpn-\"]}]},\"outbounds\":[{\"tag\":\"vpn-a\"},{\"tag\":\"vpn-b\"},{\"tag\":\"direct\"}]}]";
            // The sample has tags vpn-a, vpn-b and direct under selector "vpn-", so the count is
            // 2; /happ/sample rewrites to /json/sample.
            return CountNodes(sample) == 2 && Endpoint("https://example.invalid/happ/sample").AbsolutePath == "/json/sample" ? 0 : 1;
        }
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new Branevo());
        return 0;
    }
    /// <summary>
    /// Input is masked, and the handler clears it after reading.
    /// </summary>
    private readonly TextBox link = new TextBox { UseSystemPasswordChar = true, Dock = DockStyle.Top };
    private readonly Label status = new Label { Dock = DockStyle.Top, Height = 90 };
    private readonly Button import = new Button { Dock = DockStyle.Top, Height = 45, Text = "Проверить подписку" };
    private Branevo()
    {
        Text = "BRANEVO · Windows"; ClientSize = new Size(490, 280); MinimumSize = new Size(490, 300);
        StartPosition = FormStartPosition.CenterScreen; BackColor = Color.FromArgb(8,24,19); ForeColor = Color.White; Font = new Font("Segoe UI", 11);
        Padding = new Padding(24);
        import.FlatStyle = FlatStyle.Flat; import.BackColor = Color.FromArgb(24,77,55); import.Click += async delegate
        {
            // The link is read before the box is cleared, and the button stays disabled until the
            // finally block, so clicks cannot overlap.
            string input = link.Text; link.Clear(); import.Enabled = false; status.Text = "Загружаем подписку…";
            try { int count = await System.Threading.Tasks.Task.Run(() => CountNodes(Fetch(Endpoint(input)))); status.Text = "Профиль «Автовыбор» прочитан. Кандидатов: " + count + "."; }
            catch (InvalidDataException exception) { status.Text = exception.Message; }
            catch (WebException) { status.Text = "Ошибка сети или HTTPS при обращении к Nexus."; }
            catch (Exception) { status.Text = "Не удалось прочитать конфигурацию Nexus."; }
            finally { import.Enabled = true; }
        };
        // Top-docked controls stack in reverse order of adding, so the heading shows first and the
        // status label last.
        Controls.Add(status); Controls.Add(import); Controls.Add(link);
        Controls.Add(new Label { Text = "HTTPS-ссылка подписки Nexus", Dock = DockStyle.Top, Height = 32 });
        Controls.Add(new Label { Text = "BRANEVO", Dock = DockStyle.Top, Height = 62, Font=new Font("Segoe UI",26,FontStyle.Bold) });
        status.Text = "Предварительная версия для проверки формата подписки. Подключение VPN пока недоступно.";
    }
    private static Uri Endpoint(string input)
    {
        // Rejects relative links, any scheme but https, and links carrying user info.
        Uri uri; if (!Uri.TryCreate(input.Trim(), UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.UserInfo.Length != 0) throw new InvalidDataException("Введите HTTPS-ссылку подписки Nexus.");
        string path = uri.AbsolutePath.TrimEnd('/');
        // A bare token such as /abcdefghijkl becomes /json/abcdefghijkl, and /sub/token becomes
        // /json/token; any other path returns the URI unchanged.
        if (System.Text.RegularExpressions.Regex.IsMatch(path, "^/[A-Za-z0-9_-]{12,128}$")) path = "/json" + path;
        else if (System.Text.RegularExpressions.Regex.IsMatch(path, "^/(happ|sub|sub-plain|open|json)/[^/]+$")) path = System.Text.RegularExpressions.Regex.Replace(path, "^/[^/]+/", "/json/");
        else return uri;
        // Keeps only scheme, host and port before the new path, so query and fragment are dropped.
        return new Uri(uri.GetLeftPart(UriPartial.Authority) + path);
    }
    private static string Fetch(Uri endpoint)
    {
        // Redirects are not followed, and connect and read each time out after 12 seconds.
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(endpoint); request.AllowAutoRedirect = false; request.Accept = "application/json"; request.UserAgent = "Branevo Windows"; request.Timeout = 12000; request.ReadWriteTimeout = 12000;
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) using (Stream stream = response.GetResponseStream()) using (MemoryStream buffer = new MemoryStream()) {
            // Any returned status other than 200 is reported with its numeric code.
            if (response.StatusCode != HttpStatusCode.OK) throw new InvalidDataException("Nexus вернул HTTP " + (int)response.StatusCode + ".");
            // The size is checked before each write, so the buffer never grows past MaxResponse.
            byte[] chunk = new byte[8192]; int count; while ((count = stream.Read(chunk,0,chunk.Length)) != 0) { if (buffer.Length + count > MaxResponse) throw new InvalidDataException("Ответ Nexus слишком большой."); buffer.Write(chunk,0,count); }
            // A leading byte order mark is removed before parsing.
            return Encoding.UTF8.GetString(buffer.ToArray()).TrimStart('\uFEFF');
        }
    }
    private static int CountNodes(string document)
    {
        object parsed; try { parsed = new JavaScriptSerializer { MaxJsonLength = MaxResponse }.DeserializeObject(document); } catch (ArgumentException) { throw new InvalidDataException("Nexus не вернул JSON подписки."); }
        // A top-level value that is not an array yields no profiles and ends in the final
        // exception.
        foreach (var profile in (parsed as object[] ?? new object[0]).OfType<Dictionary<string,object>>()) {
            // A profile qualifies only with autoSelect, routing and either observatory or
            // burstObservatory.
            object routing; if (!profile.ContainsKey("autoSelect") || !profile.TryGetValue("routing", out routing) || (!profile.ContainsKey("observatory") && !profile.ContainsKey("burstObservatory"))) continue;
            string[] prefixes = Entries(routing as Dictionary<string,object>, "balancers").OfType<Dictionary<string,object>>().SelectMany(balancer => Entries(balancer,"selector")).OfType<string>().Where(prefix => prefix.Length > 0).ToArray();
            // Each distinct string tag counts once if it starts with any selector prefix, compared
            // ordinally; the first profile with a positive count wins.
            int count = Entries(profile, "outbounds").OfType<Dictionary<string,object>>().Where(item => item.ContainsKey("tag")).Select(item => item["tag"]).OfType<string>().Distinct().Count(tag => prefixes.Any(prefix => tag.StartsWith(prefix, StringComparison.Ordinal)));
            if (count > 0) return count;
        }
        throw new InvalidDataException("В ответе Nexus нет действующего профиля «Автовыбор».");
    }
    /// <summary>
    /// A null parent, a missing key or a non-array value all give an empty array.
    /// </summary>
    private static object[] Entries(Dictionary<string,object> parent, string key) { object value; return parent != null && parent.TryGetValue(key, out value) ? value as object[] ?? new object[0] : new object[0]; }
}
