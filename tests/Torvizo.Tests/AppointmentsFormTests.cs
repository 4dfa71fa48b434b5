using Torvizo.Desktop;

namespace Torvizo.Tests;

public class AppointmentsFormTests(StubServer server) : IClassFixture<StubServer>
{
    /// <summary>Brings the form's awaits back to its own thread, whose messages the test pumps.</summary>
    sealed class FormContext(Control form) : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object? state) => form.BeginInvoke(d, state);
    }

    static bool Pump(Func<bool> done)
    {
        for (var end = DateTime.UtcNow.AddSeconds(30); !done() && DateTime.UtcNow < end; Thread.Sleep(10))
            Application.DoEvents();
        return done();
    }

    [Fact]
    public void FixingAnAppointmentTellsTheTechnicianToWarnTheCustomer()
    {
        var url = server.Url + "/functions/v1/";
        new SupportApi(url, null).CreateAsync("Mario Rossi", "La stampante non stampa", null, null, "123456789").Wait();
        var context = SynchronizationContext.Current;
        using var form = new AppointmentsForm(new SupportApi(url, "token-tecnico-di-prova"), _ => Task.CompletedTask);
        try
        {
            // The handle first, so that the context can post to the form before it loads the list.
            _ = form.Handle;
            SynchronizationContext.SetSynchronizationContext(new FormContext(form));
            form.Show();
            IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => All(x).Prepend(x));
            var list = All(form).OfType<ListView>().Single();
            Assert.True(Pump(() => list.Items.Count == 1));
            list.Items[0].Selected = true;
            // The dialog is confirmed as it stands, with the next free slot. Mono's modal loop puts its own
            // context on this thread (it posts to the first thread that made one), so the tick puts ours back.
            using var confirm = new System.Windows.Forms.Timer { Interval = 200 };
            confirm.Tick += (_, _) =>
            {
                foreach (var dialog in Application.OpenForms.OfType<ScheduleForm>().ToList()) dialog.DialogResult = DialogResult.OK;
                SynchronizationContext.SetSynchronizationContext(new FormContext(form));
            };
            confirm.Start();
            All(form).OfType<Button>().Single(b => b.Text == "Fissa appuntamento...").PerformClick();
            Assert.True(Pump(() => list.Items.Count == 1 && list.Items[0].SubItems[6].Text.StartsWith("Appuntamento")));
            Assert.Contains(All(form).OfType<Label>(), l => l.Text == "Appuntamento fissato (il cliente non ha lasciato l'email: avvisalo tu).");
        }
        finally { SynchronizationContext.SetSynchronizationContext(context); }
    }
}
