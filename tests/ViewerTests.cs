extern alias viewer;
using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;
using ElevateStatus = viewer::BeldeZa.Beacon.ElevateStatus;
using ElevateExecutable = viewer::BeldeZa.Beacon.ElevateExecutable;
using RequestViewerForm = viewer::RequestViewerForm;

[Collection("service")]
public class ViewerTests
{
    const BindingFlags Private = BindingFlags.Instance | BindingFlags.NonPublic;

    /// <summary>
    /// Plays the service's side of the viewer's pipe: answers each command with reply(command).
    /// </summary>
    static List<string> Serve(Func<string, string> reply, int connections)
    {
        var received = new List<string>();
        var ready = new ManualResetEventSlim();
        new Thread(() =>
        {
            for (int i = 0; i < connections; i++)
            {
                using (var server = new NamedPipeServerStream("AgentRequestViewer", PipeDirection.InOut, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                {
                    ready.Set();
                    server.WaitForConnection();
                    var buffer = new byte[4096];
                    var command = Encoding.UTF8.GetString(buffer, 0, server.Read(buffer, 0, buffer.Length));
                    lock (received) received.Add(command);
                    var answer = Encoding.UTF8.GetBytes(reply(command));
                    server.Write(answer, 0, answer.Length);
                    server.Flush();
                    server.Read(buffer, 0, buffer.Length);
                }
            }
        }) { IsBackground = true }.Start();
        ready.Wait(5000);
        return received;
    }

    static string Status(string guid, string user, string file) =>
        "{\"guid\":\"" + guid + "\",\"user_id\":\"" + user + "\",\"status\":\"approved\",\"state\":\"open\",\"created_at\":1700000000,"
        + "\"executable\":{\"filepath\":\"" + file + "\",\"arguments\":\"-x\",\"hash\":[{\"kind\":\"sha256\",\"value\":\"aa\"}]}}";

    const string Unsent = "{\"Path\":\"/opt/tool.exe\",\"User\":\"bob\",\"Reason\":\"work\",\"sha256\":\"cafe\",\"md5\":\"m\",\"guid\":\"u1\"}";

    static string Requests(string sent, string approved) =>
        "{\"SentRequests\":[" + sent + "],\"ApprovedRequests\":[" + approved + "],\"UnsentRequests\":[" + Unsent + "]}";

    static string[] Rows(RequestViewerForm form)
    {
        var list = (ListView)typeof(RequestViewerForm).GetField("requestListView", Private).GetValue(form);
        int Column(string header) => list.Columns.Cast<ColumnHeader>().First(c => c.Text == header).Index;
        return list.Items.Cast<ListViewItem>().Select(i => (i.Selected ? "*" : "") + i.Text + "|" + i.SubItems[Column("File")].Text + "|" + i.SubItems[Column("Status")].Text).ToArray();
    }

    static void OnBackground(Form form, Action<RequestViewerForm> work)
    {
        new Thread(() =>
        {
            try { work((RequestViewerForm)form); }
            finally { form.BeginInvoke(new Action(form.Close)); }
        }) { IsBackground = true }.Start();
    }

    static Dictionary<string, object> Elevation(string guid, string status, string file) => new Dictionary<string, object>
    {
        { "guid", guid }, { "status", status }, { "state", "open" }, { "user_id", "ann" }, { "request_reason", "work" }, { "created_at", 1766160000L },
        { "executable", new Dictionary<string, object> { { "filepath", file }, { "arguments", "-x" },
            { "hash", new System.Collections.ArrayList { new Dictionary<string, object> { { "kind", "sha256" }, { "value", "aa" } } } } } }
    };

    [Fact]
    public void ListsTheRunningServiceRequestsAndRevokesTheSelectedOne()
    {
        ServiceSupport.Configure(ServiceSupport.Region, ServiceSupport.Credential);
        using (var cloud = ServiceSupport.Cloud())
        {
            cloud.Elevations.Add(Elevation("g-sent", "pending", "/opt/app/tool.exe"));
            cloud.Elevations.Add(Elevation("g-ok", "approved", "/opt/app/make.exe"));
            var service = ServiceSupport.StartUnderMonoService();
            string[] listed = null, afterRevoke = null;
            string held = null;
            bool? revokeWhileStopped = null, connectedWhileStopped = null;
            try
            {
                TestSupport.RunForm(() => new RequestViewerForm(), form => OnBackground(form, f =>
                {
                    var revoke = (Button)typeof(RequestViewerForm).GetField("revokeButton", Private).GetValue(f);
                    var list = (ListView)typeof(RequestViewerForm).GetField("requestListView", Private).GetValue(f);
                    T OnForm<T>(Func<T> read) => (T)f.Invoke(read);
                    ServiceSupport.WaitFor(() => OnForm(() => Rows(f)).Length == 2, 30);
                    listed = OnForm(() => Rows(f));
                    OnForm(() => list.Items[1].Selected = true);
                    ServiceSupport.WaitFor(() => OnForm(() => revoke.Enabled), 10);
                    OnForm(() => { revoke.PerformClick(); return 0; });
                    ServiceSupport.WaitFor(() => OnForm(() => Rows(f)).Length == 1, 10);
                    afterRevoke = OnForm(() => Rows(f));
                    held = ServicePipeTests.Ask("AgentRequestViewer", "requests");

                    ServiceSupport.StopUnderMonoService(service);
                    OnForm(() => list.Items[0].Selected = true);
                    Thread.Sleep(4500);
                    revokeWhileStopped = OnForm(() => revoke.Enabled);
                    connectedWhileStopped = OnForm(() => (bool)typeof(RequestViewerForm).GetField("connected", Private).GetValue(f));
                }), TimeSpan.FromSeconds(90));
            }
            finally
            {
                ServiceSupport.StopUnderMonoService(service);
            }
            Assert.Equal(new[] { "ann|tool.exe|pending", "ann|make.exe|approved" }, listed);
            Assert.Equal(new[] { "ann|tool.exe|pending" }, afterRevoke);
            Assert.DoesNotContain("g-ok", held);
            Assert.False(revokeWhileStopped);
            Assert.False(connectedWhileStopped);
        }
    }

    [Fact]
    public void ListShowsTheServiceRequestsAndKeepsTheSelection()
    {
        int call = 0;
        var received = Serve(c => call++ == 0
            ? Requests(Status("g1", "ann", "/opt/a.exe"), Status("g2", "ann", "/opt/b.exe"))
            : Requests(Status("g0", "cid", "/opt/z.exe") + "," + Status("g1", "ann", "/opt/a.exe"), Status("g2", "ann", "/opt/b.exe")), 2);
        string[] first = null, second = null;
        var update = typeof(RequestViewerForm).GetMethod("UpdateLists", Private);
        TestSupport.RunForm(() => new RequestViewerForm(), form => OnBackground(form, f =>
        {
            update.Invoke(f, null);
            f.Invoke(new Action(() => { first = Rows(f); ((ListView)typeof(RequestViewerForm).GetField("requestListView", Private).GetValue(f)).Items[1].Selected = true; }));
            update.Invoke(f, null);
            Thread.Sleep(300);
            f.Invoke(new Action(() => second = Rows(f)));
        }), TimeSpan.FromSeconds(30));
        Assert.Equal(new[] { "requests", "requests" }, received);
        Assert.Equal(new[] { "ann|a.exe|approved", "ann|b.exe|approved", "bob|tool.exe|Unsent" }, first);
        Assert.Equal(new[] { "cid|z.exe|approved", "ann|a.exe|approved", "*ann|b.exe|approved", "bob|tool.exe|Unsent" }, second);
    }

    [Fact]
    public void RevokeSendsTheGuidOrTheSha256OfTheSelectedRow()
    {
        var received = Serve(c => "ok", 2);
        var update = typeof(RequestViewerForm).GetMethod("UpdateList", Private);
        var revoke = typeof(RequestViewerForm).GetMethod("RevokeButton_Click", Private);
        TestSupport.RunForm(() => new RequestViewerForm(), form =>
        {
            var unsent = typeof(RequestViewerForm).Assembly.GetType("BeldeZa.CredProAgent.UnsentEndUserElevation");
            typeof(RequestViewerForm).GetField("elevateStatusRequests", Private).SetValue(form, new List<ElevateStatus>
                { new ElevateStatus { guid = "g7", user_id = "ann", executable = new ElevateExecutable { filepath = "/opt/a.exe" } } });
            var list = Array.CreateInstance(unsent, 1);
            list.SetValue(Activator.CreateInstance(unsent, "/opt/b.exe", "", "bob", "why", "m", "beef"), 0);
            typeof(RequestViewerForm).GetField("unsentEndUserElevationRequests", Private).SetValue(form, list);
            update.Invoke(form, null);
            var rows = (ListView)typeof(RequestViewerForm).GetField("requestListView", Private).GetValue(form);
            foreach (ListViewItem row in rows.Items)
            {
                row.Selected = true;
                revoke.Invoke(form, new object[] { null, EventArgs.Empty });
                Thread.Sleep(500); // the stand-in service opens its next pipe instance
            }
            form.Close();
        }, TimeSpan.FromSeconds(30));
        Assert.Equal(new[] { "guid: g7", "sha256: beef" }, received);
    }

    static bool HasChanges(IEnumerable<ElevateStatus> shown, IEnumerable<ElevateStatus> incoming)
    {
        var form = (RequestViewerForm)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(typeof(RequestViewerForm));
        var none = Array.CreateInstance(typeof(RequestViewerForm).Assembly.GetType("BeldeZa.CredProAgent.UnsentEndUserElevation"), 0);
        typeof(RequestViewerForm).GetField("elevateStatusRequests", Private).SetValue(form, shown);
        typeof(RequestViewerForm).GetField("unsentEndUserElevationRequests", Private).SetValue(form, none);
        return (bool)typeof(RequestViewerForm).GetMethod("HasChanges", Private).Invoke(form, new object[] { incoming, none });
    }

    [Fact]
    public void HasChangesComparesCountsThenRowsInOrder()
    {
        var a = new ElevateStatus { guid = "a", state = "open" };
        var b = new ElevateStatus { guid = "b", state = "open" };
        var aClosed = new ElevateStatus { guid = "a", state = "closed" };
        Assert.False(HasChanges(new[] { a, b }, new[] { new ElevateStatus { guid = "a", state = "open" }, b }));
        Assert.True(HasChanges(new[] { a, b }, new[] { b, a }));
        Assert.True(HasChanges(new[] { a, b }, new[] { a }));
        Assert.True(HasChanges(new[] { a, b }, new[] { aClosed, b }));
    }
}
