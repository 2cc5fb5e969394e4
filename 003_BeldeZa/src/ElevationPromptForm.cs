using BeldeZa.CredProAgent;
using Microsoft.Win32;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;

//----------------------
// Form used to prompt.
//----------------------
public sealed partial class ElevationPromptForm : Form
{
    // Members.
    private bool m_EndUserElevation;
    private string m_FilePath;
    private string m_Arguments;
    private string m_PID;
    private System.Windows.Forms.Timer m_Timer;
    private BeldeZa.Beacon.ElevateStatus m_Status;
    private Font m_BlackText;
    private Font m_BoldText;
    private System.Threading.Timer m_ElevateTimer;
    private BeldeZa.CredProAgent.UnsentEndUserElevation m_UnsentElevation;
    private System.ComponentModel.IContainer components;
    private System.Windows.Forms.Button m_BtnElevate;
    private System.Windows.Forms.Button m_BtnCancel;
    private System.Windows.Forms.RichTextBox m_RtbMain;
    private System.Windows.Forms.Button m_BtnClipboardGuid;
    private int m_TimeoutCountdown = 20;

    // Constructors.
    public ElevationPromptForm()
    {
        // Standard form initializer.
        InitializeComponent(); Icon = LocalizedResources.GetAppIcon();

        // Log.
        if (AppLogger.GetVerbosity() >= 4)
        {
            // Log arguments.
            StringBuilder sb = new StringBuilder(string.Format(StackGuard.GetString(500797032), Program.CommandLineArgs.Length));
            for (int i = 0; i < Program.CommandLineArgs.Length; i++) sb.Append(string.Format(StackGuard.GetString(500796942), i, Program.CommandLineArgs[i]));
            
            // Log this.
            AppLogger.LogIfTrace(sb.ToString());
        }

        // The first argument names the mode.
        string mode = string.Empty; if (Program.CommandLineArgs.Length != 0) mode = Program.CommandLineArgs[0];

        // Determine element launch to render based on argument in main().
        if (mode == StackGuard.GetString(500796977)) { LoadRequest(); EndElevation(); RenderEndUserElevationFormApproved(); AppLogger.LogIfInformation(string.Format(StackGuard.GetString(500797160), mode, m_Status)); return; }
        if (mode == StackGuard.GetString(500796962)) { LoadRequest(); EndElevation(); RenderEndUserElevationFormUacExpired(); AppLogger.LogIfInformation(string.Format(StackGuard.GetString(500797160), mode, m_Status)); OnLaunchedProcess(m_Status); return; }
        if (mode == StackGuard.GetString(500797149)) { m_EndUserElevation = true; m_RtbMain.AppendText(StackGuard.GetString(500797073)); ParseCredProArguments(); m_RtbMain.AppendText(m_FilePath); AppLogger.LogIfInformation(StackGuard.GetString(500797107) + mode + StackGuard.GetString(500797100) + m_FilePath); return; }
        if (mode == StackGuard.GetString(500797133)) { RenderElevationFormUacExpired(); return; } if (mode == StackGuard.GetString(500797176)) { RenderEndUserElevationForm(); return; }

        // Unknown argument.
        m_RtbMain.Text = StackGuard.GetString(500796765); CreateTimer(5); AppLogger.LogIfError(StackGuard.GetString(500796778) + mode);
    }
    private void CreateTimer(int start) { m_TimeoutCountdown = start; m_Timer = new System.Windows.Forms.Timer(); m_Timer.Interval = 1000; m_Timer.Tick += new EventHandler(OnTimerTickEvent); m_Timer.Start(); }

