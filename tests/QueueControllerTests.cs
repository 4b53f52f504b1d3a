/*
 * Drives the library's QueueControllerClass end to end against a QueueControllerService started in
 * the same process over .NET Remoting. The tests check return codes, values handed back through
 * ref arguments, and the trace files the library writes. The static constructor does the setup
 * before any test runs: it gives Mono a private registry, picks a free loopback port, writes the
 * port, server address and log level to the registry, starts the service and builds the one shared
 * controller. Because all tests share that controller and service, they give queues, groups,
 * global properties or logged calls fresh GUID names so that one test's data can't satisfy or
 * break another's asserts.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Microsoft.Win32;
using SwyxQueueController;
using SwyxQueueLibrary;
using Xunit;

// One class, so that the tests share one service and one registry and run one after another.
public class QueueControllerTests
{
    const string Key = @"SOFTWARE\valdaNo\Call Queue Controller for SwyxWare";
    static readonly string Traces = Path.Combine(Path.GetDirectoryName(typeof(QueueControllerClass).Assembly.Location), "Traces");
    static readonly IQueueController Controller;

    static QueueControllerTests()
    {
        // A new temporary folder as the Mono registry path gives this run its own registry, so the
        // keys written here don't meet those of other runs.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Path.GetTempPath(), "SwyxQueueTests-" + Guid.NewGuid()));
        // Port 0 lets the system choose a free loopback port; the listener is stopped at once so
        // that the service can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // ServicePort is stored as a DWORD for the library to read, while the service is handed
        // the same port directly by Start.
        Registry.LocalMachine.CreateSubKey(Key).SetValue("ServicePort", port, RegistryValueKind.DWord);
        SetServer("127.0.0.1");
        // At level 6 every LogString is expected to reach the trace; the log level test shows that
        // 0 drops it.
        SetLogLevel("6");
        // The service is marshalled before the controller is built, and the Controller field then
        // serves every test.
        QueueControllerService.Start(port);
        Controller = new QueueControllerClass();
    }

    static void SetServer(string server) { Registry.LocalMachine.CreateSubKey(Key).SetValue("QueueControllerServer", server); }

    // A key of its own each time: under Mono the library's Close of the same key drops one that is held.
    static void SetLogLevel(string level) { Registry.LocalMachine.CreateSubKey(Key + @"\Tracing").SetValue("LogLevel", level); }

    /// <summary>
    /// Creates a queue named Sales under a fresh GUID ID with the given capacity, and fails the
    /// test unless CreateQueue returns 0.
    /// </summary>
    static string NewQueue(int size)
    {
        string id = Guid.NewGuid().ToString();
        Assert.Equal(0, Controller.CreateQueue(id, "Sales", size));
        return id;
    }

    /// <summary>
    /// Reads the whole file, which holds everything traced so far in the run by all tests, so
    /// asserts look for unique call IDs.
    /// </summary>
    static string Trace(string file) { return File.ReadAllText(Path.Combine(Traces, file)); }

    [Fact]
    public void LogStringWritesTheScriptingTraceWithItsColour()
    {
        string call = Guid.NewGuid().ToString();
        // The title is expected to be the call ID, a space and the text with its leading spaces
        // kept, so "   waiting" shows as four spaces then waiting, coloured LightSkyBlue, while
        // "answered" is coloured DarkBlue.
        Controller.LogString(call, "   waiting");
        Controller.LogString(call, "answered");
        Assert.Contains("\tScripting\tLightSkyBlue\t" + call + "    waiting\t", Trace("SwyxQueueScripting.sil"));
        Assert.Contains("\tScripting\tDarkBlue\t" + call + " answered\t", Trace("SwyxQueueScripting.sil"));
    }

    [Fact]
    public void LogLevelChangeTakesEffectWithoutRestart()
    {
        string call = Guid.NewGuid().ToString();
        SetLogLevel("0");
        // Each three-second wait gives the library time to pick up the changed LogLevel; the test
        // only passes if that happens within the wait.
        Thread.Sleep(3000);
        Controller.LogString(call, "dropped");
        SetLogLevel("6");
        Thread.Sleep(3000);
        Controller.LogString(call, "written");
        Assert.DoesNotContain(call + " dropped", Trace("SwyxQueueScripting.sil"));
        Assert.Contains(call + " written", Trace("SwyxQueueScripting.sil"));
    }

    [Fact]
    public void VersionAndLicenceAreTheServicesAnswers()
    {
        string version = null, licence = null;
        // Both strings come back through ref with a 0 status and must equal the service's assembly
        // version and its fixed licence text.
        Assert.Equal(0, Controller.GetVersion(ref version));
        Assert.Equal(typeof(QueueControllerService).Assembly.GetName().Version.ToString(), version);
        Assert.Equal(0, Controller.GetLicense(ref licence));
        Assert.Equal("No licence installed", licence);
    }

    [Fact]
    public void QueueIsCreatedReadChangedAndDeleted()
    {
        string queue = NewQueue(5), name = null;
        // waiting starts at -1 so the assert proves the call really wrote 0.
        int size = 0, waiting = -1;
        Assert.Equal(0, Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting));
        Assert.Equal(("Sales", 5, 0), (name, size, waiting));
        Assert.Equal(0, Controller.SetQueueAttributes(queue, "Support", 3));
        Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting);
        Assert.Equal(("Support", 3), (name, size));
        Assert.Equal(0, Controller.DeleteQueue(queue));
        // Once deleted, the same ID is refused with 1.
        Assert.Equal(1, Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting));
    }

    [Fact]
    public void CallsAreAddedAndRemoved()
    {
        string queue = NewQueue(3), name = null;
        int size = 0, waiting = 0;
        object language = null;
        // Positions 0, 1 and 9 all succeed, and the third call fills the capacity of 3 exactly.
        Assert.Equal(0, Controller.AddCallToQueue(queue, "c1", 0));
        Assert.Equal(0, Controller.AddCallToQueue(queue, "c2", 1));
        Assert.Equal(0, Controller.AddCallToQueueEx(queue, "c3", 9, new object[,] { { "Language", "de" } }));
        Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting);
        Assert.Equal(3, waiting);
        Controller.GetCallProperty(queue, "c3", "Language", ref language, "en");
        Assert.Equal("de", language);
        Assert.Equal(0, Controller.RemoveCallFromQueue(queue, "c3"));
        Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting);
        Assert.Equal(2, waiting);
        // After removal the default en comes back, so a call's properties go with the call.
        Controller.GetCallProperty(queue, "c3", "Language", ref language, "en");
        Assert.Equal("en", language);
    }

    [Fact]
    public void CallPropertyIsSetAndRead()
    {
        string queue = NewQueue(1);
        object value = null;
        Controller.AddCallToQueue(queue, "c1", 0);
        Controller.GetCallProperty(queue, "c1", "Agent", ref value, "none");
        Assert.Equal("none", value);
        Assert.Equal(0, Controller.SetCallProperty(queue, "c1", "Agent", 42));
        Controller.GetCallProperty(queue, "c1", "Agent", ref value, "none");
        // The int 42 comes back boxed, and Assert.Equal compares it with 42 as objects.
        Assert.Equal(42, value);
    }

    [Fact]
    public void QueuePropertyIsSetAndRead()
    {
        string queue = NewQueue(1);
        object value = null;
        Assert.Equal(0, Controller.SetQueueProperty(queue, "Open", true));
        Controller.GetQueueProperty(queue, "Open", ref value, false);
        Assert.Equal(true, value);
    }

    [Fact]
    public void GlobalPropertyIsSetAndRead()
    {
        string property = Guid.NewGuid().ToString();
        object value = null;
        Controller.GetGlobalProperty(property, ref value, "unset");
        Assert.Equal("unset", value);
        Assert.Equal(0, Controller.SetGlobalProperty(property, "night"));
        Controller.GetGlobalProperty(property, ref value, "unset");
        Assert.Equal("night", value);
    }

    [Fact]
    public void GroupMembersFollowMaxAndMin()
    {
        string group = Guid.NewGuid().ToString();
        // Traced with 1 as the third argument: alice joins an empty group, bob is refused because
        // the group already holds one, and alice is refused again as a member already even with 0;
        // removing her with 1 is refused because it would leave none, with 0 it succeeds, and a
        // second removal fails since she is gone.
        Assert.Equal(0, Controller.AddUserToGroup("alice", group, 1, 0));
        Assert.Equal(1, Controller.AddUserToGroup("bob", group, 1, 0));
        Assert.Equal(1, Controller.AddUserToGroup("alice", group, 0, 0));
        Assert.Equal(1, Controller.RemoveUserFromGroup("alice", group, 1, 0));
        Assert.Equal(0, Controller.RemoveUserFromGroup("alice", group, 0, 0));
        Assert.Equal(1, Controller.RemoveUserFromGroup("alice", group, 0, 0));
    }

    [Fact]
    public void SendMessageReachesTheService()
    {
        // Console output goes to a StringWriter because the service runs in this process and
        // prints the message there; finally restores it even if the assert fails.
        var console = Console.Out;
        var output = new StringWriter();
        Console.SetOut(output);
        try { Assert.Equal(0, Controller.SendMessage("call me back", "alice")); }
        finally { Console.SetOut(console); }
        Assert.Contains("Message to alice: call me back", output.ToString());
    }

    [Fact]
    public void RefusalsOfUnknownQueueFullQueueAndUnknownCall()
    {
        string name = null, queue = NewQueue(1);
        int size = 0, waiting = 0;
        // A second CreateQueue with an existing ID is refused.
        Assert.Equal(1, Controller.CreateQueue(queue, "Again", 1));
        Assert.Equal(1, Controller.DeleteQueue("unknown"));
        Assert.Equal(1, Controller.SetQueueAttributes("unknown", "x", 1));
        Assert.Equal(1, Controller.AddCallToQueue("unknown", "c1", 0));
        Assert.Equal(1, Controller.SetQueueProperty("unknown", "Open", true));
        Assert.Equal(0, Controller.AddCallToQueue(queue, "c1", 0));
        Assert.Equal(1, Controller.AddCallToQueue(queue, "c1", 0));
        // Raising the size from 1 to 2 lets c2 in, so c3 is refused because the queue is full, not
        // because of its ID.
        Controller.SetQueueAttributes(queue, "Sales", 2);
        Assert.Equal(0, Controller.AddCallToQueue(queue, "c2", 0));
        Assert.Equal(1, Controller.AddCallToQueueEx(queue, "c3", 0, new object[0, 2]));
        // c3 was never added, so removing it or setting its property gives 1, and two calls still
        // wait.
        Assert.Equal(1, Controller.RemoveCallFromQueue(queue, "c3"));
        Assert.Equal(1, Controller.SetCallProperty(queue, "c3", "Agent", 1));
        Controller.GetQueueAttributes(queue, ref name, ref size, ref waiting);
        Assert.Equal(2, waiting);
    }

    [Fact]
    public void ServerAddressIsTracedAndAnUnresolvableOneDoesNotThrow()
    {
        // The trace length is taken first so only what this test adds is searched.
        int before = Trace("SwyxQueueLibrary.sil").Length;
        try
        {
            SetServer("::1");
            new QueueControllerClass();
            SetServer("no-such-host.invalid");
            new QueueControllerClass();
        }
        finally { SetServer("127.0.0.1"); }
        string traced = Trace("SwyxQueueLibrary.sil").Substring(before);
        Assert.Contains("\ttcp://[::1]:", traced);
        Assert.Contains("\tError\tLibrary\t", traced);
        Assert.Contains("SocketException", traced);
    }
}
