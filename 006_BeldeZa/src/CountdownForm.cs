/*
 * A small, always-on-top tool window at the top-right of the primary screen's working area counts
 * down the remaining UAC window time. Each second it calls GetUACWindowTimeRemaining and shows the
 * minutes and seconds in its title. When the time reaches zero it closes itself and skips the
 * options window. Any other close, such as the quit button, calls LaunchOptionsWindow from
 * FormClosed. ToJson and FromJson convert data contracts to and from UTF-8 JSON.
 */
using System;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using System.IO;
using System.Linq;

public sealed partial class CountdownForm : Form
{
    readonly Timer timer;
    uint remaining = 130;
    uint timeout;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button buttonQuit;
    private bool showOptions = true;
    public CountdownForm(uint timeout = default)
    {
        InitializeComponent();

        this.timeout = timeout;

        this.StartPosition = FormStartPosition.Manual;
        // The x value is the working-area width minus the form width, so the right edge sits on
        // the screen edge; y 0 is the top.
        this.Location = new System.Drawing.Point(System.Windows.Forms.Screen.PrimaryScreen.WorkingArea.Width - this.Width, 0);

        timer = new Timer();
        timer.Interval = 1000;
        timer.Tick += Timer_Tick;
        timer.Start();
    }

    private void Timer_Tick(object sender, EventArgs e)
    {
        // The timer stays off while the time is fetched, so no new tick fires before this one
        // finishes. It is turned back on only when time remains.
        timer.Enabled = false;
        remaining = GetUACWindowTimeRemaining();
        if (remaining == 0)
        {
            timer.Stop();
            // Clearing this flag makes FormClosed skip LaunchOptionsWindow for this close.
            showOptions = false;
            Close();
            return;
        }

        // For example, 130 seconds gives 2 minutes and 10 seconds.
        var minutes = remaining / 60;
        var seconds = remaining % 60;
        Text = string.Format(ResourceAccessor.UAC_Window_Time_Left, minutes, seconds);
        timer.Enabled = true;
    }

    private void buttonQuit_Click(object sender, EventArgs e)
    {
        Close();
    }

    public static string ToJson<T>(T obj)
    {
        using (var ms = new MemoryStream())
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            serializer.WriteObject(ms, obj);
            return Encoding.UTF8.GetString(ms.ToArray());
        }
    }

    public static T FromJson<T>(byte[] payload)
    {
        using (var ms = new MemoryStream(payload))
        {
            var deserializer = new DataContractJsonSerializer(typeof(T));
            return (T)deserializer.ReadObject(ms);
        }
    }

    private void CountdownForm_FormClosed(object sender, FormClosedEventArgs e)
    {
        if (showOptions)
        {
            LaunchOptionsWindow();
        }
    }

    protected override void Dispose(bool disposing)
    {
        // The timer is not in components, so it is disposed on its own here.
        if (disposing)
            timer.Dispose();
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    private void InitializeComponent()
    {
        this.buttonQuit = new System.Windows.Forms.Button();
        this.SuspendLayout();
        this.buttonQuit.Location = new System.Drawing.Point(9, 6);
        this.buttonQuit.Name = "buttonQuit";
        this.buttonQuit.Size = new System.Drawing.Size(184, 28);
        this.buttonQuit.TabIndex = 0;
        this.buttonQuit.Text = ResourceAccessor.Close_UAC_Window;
        this.buttonQuit.UseVisualStyleBackColor = true;
        this.buttonQuit.Click += new System.EventHandler(this.buttonQuit_Click);
        this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        this.ClientSize = new System.Drawing.Size(200, 41);
        this.Controls.Add(this.buttonQuit);
        this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
        this.MaximizeBox = false;
        this.MinimizeBox = false;
        this.Name = "CountdownForm";
        this.ShowInTaskbar = false;
        this.StartPosition = System.Windows.Forms.FormStartPosition.Manual;
        this.Text = "New UAC Window [__] minutes and [__] seconds";
        this.TopMost = true;
        this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.CountdownForm_FormClosed);
        this.ResumeLayout(false);
    }
}