    // Methods.
    string TimeoutCountdownString() { return string.Format(StackGuard.GetString(500796727), m_TimeoutCountdown); }
    void OnTimerTickEvent(object sender, EventArgs e) { m_TimeoutCountdown--; m_BtnCancel.Text = string.Format(StackGuard.GetString(500796905), m_TimeoutCountdown); if (m_TimeoutCountdown <= 0) { m_Timer.Stop(); Close(); } }
    void OnLaunchedProcess(BeldeZa.Beacon.ElevateStatus status) { if (status != null) { try { using (var reg = Registry.LocalMachine.OpenSubKey(StackGuard.GetString(500796859), true)) { reg.DeleteValue(status.guid, false); } } catch (Exception err) { AppLogger.LogErrorWithException(string.Format(StackGuard.GetString(500796176), status.guid, status), err); } } }
    void ParseCredProArguments()
    {
        // Parse command line arguments from Cred Pro Agent.

        // Check for the count of arguments.
        try
        {
            // We have enough parameters to parse.
            if (Program.CommandLineArgs.Length > 2)
            {
                // The second argument is passed on as the launching identity.
                m_PID = Program.CommandLineArgs[1].Trim();

                // The third argument is the file path.
                m_FilePath = Program.CommandLineArgs[2];
                try
                {
                    FileInfo fi = new FileInfo(Trim(m_FilePath)); if (!fi.Exists) AppLogger.LogIfError(StackGuard.GetString(500796383) + m_FilePath);

                    // Parsing the arguments; if any.
                    StringBuilder sb = new StringBuilder();
                    for (int i = 3; i < Program.CommandLineArgs.Length; i++) { if (sb.Length > 0) sb.Append(' '); sb.Append(Program.CommandLineArgs[i]); }
                    m_Arguments = sb.ToString();
                }
                catch (Exception err) { AppLogger.LogErrorWithException(StackGuard.GetString(500796352) + m_FilePath, err); }
                return;
            }

            // Log that we didn't have enough to parse.
            AppLogger.LogIfError(StackGuard.GetString(500796399));
        }

        // Log.
        catch (Exception err) { AppLogger.LogErrorWithException(StackGuard.GetString(500795987), err); }
    }
    void CreateFormRenderLayout()
    {
        if (m_BlackText == null)
        {
            // Store the main text style.
            m_BlackText = m_RtbMain.SelectionFont; m_BoldText = new Font(m_BlackText, FontStyle.Bold);
        }
    }
    void RenderEndUserElevationFormApproved()
    {
        // Print status succinct information to the output.
        m_RtbMain.AppendText(StackGuard.GetString(500795925)); CreateFormRenderLayout();

        // Print the highlighted status to the screen.
        Color clr = m_RtbMain.SelectionColor; m_RtbMain.SelectionColor = Color.Green; m_RtbMain.SelectionFont = m_BoldText; m_RtbMain.AppendText(StackGuard.GetString(500795943)); m_RtbMain.SelectionColor = clr;

        // Prepare the form to look succinct for the user.
        FormatStatus(false);

        // Show the elevate button in place of the clipboard button.
        m_BtnElevate.Visible = true;
        m_BtnClipboardGuid.Visible = false;
        int left = m_BtnCancel.Left;
        m_BtnCancel.Left = m_BtnClipboardGuid.Left;
        m_BtnElevate.Left = left;
    }
    void RenderEndUserElevationFormUacExpired()
    {
        // Print status succinct information to the output.
        m_RtbMain.AppendText(StackGuard.GetString(500795925)); CreateFormRenderLayout();

        // Print the highlighted status to the screen.
        m_RtbMain.SelectionFont = m_BoldText; Color clr = m_RtbMain.SelectionColor; m_RtbMain.SelectionColor = Color.Red; m_RtbMain.AppendText(StackGuard.GetString(500796119)); m_RtbMain.SelectionColor = clr;

        // Prepare the form to look succinct for the user.
        FormatStatus(false); AppendWithBoldKey(StackGuard.GetString(500796097), m_Status.resolution.findings_reason);

        // Only display a close button.
        m_BtnClipboardGuid.Visible = false; m_BtnCancel.Left = m_BtnClipboardGuid.Left;
    }
    void FormatStatus(bool showEnd = true)
    {
        // Render status to form.
        m_RtbMain.AppendText(StackGuard.GetString(500797248)); AppendWithBoldKey(StackGuard.GetString(500796149), m_Status.executable.filepath);
        AppendWithBoldKey(StackGuard.GetString(500796130), m_Status.GetCreatedDateTime().ToLocalTime().ToString()); AppendWithBoldKey(StackGuard.GetString(500796053), m_Status.request_reason);
        if (showEnd) m_RtbMain.AppendText(StackGuard.GetString(500796032));
    }
    void FormatStatus(BeldeZa.CredProAgent.UnsentEndUserElevation unsent)
    {
        // Render status to form.
        m_RtbMain.AppendText(StackGuard.GetString(500797248)); AppendWithBoldKey(StackGuard.GetString(500796149), unsent.Path);
        AppendWithBoldKey(StackGuard.GetString(500796130), new DateTime(unsent.time * TimeSpan.TicksPerSecond, DateTimeKind.Utc).ToLocalTime().ToString()); AppendWithBoldKey(StackGuard.GetString(500796053), unsent.Reason);
        
        // EOF.
        m_RtbMain.AppendText(StackGuard.GetString(500796032));
    }
    void AppendWithBoldKey(string key, string text)
    {
        // Append to the outbound with styling.
        m_RtbMain.AppendText(StackGuard.GetString(500797248)); m_RtbMain.SelectionFont = m_BoldText; m_RtbMain.AppendText(key); m_RtbMain.AppendText(StackGuard.GetString(500797328)); m_RtbMain.SelectionFont = m_BlackText; m_RtbMain.AppendText(text ?? string.Empty);
    }
    static string GetExpectedUacManifest() { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), StackGuard.GetString(500795768)); }
    void BtnElevate_Click(object sender, EventArgs e) { LaunchElevated(m_Status.user_id, m_Status.executable.filepath, m_Status.executable.arguments); }
    static string Trim(string file) { char[] delims = new char[] { ' ', '"' }; return file.Trim(delims); }
    public static void LaunchElevatedProcess(string who, string file, string arguments)
    {
        // Create the variables that we need to launch as user.
        // Prepare the binary and the arguments.
        file = Trim(file).ToLower(); string binary; string launch_arguments = null;
        if (file.EndsWith(StackGuard.GetString(500795758)))
        {
            // Prepare the launcher with the file and arguments.
            binary = GetExpectedUacManifest(); launch_arguments = StackGuard.GetString(500795675) + file + StackGuard.GetString(500795664);
            if (!string.IsNullOrEmpty(arguments)) launch_arguments += StackGuard.GetString(500795656) + arguments;
        }
        else
        {
            // Prepare the quoted file and pass through the arguments.
            binary = StackGuard.GetString(500795664) + file + StackGuard.GetString(500795664);
            if (!string.IsNullOrEmpty(arguments)) launch_arguments = arguments;
        }

        // Log.
        AppLogger.LogIfInformation(StackGuard.GetString(500795648) + who + StackGuard.GetString(500795864) + binary + StackGuard.GetString(500795854) + launch_arguments + StackGuard.GetString(500795890) + file + StackGuard.GetString(500795807) + arguments);

        // Launch.
        uint pid; string error; if (CredProNative.LaunchProcessUnderUserSession(who, binary, launch_arguments, out pid, out error) != 0) { AppLogger.LogIfError(StackGuard.GetString(500795783) + who + StackGuard.GetString(500795475) + binary + StackGuard.GetString(500795475) + launch_arguments + StackGuard.GetString(500795890) + file + StackGuard.GetString(500795807) + arguments + StackGuard.GetString(500795467) + error); }
    }
    void LaunchElevated(string who, string file, string arguments)
    {
        // Launch.
        LaunchElevatedProcess(who, file, arguments);

        // Kill launch notice.
        OnLaunchedProcess(m_Status);

        // Close this thing.
        Close();
    }
    void BtnCancel_Click(object sender, EventArgs e) { Close(); }
    void ElevationPromptForm_Shown(object sender, EventArgs e) { if (m_EndUserElevation) { /* Disable the window reference. */ m_EndUserElevation = false; m_ElevateTimer = new System.Threading.Timer(OnEndUserElevationElevateThreadedCallback, this, 100, Timeout.Infinite); } }
    void EndUserElevationElevateThreadedWorker()
    {
        // Do we need to invoke the thread?
        if (InvokeRequired) { Invoke(new Action(EndUserElevationElevateThreadedWorkerSafe)); return; }

        // Call into the thread safe invocation.
        LaunchElevated(m_PID, m_FilePath, m_Arguments); 
    }
    static void OnEndUserElevationElevateThreadedCallback(object state) { ((ElevationPromptForm)state).EndUserElevationElevateThreadedWorker(); }
    void RenderEndUserElevationForm()
    {
        // Ask the user to elevate if they choose.
        BeldeZa.Beacon.ElevateStatus status;
        if (VerifyStatusGuid(StackGuard.GetString(500795169), out status))
        { m_Status = status; m_RtbMain.AppendText(StackGuard.GetString(500795348)); CreateFormRenderLayout(); FormatStatus(); } else m_RtbMain.AppendText(StackGuard.GetString(500795291));
    }
    void RenderElevationFormUacExpired()
    {
        BeldeZa.CredProAgent.UnsentEndUserElevation unsent;
        if (VerifyUacExpiredGuid(StackGuard.GetString(500795319), out unsent))
        { m_UnsentElevation = unsent; m_RtbMain.AppendText(StackGuard.GetString(500794961)); CreateFormRenderLayout(); FormatStatus(unsent); } else m_RtbMain.AppendText(StackGuard.GetString(500795291));
    }
    static string GetKillProcessName()
    {
        // Obtain kill process over elevated user.
        FileInfo fi = new FileInfo(Assembly.GetExecutingAssembly().Location); return Path.Combine(fi.DirectoryName, StackGuard.GetString(500794937));
    }
    void m_BtnClipboardGuid_Click(object sender, EventArgs e)
    {
        // Nothing exceptional to catch.
        try
        {
            // When this event happens, we need to kill the process that is requesting credentials on the system.
            if (m_Status!= null) { uint last_process_id; string error_message; 
                CredProNative.LaunchProcessAsUser(m_Status.user_id, GetKillProcessName(), null, out last_process_id, out error_message); }
            else if (m_UnsentElevation!=null) { uint last_process_id; string error_message; 
                CredProNative.LaunchProcessAsUser(m_UnsentElevation.User, GetKillProcessName(), null, out last_process_id, out error_message); }
        }
        catch (Exception ex) { MessageBox.Show(StackGuard.GetString(500794916) + ex.Message); }

        // Close down this item.
        Close();
    }
    void EndElevation()
    {
        // Notify the helper about the handled elevation.
        if (m_Status != null)
        {
            string current_file_path = Assembly.GetExecutingAssembly().Location; string text = StackGuard.GetString(500795664) + current_file_path + StackGuard.GetString(500795113) + m_Status.guid;
            uint session_id = (uint)Process.GetCurrentProcess().SessionId; CredProNative.KillProcess(session_id, text);
        }
    }
    protected override void Dispose(bool disposing) { if (disposing && components != null) { components.Dispose(); } base.Dispose(disposing); }
    void InitializeComponent()
    {
        m_BtnElevate = new System.Windows.Forms.Button();
        m_BtnCancel = new System.Windows.Forms.Button();
        m_RtbMain = new System.Windows.Forms.RichTextBox();
        m_BtnClipboardGuid = new System.Windows.Forms.Button();
        SuspendLayout();
        // 
        // m_BtnElevate
        // 
        m_BtnElevate.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
        m_BtnElevate.Location = new System.Drawing.Point(232, 167);
        m_BtnElevate.Name = StackGuard.GetString(500795038);
        m_BtnElevate.Size = new System.Drawing.Size(104, 23);
        m_BtnElevate.TabIndex = 2;
        m_BtnElevate.Text = StackGuard.GetString(500795010);
        m_BtnElevate.UseVisualStyleBackColor = true;
        m_BtnElevate.Visible = false;
        m_BtnElevate.Click += new System.EventHandler(BtnElevate_Click);
        // 
        // m_BtnCancel
        // 
        m_BtnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
        m_BtnCancel.Location = new System.Drawing.Point(122, 167);
        m_BtnCancel.Name = StackGuard.GetString(500795056);
        m_BtnCancel.Size = new System.Drawing.Size(104, 23);
        m_BtnCancel.TabIndex = 3;
        m_BtnCancel.Text = StackGuard.GetString(500795046);
        m_BtnCancel.UseVisualStyleBackColor = true;
        m_BtnCancel.Click += new System.EventHandler(BtnCancel_Click);
        // 
        // m_RtbMain
        // 
        m_RtbMain.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) | System.Windows.Forms.AnchorStyles.Left) | System.Windows.Forms.AnchorStyles.Right)));
        m_RtbMain.BorderStyle = System.Windows.Forms.BorderStyle.None;
        m_RtbMain.Location = new System.Drawing.Point(13, 13);
        m_RtbMain.Name = StackGuard.GetString(500797327);
        m_RtbMain.ReadOnly = true;
        m_RtbMain.Size = new System.Drawing.Size(323, 148);
        m_RtbMain.TabIndex = 5;
        m_RtbMain.Text = "";
        // 
        // m_BtnClipboardGuid
        // 
        m_BtnClipboardGuid.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left));
        m_BtnClipboardGuid.Location = new System.Drawing.Point(13, 167);
        m_BtnClipboardGuid.Name = StackGuard.GetString(500794706);
        m_BtnClipboardGuid.Size = new System.Drawing.Size(104, 23);
        m_BtnClipboardGuid.TabIndex = 6;
        m_BtnClipboardGuid.Text = StackGuard.GetString(500794745);
        m_BtnClipboardGuid.UseVisualStyleBackColor = true;
        m_BtnClipboardGuid.Click += new System.EventHandler(m_BtnClipboardGuid_Click);
        // 
        // ElevationPromptForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(348, 199);
        Controls.Add(m_BtnClipboardGuid);
        Controls.Add(m_RtbMain);
        Controls.Add(m_BtnCancel);
        Controls.Add(m_BtnElevate);
        MaximizeBox = false;
        MinimizeBox = false;
        Name = StackGuard.GetString(500794733);
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = StackGuard.GetString(500794654);
        TopMost = true;
        Shown += new System.EventHandler(ElevationPromptForm_Shown);
        ResumeLayout(false);
    }
    void EndUserElevationElevateThreadedWorkerSafe() { EndUserElevationElevateThreadedWorker(); }

    // Types.
    private sealed class ExecutableDetails
    {
        public string ExecutablePath;
    }
    private sealed class ReasonDetails
    {
        public string ReasonText;
    }
}
