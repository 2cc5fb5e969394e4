/*
 * Windows Forms window listing the current user's elevation requests. A UI timer polls: it fires
 * first after 500 ms and then every 2000 ms. Each tick disables the timer and checks the
 * remediation service; if it is running, a background task queries the request pipe and marshals
 * the result back to the UI thread. There the lists are replaced, the view is rebuilt only when
 * HasChanges finds a difference, the previous selection is restored by guid, and the timer is
 * re-enabled. Revoke sends either "guid: ..." or "sha256: ..." for the selected row through a new
 * PipeClient.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Windows.Forms;
using BeldeZa.Beacon;
using BeldeZa.CredProAgent;

public sealed partial class RequestViewerForm : Form
{
    private readonly string Username = Environment.UserDomainName + @"\" + Environment.UserName;
    /// <summary>
    /// Designer widths captured at startup, used both as the widths for an empty list and as
    /// minimums when autosizing.
    /// </summary>
    private int[] ColumnSizes;
    /// <summary>
    /// Empty starting lists, so the first refresh compares against zero counts and redraws whenever
    /// any requests exist.
    /// </summary>
    private static readonly List<ElevateStatus> DefaultElevateStatusRequests = new List<ElevateStatus>();
    private static readonly List<UnsentEndUserElevation> DefaultUnsentEndUserElevationRequests = new List<UnsentEndUserElevation>();
    private IEnumerable<ElevateStatus> elevateStatusRequests = DefaultElevateStatusRequests;
    private IEnumerable<UnsentEndUserElevation> unsentEndUserElevationRequests = DefaultUnsentEndUserElevationRequests;
    /// <summary>
    /// Starts true, so a first failed check logs a lost connection, while a first successful one
    /// logs nothing.
    /// </summary>
    private bool connected = true;
    private string errorString = string.Empty;

    public RequestViewerForm()
    {
        InitializeComponent();

        // Set the source name used for log entries.
        AppLogger.EventSource = "AgentRequestViewer";

        // Disable the Revoke button upon launch
        revokeButton.Enabled = false;

        Icon = AgentRequestViewer.Properties.Resources.GetIcon();
        // Must run after InitializeComponent so it records the designer widths rather than zeros.
        RecordColumnWidths();

        // A short first delay; the first tick raises the interval to 2000 ms.
        updateTimer.Interval = 500;
        updateTimer.Start();
    }

    /// <summary>
    /// Clear and populate the UI listview from the current request lists.
    /// </summary>
    private void UpdateList()
    {
        // Each row's Tag holds the request object, which GetSelectedItem, SetSelectedItem and
        // RevokeButton_Click read back.
        requestListView.Items.Clear();

        // Load current/historical elevations
        foreach (ElevateStatus request in elevateStatusRequests)
        {
            var listItem = new ListViewItem(request.user_id);
            listItem.Tag = request;

            // The tooltip starts with a newline, followed by the path, arguments, MD5 and SHA-256,
            // one per line.
            string hashInformation = Environment.NewLine + request.executable.filepath + Environment.NewLine
                    + request.executable.arguments + Environment.NewLine
                    + request.executable.GetMd5() + Environment.NewLine
                    + request.executable.GetSha256();
            FileInfo fi = new FileInfo(request.executable.filepath);
            // Subitems are added in the column order User, File, Started, Status, State, Reason,
            // Arguments.
            listItem.SubItems.Add(fi.Name).Tag = hashInformation;
            listItem.SubItems.Add(request.CreatedAt().ToLocalTime().ToString());
            listItem.SubItems.Add(request.status);
            listItem.SubItems.Add(request.state);
            listItem.SubItems.Add(request.request_reason);
            listItem.SubItems.Add(request.executable.arguments);

            requestListView.Items.Add(listItem);
            listItem.ToolTipText = hashInformation;
        }

        // Load unsent elevations
        foreach (UnsentEndUserElevation request in unsentEndUserElevationRequests)
        {
            var listItem = new ListViewItem(request.User);
            listItem.Tag = request;

            string toolTipText = Environment.NewLine + request.Path + Environment.NewLine
                    + request.Arguments + Environment.NewLine
                    + request.md5 + Environment.NewLine
                    + request.sha256;
            listItem.ToolTipText = toolTipText;
            FileInfo fi = new FileInfo(request.Path);
            listItem.SubItems.Add(fi.Name);
            // Unsent requests have no start time, so the Started cell is empty.
            listItem.SubItems.Add(string.Empty);
            listItem.SubItems.Add("Unsent");
            listItem.SubItems.Add("Pending");
            listItem.SubItems.Add(request.Reason);
            listItem.SubItems.Add(request.Arguments);

            requestListView.Items.Add(listItem);
        }

        AutosizeRequestList();
    }

    private void UpdateTimer_Tick(object sender, EventArgs e)
    {
        try
        {
            // Disabled while a refresh is in flight, so ticks cannot start overlapping pipe
            // queries. It is re-enabled directly when the service is down, and otherwise by the
            // refresh path.
            updateTimer.Enabled = false;
            updateTimer.Interval = 2000;

            bool serviceRunning = IsRemediationServiceRunning();
            DisplayStatus(serviceRunning);
            // Runs the blocking pipe query off the UI thread.
            if (serviceRunning)
                Task.Run(() => UpdateLists());
            else
            {
                updateTimer.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    /// <summary>
    /// If something is selected, pull out the Tag object from it.
    /// </summary>
    /// <returns>Tag object for some ListViewItem</returns>
    private object GetSelectedItem()
    {
        // MultiSelect is false, so at most one index is selected.
        if (requestListView.SelectedIndices.Count > 0)
        {
            int selectedIndex = requestListView.SelectedIndices[0];
            return requestListView.Items[selectedIndex].Tag;
        }
        return null;
    }

    /// <summary>
    /// Take the object and attempt to set the list selection to it.
    /// </summary>
    /// <param name="tag">Tag object for a single ListViewItem</param>
    private void SetSelectedItem(object tag)
    {
        // Rows are rebuilt with the new request objects on each refresh, so items are matched by
        // guid rather than by reference. A null or unrecognized tag selects nothing.
        if (tag is ElevateStatus selected_request)
        {
            foreach (ListViewItem item in requestListView.Items)
            {
                if (item.Tag is ElevateStatus current_request)
                {
                    if (current_request.guid == selected_request.guid)
                    {
                        item.Selected = true;
                        return;
                    }
                }
            }
        }
        else
        {
            if (tag is UnsentEndUserElevation selected_unsent_request)
            {
                foreach (ListViewItem item in requestListView.Items)
                {
                    if (item.Tag is UnsentEndUserElevation current_unsent_request)
                    {
                        if (current_unsent_request.guid == selected_unsent_request.guid)
                        {
                            item.Selected = true;
                            return;
                        }
                    }
                }
            }
        }
    }

    private bool IsRemediationServiceRunning()
    {
        try
        {
            // A missing service or any other error counts as not running.
            using (var sc = new ServiceController("EvoNetAgentRemediate"))
                return sc.Status == ServiceControllerStatus.Running;
        }
        catch
        {
        }
        return false;
    }

    private void UpdateRequestsNeedAttention()
    {
        try
        {
            bool serviceRunning = IsRemediationServiceRunning();
            // Revoke is allowed only while the service is running and a row is selected.
            revokeButton.Enabled = serviceRunning && requestListView.SelectedIndices.Count > 0;
        }
        catch
        {
            revokeButton.Enabled = false;

        }
    }

    /// <summary>
    /// Counts are compared first, then entries by position, so a reordering also counts as a
    /// change. Only the listed fields are compared; for example, a change in arguments alone is not
    /// detected. The caller passes the previous lists while the fields already hold the new ones;
    /// the checks are symmetric, so this gives the same result.
    /// </summary>
    private bool HasChanges(IEnumerable<ElevateStatus> elevateStatusRequestsNew, IEnumerable<UnsentEndUserElevation> unsentEndUserElevationRequestsNew)
    {
        if (elevateStatusRequestsNew.Count() != elevateStatusRequests.Count())
            return true;
        if (unsentEndUserElevationRequestsNew.Count() != unsentEndUserElevationRequests.Count())
            return true;
        int elevateStatusRequestsNewCount = elevateStatusRequestsNew.Count();
        for (int i = 0; i < elevateStatusRequestsNewCount; i++)
        {
            ElevateStatus elevateStatusRequestNew = elevateStatusRequestsNew.ElementAt(i);
            ElevateStatus elevateStatusRequest = elevateStatusRequests.ElementAt(i);
            if (elevateStatusRequestNew.state != elevateStatusRequest.state
                || elevateStatusRequestNew.status != elevateStatusRequest.status
                || elevateStatusRequestNew.user_id != elevateStatusRequest.user_id
                || elevateStatusRequestNew.created_at != elevateStatusRequest.created_at
                || elevateStatusRequestNew.updated_at != elevateStatusRequest.updated_at
                || elevateStatusRequestNew.guid != elevateStatusRequest.guid
                || elevateStatusRequestNew.request_reason != elevateStatusRequest.request_reason)
                return true;
        }
        int unsentEndUserElevationRequestsNewCount = unsentEndUserElevationRequestsNew.Count();
        for (int i = 0; i < unsentEndUserElevationRequestsNewCount; i++)
        {
            UnsentEndUserElevation unsentEndUserElevationRequestNew = unsentEndUserElevationRequestsNew.ElementAt(i);
            UnsentEndUserElevation unsentEndUserElevationRequest = unsentEndUserElevationRequests.ElementAt(i);
            if (unsentEndUserElevationRequestNew.User != unsentEndUserElevationRequest.User
                || unsentEndUserElevationRequestNew.md5 != unsentEndUserElevationRequest.md5
                || unsentEndUserElevationRequestNew.Path != unsentEndUserElevationRequest.Path
                || unsentEndUserElevationRequestNew.Reason != unsentEndUserElevationRequest.Reason
                || unsentEndUserElevationRequestNew.sha256 != unsentEndUserElevationRequest.sha256)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Record the sizes of the list view columns for later use in the resize methods.
    /// </summary>
    private void RecordColumnWidths()
    {
        int columnCount = requestListView.Columns.Count;
        ColumnSizes = new int[columnCount];
        for (int i = 0; i < columnCount; i++)
        {
            ColumnSizes[i] = requestListView.Columns[i].Width;
        }

    }

    /// <summary>
    /// Resizes the list to fit the incoming request rows.
    /// </summary>
    private void AutosizeRequestList()
    {
        // With no rows, the recorded widths are restored instead of shrinking the columns to their
        // headers.
        if (requestListView.Items.Count == 0)
        {
            int columnCount = requestListView.Columns.Count;
            for (int i = 0; i < columnCount; i++)
            {
                requestListView.Columns[i].Width = ColumnSizes[i];
            }
            return;
        }
        foreach (ColumnHeader col in requestListView.Columns)
        {
            col.AutoResize(ColumnHeaderAutoResizeStyle.ColumnContent);
        }

        // Autosizing never makes a column narrower than its recorded width. For example, File
        // stays at 82 even if its content needs only 60.
        foreach (ColumnHeader col in requestListView.Columns)
        {
            if (col.Width < ColumnSizes[col.Index])
                col.Width = ColumnSizes[col.Index];
        }
    }

    private void RevokeButton_Click(object sender, EventArgs e)
    {
        try
        {
            if (requestListView.SelectedItems.Count > 0)
            {
                ListViewItem item = requestListView.SelectedItems[0];
                // The tag type picks the revoke key: sent or approved requests by guid, unsent
                // ones by SHA-256.
                ElevateStatus item_Elevate = item.Tag as ElevateStatus;
                UnsentEndUserElevation item_Unsent = item.Tag as UnsentEndUserElevation;
                if (item_Elevate != null)
                {
                    RevokeRequest("guid: " + item_Elevate.guid);
                }
                else
                {
                    if (item_Unsent != null)
                    {
                        RevokeRequest("sha256: " + item_Unsent.sha256);
                    }
                }
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message);
        }
    }

    private void RevokeRequest(String target)
    {
        PipeClient client = null;
        try
        {
            // A new client is opened for each revoke and disposed in finally even if Start or the
            // send throws. Exceptions propagate to RevokeButton_Click, which shows them.
            client = new PipeClient("AgentRequestViewer");
            client.Timeout(5000);
            client.Start();
            // Blocks the UI thread until the command completes or fails.
            client.SendCommandAsync(target).Wait();
        }
        finally
        {
            if (client != null)
                client.Dispose();
        }
    }

    private void OnRequestsPipeRefreshComplete(PipeEUERequestData requests)
    {
        // Called from the background task, so it re-posts itself to the UI thread and returns at
        // once.
        if (this.InvokeRequired)
        {
            BeginInvoke(new Action<PipeEUERequestData>(OnRequestsPipeRefreshComplete), new object[] { requests });
            return;
        }

        try
        {

            var elevateStatusRequestsOld = this.elevateStatusRequests;
            var unsentEndUserElevationRequestsOld = this.unsentEndUserElevationRequests;

            // Sent requests come first, then approved ones. This order affects the positional
            // comparison in HasChanges.
            var elevateStatusRequestsNew = new List<ElevateStatus>();
            elevateStatusRequestsNew.AddRange(requests.SentRequests);
            elevateStatusRequestsNew.AddRange(requests.ApprovedRequests);

            // The fields are updated before the comparison, so UpdateList renders the new data.
            this.elevateStatusRequests = elevateStatusRequestsNew;
            this.unsentEndUserElevationRequests = requests.UnsentRequests;

            if (HasChanges(elevateStatusRequestsOld, unsentEndUserElevationRequestsOld))
            {
                // The selection is captured before UpdateList clears the items, then restored by
                // guid afterwards.
                var tag = GetSelectedItem();
                UpdateList();
                SetSelectedItem(tag);
            }
            UpdateRequestsNeedAttention();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed displaying request data. ({ex})");
        }
        // Re-enabled even after a display failure, so polling continues.
        updateTimer.Enabled = true;
    }

    private void SetUpdateTimerEnabled(Boolean enabled)
    {
        if (this.InvokeRequired)
        {
            // Lets the background task re-enable the timer on the UI thread.
            BeginInvoke(new Action<Boolean>(SetUpdateTimerEnabled), new object[] { enabled });
            return;
        }
        updateTimer.Enabled = enabled;
    }

    private void DisplayStatus(Boolean connected)
    {
        // Logs only when the connection state changes, not on every tick.
        if (connected)
        {
            if (!this.connected)
            {
                this.connected = true;
                AppLogger.LogIfInformation("Reconnected");
            }
        }
        else
        {
            if (this.connected)
            {
                this.connected = false;
                AppLogger.LogIfError("Connection to EVO service lost");
            }
        }
    }

    private void DisplayStatus(String statusText)
    {
        // Logs only when the message changes. Passing an empty string resets it, so a repeat of
        // the same error after a success is logged again.
        if (this.errorString != statusText)
        {
            this.errorString = statusText;
            if (statusText != string.Empty)
                AppLogger.LogIfError(statusText);
        }
    }

    //UI
    private void InitializeComponent()
    {
        components = new System.ComponentModel.Container();
        requestListView = new System.Windows.Forms.ListView();
        userChHeader = new System.Windows.Forms.ColumnHeader();
        reasonChHeader = new System.Windows.Forms.ColumnHeader();
        file_nameChHeader = new System.Windows.Forms.ColumnHeader();
        updatedChHeader = new System.Windows.Forms.ColumnHeader();
        statusChHeader = new System.Windows.Forms.ColumnHeader();
        stateChHeader = new System.Windows.Forms.ColumnHeader();
        argsChHeader = new System.Windows.Forms.ColumnHeader();
        updateTimer = new System.Windows.Forms.Timer(components);
        revokeButton = new System.Windows.Forms.Button();
        revokeButtonToolTip = new System.Windows.Forms.ToolTip(components);
        SuspendLayout();
        // 
        // requestListView
        // 
        requestListView.Anchor =
                 System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom |
                 System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
        requestListView.BackColor = System.Drawing.SystemColors.Control;
        requestListView.BorderStyle = System.Windows.Forms.BorderStyle.None;
        requestListView.Columns.AddRange(new[] {
            userChHeader,
            file_nameChHeader,
            updatedChHeader,
            statusChHeader,
            stateChHeader,
            reasonChHeader,
            argsChHeader });
        requestListView.FullRowSelect = true;
        requestListView.HideSelection = false;
        requestListView.Location = new System.Drawing.Point(0, -1);
        requestListView.MultiSelect = false;
        requestListView.Name = "requestListView";
        requestListView.ShowItemToolTips = true;
        requestListView.Size = new System.Drawing.Size(780, 363);
        requestListView.TabIndex = 0;
        requestListView.UseCompatibleStateImageBehavior = false;
        requestListView.View = System.Windows.Forms.View.Details;
        // 
        // userChHeader
        // 
        userChHeader.Text = "User";
        // 
        // reasonChHeader
        // 
        reasonChHeader.DisplayIndex = 2;
        reasonChHeader.Text = "Reason";
        // 
        // file_nameChHeader
        // 
        file_nameChHeader.DisplayIndex = 1;
        file_nameChHeader.Text = "File";
        file_nameChHeader.Width = 82;
        // 
        // updatedChHeader
        // 
        updatedChHeader.Text = "Started";
        // 
        // statusChHeader
        // 
        statusChHeader.Text = "Status";
        // 
        // stateChHeader
        // 
        stateChHeader.Text = "State";
        // 
        // argsChHeader
        // 
        argsChHeader.Text = "Arguments";
        // 
        // updateTimer
        // 
        updateTimer.Tick += UpdateTimer_Tick;
        // 
        // revokeButton
        // 
        revokeButton.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right;
        revokeButton.Location = new System.Drawing.Point(787, 13);
        revokeButton.Name = "revokeButton";
        revokeButton.Size = new System.Drawing.Size(75, 23);
        revokeButton.TabIndex = 1;
        revokeButton.Text = "Revoke";
        revokeButtonToolTip.SetToolTip(this.revokeButton, "Revoke the selected request");//Make tooltip for button
        revokeButton.UseVisualStyleBackColor = true;
        revokeButton.Click += RevokeButton_Click;
        // 
        // RequestViewerForm
        // 
        AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
        ClientSize = new System.Drawing.Size(867, 362);
        Controls.Add(revokeButton);
        Controls.Add(requestListView);
        Name = "MainForm";
        StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
        Text = "EVO Requests";
        ResumeLayout(false);
    }

    private System.ComponentModel.IContainer components;
    private ListView requestListView;
    private ColumnHeader userChHeader;
    private ColumnHeader reasonChHeader;
    private ColumnHeader file_nameChHeader;
    private ColumnHeader statusChHeader;
    private ColumnHeader stateChHeader;
    /// <summary>
    /// A Windows Forms timer, so Tick runs on the UI thread.
    /// </summary>
    private Timer updateTimer;
    private ColumnHeader updatedChHeader;
    private ColumnHeader argsChHeader;
    private Button revokeButton;
    private ToolTip revokeButtonToolTip;

    /// <summary>
    /// Cleans up any resources being used.
    /// </summary>
    /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            // components owns the timer and the tooltip.
            components.Dispose();
        }
        base.Dispose(disposing);
    }

    /// <summary>
    /// Runs on a thread-pool thread started by UpdateTimer_Tick.
    /// </summary>
    private void UpdateLists()
    {
        try
        {
            var requests = QueryRequestsPipe();
            OnRequestsPipeRefreshComplete(requests);
            // Clears the stored error after a successful query, so the next failure is logged.
            DisplayStatus(string.Empty);
        }
        catch (Exception ex)
        {
            DisplayStatus("Failed to load request information:" + ex.Message);
        }
        finally
        {
            // Re-enables polling whether the query succeeded or failed.
            SetUpdateTimerEnabled(true);
        }
    }
}
