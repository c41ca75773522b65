/*
 * Checks the licence gate of the extraction and the licence panel. An unactivated licence blocks
 * the command and the run button, and a refusing server leaves the panel unlicensed. A missing or
 * silent server leaves the state unchanged. Offline requests survive being pasted into a letter,
 * and broken request text is rejected. The server address comes from a process-wide environment
 * variable that each test sets and clears in finally.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Autodesk.AutoCAD.DatabaseServices;
using CorridorSolids.Civil.Services;
using CorridorSolids.Civil.UI;
using LicenseServer;
using PrilaRel.Shared.Licensing;
using Xunit;

namespace CorridorSolids.Tests;

// The tests of this class run one after another, so setting the server variable is safe here.
public class LicensingTests
{
    const string Where = "в окне теста";

    /// <summary>
    /// Messages the panel shows the user are collected in said, newest last.
    /// </summary>
    static LicensePanel NewPanel(List<string> said) =>
        new(new ProductLicense("solids", "1.0.0", Where), "Тест", said.Add, null);

    static int FreePort()
    {
        // Binding port 0 lets the system pick a free port, which is released at once for the
        // server to take or for nothing to listen on.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    [Fact]
    public void NotActivated_BlocksExtraction()
    {
        // Expects that the product has no activation in this environment.
        Assert.Equal(LicenseState.NotActivated, SolidsService.License.State);
        var ex = Assert.Throws<UserException>(SolidsService.EnsureLicense);
        Assert.Equal(SolidsService.License.DenyReason(), ex.Message);
        Assert.Contains("(команда TK)", ex.Message);

        var vm = new ExtractViewModel(new List<CorridorItem> { new(ObjectId.Null, "К1", "") });
        Assert.Null(vm.Error);
        // The dialog's own rules pass, yet the licence alone keeps the run command disabled.
        Assert.False(vm.RunCommand.CanExecute(null));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task StandInServer_Refuses(bool trial)
    {
        int port = FreePort();
        using var server = new RefusingServer(port);
        Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, $"http://127.0.0.1:{port}/");
        try
        {
            var said = new List<string>();
            var panel = NewPanel(said);
            var changed = new List<string>();
            // Property names that change are recorded, so the test can check that the refusal
            // never reports a change of LicenseOk, whose value stays false.
            panel.PropertyChanged += (s, e) => changed.Add(e.PropertyName);
            panel.Key = "AAAA-BBBB";
            await (trial ? panel.RequestTrialAsync() : panel.ActivateAsync());

            Assert.Equal(RefusingServer.Refusal, said.Last());
            Assert.Equal("Лицензия недействительна.", panel.StateText);
            Assert.False(panel.LicenseOk);
            Assert.DoesNotContain("LicenseOk", changed);
        }
        finally
        {
            Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, null);
        }
    }

    [Theory]
    [InlineData(false, "PRILAREL_LICENSE_SERVER")]   // unset
    [InlineData(true, "Запрос к серверу лицензий не выполнен")] // nothing listens there
    public async Task NoServer_StateStays(bool set, string said)
    {
        Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable,
            set ? $"http://127.0.0.1:{FreePort()}/" : null);
        try
        {
            var license = new ProductLicense("solids", "1.0.0", Where);
            var message = await license.ActivateAsync("AAAA-BBBB", new HttpLicenseTransport());
            // With the variable unset, the message names it. With a free port nothing answers and
            // the request fails. Either way the licence stays unactivated, and its deny reason
            // carries the place given to ProductLicense.
            Assert.Contains(said, message);
            Assert.Equal(LicenseState.NotActivated, license.State);
            Assert.False(license.CanUse);
            Assert.Contains(Where, license.DenyReason());
        }
        finally
        {
            Environment.SetEnvironmentVariable(HttpLicenseTransport.ServerVariable, null);
        }
    }

    [Fact]
    public void OfflineRequest_FromPanel_RoundTrips()
    {
        var panel = NewPanel(new List<string>());
        Assert.Contains("Пробный период — 3 дня", panel.StateText);
        // The spaces around the key must be trimmed in the request.
        panel.Key = " K-1 ";
        panel.OfflineRequestCommand.Execute(null);

        // Pasted into a letter: text around the frame, Windows line ends.
        var r = OfflineRequest.Parse("Добрый день!\r\n" + panel.OfflineRequestText.Replace("\n", "\r\n") + "Спасибо.");
        Assert.Equal(("solids", "K-1", Environment.MachineName, "1.0.0"), (r.Product, r.Key, r.Machine, r.ClientVersion));
    }

    [Theory]
    [InlineData("header")]
    [InlineData("end")]
    [InlineData("base64")]
    public void OfflineRequest_BadText_GivesNull(string fault)
    {
        var good = OfflineRequest.Create(new ActivationRequest { Product = "solids", Key = "K-1" });
        var lines = good.Split('\n');
        // Taking the next-to-last piece as the end line relies on the request text ending with a
        // line break.
        string begin = lines[0], end = lines[^2];
        // "header" keeps the frame but encodes a payload whose first line Parse does not accept.
        // "end" drops the closing line. The default keeps both frame lines but puts text that is
        // not base64 between them.
        var text = fault switch
        {
            "header" => begin + "\n" + Convert.ToBase64String(Encoding.UTF8.GetBytes("PRILAREL-REQUEST 2\nproduct=solids\n")) + "\n" + end,
            "end" => good.Replace(end, ""),
            _ => begin + "\nне base64!\n" + end,
        };
        Assert.Null(OfflineRequest.Parse(text));
    }
}
