using System.Collections.Concurrent;
using System.Diagnostics;
using Torvizo.Desktop;
using Torvizo.Shared;

namespace Torvizo.Tests;

/// <summary>
/// A HostSession and a ViewerForm joined as MainForm joins them, through two ServerConnections
/// and the server stand-in. The viewer lives on its own STA thread with a message loop.
/// </summary>
public class RemoteSessionTests(StubServer server) : IClassFixture<StubServer>
{
    static readonly TimeSpan Patience = TimeSpan.FromSeconds(60);

    [Fact]
    public void ViewerGetsTheScreenAndAKeyframeWhenItAsks()
    {
        using var s = new Session(server.Url);

        Assert.True(s.Frames.TryTake(out var first, Patience));
        Assert.True(first.Keyframe);
        Assert.Equal(Screen.PrimaryScreen.Bounds.Size, first.Size);
        // The viewer drew it: its ack asks for nothing more.
        Assert.True(s.Acks.TryTake(out var ack, Patience));
        Assert.Equal((first.Seq, false), ack);

        // An ack asking for a keyframe brings the whole screen again, even when nothing changed.
        s.Viewer.Invoke(() => s.Viewer.OnBadFrame(first.Seq));
        (long Seq, bool Keyframe, Size Size) next;
        do Assert.True(s.Frames.TryTake(out next, Patience));
        while (!next.Keyframe);
        Assert.True(next.Seq > first.Seq);
    }

    [Fact]
    public void ClipboardCrossesWithoutComingBack()
    {
        // Another X program holds text on the clipboard that Mono's Clipboard throws on reading;
        // later it copies each line it is given, as a user copies in another program.
        using var other = Process.Start(new ProcessStartInfo("python3", "-c \"import tkinter as t, sys, select; r = t.Tk(); r.withdraw()\n" +
            "def put(s): r.clipboard_clear(); r.clipboard_append(s); r.update(); print(1, flush=True)\n" +
            "def poll(): select.select([sys.stdin], [], [], 0)[0] and put(sys.stdin.readline().strip()); r.after(100, poll)\n" +
            "put('perché'); poll(); r.after(60000, r.destroy); r.mainloop()\"")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardInput = true })!;
        Assert.Equal("1", other.StandardOutput.ReadLine());
        using var s = new Session(server.Url);

        Assert.True(s.Host.SendControlAsync(new ControlMessage(ControlKinds.Clipboard, "dal cliente")).Wait(Patience));
        var deadline = DateTime.UtcNow + Patience;
        while (true)
        {
            try { if ((string)s.Viewer.Invoke(() => Clipboard.GetText()) == "dal cliente") break; }
            catch { /* the other program's text, until the viewer puts its own */ }
            Assert.True(DateTime.UtcNow < deadline, "Gli appunti del tecnico non hanno ricevuto il testo.");
            Thread.Sleep(100);
        }

        // A few ticks of the clipboard timer (500 ms): an echo would leave now. Then the
        // technician copies something in another program, which must be the first clipboard
        // text the host gets.
        Thread.Sleep(1500);
        other.StandardInput.WriteLine("dal tecnico");
        other.StandardInput.Flush();
        Assert.Equal("1", other.StandardOutput.ReadLine());
        ControlMessage message;
        do Assert.True(s.HostControls.TryTake(out message, Patience));
        while (message.Kind != ControlKinds.Clipboard);
        Assert.Equal("dal tecnico", message.Text);
        other.Kill();
    }

    sealed class Session : IDisposable
    {
        public readonly ServerConnection Technician, Customer;
        public readonly HostSession Host;
        public readonly ViewerForm Viewer;
        public readonly BlockingCollection<(long Seq, bool Keyframe, Size Size)> Frames = new();
        public readonly BlockingCollection<(long, bool)> Acks = new();
        public readonly BlockingCollection<ControlMessage> HostControls = new();

        public Session(string url)
        {
            // Il codice tecnico di stubs/server/settings.json.
            Technician = new ServerConnection(url, Guid.NewGuid().ToString("N"), "TEC-PROVA-1");
            Customer = new ServerConnection(url, Guid.NewGuid().ToString("N"), null);
            Assert.True(Technician.ConnectAsync().Wait(Patience) && Customer.ConnectAsync().Wait(Patience));

            var incoming = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            Customer.IncomingRequest += (sessionId, _, _, _) => incoming.TrySetResult(sessionId);
            var request = Technician.RequestConnectionAsync(Customer.MyId!);
            Assert.True(request.Wait(Patience) && request.Result.Ok, request.Result.Error);
            var sessionId = request.Result.SessionId!;

            ViewerForm? viewer = null;
            using var created = new ManualResetEventSlim();
            var ui = new Thread(() =>
            {
                viewer = new ViewerForm(Technician, sessionId, Customer.MyId!);
                _ = viewer.Handle;
                created.Set();
                Application.Run();
            });
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            Assert.True(created.Wait(Patience));
            Viewer = viewer!;
            Host = new HostSession(Customer, sessionId, Technician.MyId!, Technician.TechnicianName);

            // As MainForm: events reach the viewer on its thread, acks reach the host directly.
            Technician.SessionAccepted += _ => Viewer.BeginInvoke(() => Viewer.OnAccepted());
            Technician.ControlReceived += (_, m) => Viewer.BeginInvoke(() => Viewer.HandleControl(m));
            Technician.FrameReceived += (_, seq, packet) =>
            {
                var frame = FramePacket.Read(packet);
                Frames.Add((seq, frame.Keyframe, new Size(frame.Width, frame.Height)));
                Viewer.BeginInvoke(() => Viewer.ApplyFrame(seq, frame));
            };
            Customer.FrameAcked += (_, seq, needKeyframe) =>
            {
                Acks.Add((seq, needKeyframe));
                Host.OnFrameAcked(seq, needKeyframe);
            };
            Customer.ControlReceived += (_, m) => HostControls.Add(m);

            Assert.True(incoming.Task.Wait(Patience));
            var respond = Customer.RespondAsync(incoming.Task.Result, accept: true);
            Assert.True(respond.Wait(Patience) && respond.Result);
            Host.Start();
        }

        public void Dispose()
        {
            Host.Stop();
            Viewer.Invoke(() => { Viewer.Close(); Viewer.Dispose(); Application.ExitThread(); });
            Technician.DisposeAsync().AsTask().Wait(Patience);
            Customer.DisposeAsync().AsTask().Wait(Patience);
        }
    }
}
