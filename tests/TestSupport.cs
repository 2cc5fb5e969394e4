using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;

static class TestSupport
{
    public static void Run(string file, string args)
    {
        using (var p = Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false }))
            p.WaitForExit();
    }

    /// <summary>
    /// Runs a form's message loop on its own STA thread; onShown runs once the form is shown.
    /// Returns true when the loop ended by itself within the time given.
    /// </summary>
    public static bool RunForm(Func<Form> create, Action<Form> onShown, TimeSpan limit)
    {
        Form form = null;
        Exception error = null;
        var thread = new Thread(() =>
        {
            try
            {
                form = create();
                form.Shown += (s, e) => onShown(form);
                Application.Run(form);
            }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        var ended = thread.Join(limit);
        if (!ended && form != null)
        {
            form.BeginInvoke(new Action(form.Close));
            thread.Join(5000);
        }
        if (error != null) throw error;
        return ended;
    }
}
