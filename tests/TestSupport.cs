using System;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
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

    /// <summary>
    /// Runs a program's Main on its own STA thread; onForm runs on the first open form of type T,
    /// on the form's thread. Returns true when Main ended by itself within the time given.
    /// </summary>
    public static bool RunMain<T>(Assembly program, string[] args, Action<T> onForm, TimeSpan limit) where T : Form
    {
        Exception error = null;
        var thread = new Thread(() =>
        {
            try { program.GetType("Program").GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, new object[] { args }); }
            catch (Exception ex) { error = ex; }
        });
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        var deadline = DateTime.UtcNow + limit;
        bool seen = false;
        while (thread.IsAlive && DateTime.UtcNow < deadline)
        {
            var form = Application.OpenForms.OfType<T>().FirstOrDefault();
            if (!seen && form != null && form.IsHandleCreated)
            {
                seen = true;
                form.Invoke(new Action(() => onForm(form)));
            }
            Thread.Sleep(100);
        }
        var ended = thread.Join(0);
        if (!ended) { foreach (Form f in Application.OpenForms.OfType<Form>().ToArray()) f.BeginInvoke(new Action(f.Close)); thread.Join(5000); }
        if (error != null) throw error;
        return ended;
    }
}
