/*
 * Runs a Windows Forms window that finds the capture tools and network adapters, accepts a
 * 64-character hex pairing code, and passes both to LiveCapture.Stream for a live session.
 * LoadAdapters fills the adapter list when the form is shown or refreshed. SetStart enables
 * streaming only when no session exists, an adapter is selected and the code is valid.
 * StartStreaming owns two cancellation sources: session ends the whole run, and sending is linked
 * to it so it can be cancelled on its own. A close during a session waits until the stream
 * unwinds, and then the form closes itself.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

internal static class LiveProgram
{
    /// <summary>
    /// Windows Forms dialogs such as SaveFileDialog need a single-threaded apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.Run(new LiveCaptureForm());
    }
}

internal sealed class LiveCaptureForm : Form
{
    private const string Dashboard = "https://dashboard.example/?live=1";
    private readonly ComboBox adapters;
    private readonly TextBox pairingCode;
    private readonly Label status;
    private readonly Button start, stopSending, finish, refresh;
    private readonly CheckBox saveCapture;
    /// <summary>
    /// session is non-null exactly while a stream runs, and every enable check tests it. sending is
    /// linked to session, so cancelling session also cancels sending, but cancelling sending leaves
    /// session running.
    /// </summary>
    private CancellationTokenSource session, sending;
    /// <summary>
    /// Set when the user closes the window mid-session, so the stream's cleanup closes the form
    /// afterwards.
    /// </summary>
    private bool exitAfterStop;
    /// <summary>
    /// Set by LoadAdapters. The start button cannot be enabled until adapters are listed, and that
    /// only happens once this path has been found.
    /// </summary>
    private string tshark;

    internal LiveCaptureForm()
    {
        adapters = new ComboBox { Width = 345, DropDownStyle = ComboBoxStyle.DropDownList };
        pairingCode = new TextBox { Width = 345, MaxLength = 64 };
        status = new Label { AutoSize = true, MaximumSize = new Size(420, 0) };
        start = new Button { Text = "Start streaming", AutoSize = true, Enabled = false };
        stopSending = new Button { Text = "Stop sending", AutoSize = true, Enabled = false };
        finish = new Button { Text = "Finish capture", AutoSize = true, Enabled = false };
        saveCapture = new CheckBox { Text = "Save a local Wireshark capture", AutoSize = true };
        refresh = new Button { Text = "Refresh connections", AutoSize = true };
        Text = "What is my device doing? · Live connection";
        Font = new Font("Segoe UI", 10);
        ForeColor = Color.FromArgb(21, 42, 60);
        BackColor = Color.FromArgb(240, 245, 250);
        ClientSize = new Size(490, 460);
        MinimumSize = new Size(470, 380);
        AutoScaleMode = AutoScaleMode.Font;
        StartPosition = FormStartPosition.CenterScreen;

        var page = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.TopDown,
            WrapContents = false,
            Padding = new Padding(22, 16, 16, 12),
            AutoScroll = true,
        };
        Controls.Add(page);
        page.Controls.Add(Copy("Live connection", 21));
        page.Controls.Add(Copy("Choose a connection and paste the pairing code from the dashboard.", 10));
        var dashboardLink = new LinkLabel { Text = "Open the live dashboard", AutoSize = true };
        dashboardLink.LinkClicked += (s, e) => Process.Start(Dashboard);
        page.Controls.Add(dashboardLink);
        adapters.AccessibleName = "Network connection";
        pairingCode.AccessibleName = "Pairing code";
        page.Controls.Add(Copy("Network connection", 10));
        page.Controls.Add(adapters);
        page.Controls.Add(refresh);
        page.Controls.Add(Copy("Pairing code", 10));
        page.Controls.Add(pairingCode);
        page.Controls.Add(saveCapture);
        var commandRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
        commandRow.Controls.Add(start);
        commandRow.Controls.Add(stopSending);
        commandRow.Controls.Add(finish);
        page.Controls.Add(commandRow);
        page.Controls.Add(status);
        page.Controls.Add(Copy("Streams packet sizes, times, directions, addresses and protocols. Packet contents are excluded.", 10));

        pairingCode.TextChanged += (s,e) => SetStart();
        adapters.SelectedIndexChanged += (s,e) => SetStart();
        refresh.Click += (s,e) => LoadAdapters();
        start.Click += (s,e) => StartStreaming();
        // Only the sending token is cancelled, so the session stays open and Finish capture stays
        // available. The button is disabled first so it cannot be clicked again after
        // cancellation.
        stopSending.Click += (s,e) => { stopSending.Enabled = false; sending.Cancel(); };
        finish.Click += (s,e) => FinishCapture();
        Shown += (s,e) => LoadAdapters();
        // A close during a session is cancelled and turned into a finish. StartStreaming's finally
        // block then calls Close again, and because session is null by then, this handler lets the
        // close go through.
        FormClosing += (sender, e) => {
            if (session == null) return;
            e.Cancel = true;
            exitAfterStop = true;
            FinishCapture();
        };
    }

    private static Label Copy(string text, int size = 10)
    {
        // Sizes of 20 and up are bold, so the 21-point title is bold and the 10-point text is
        // regular.
        return new Label { Text = text, AutoSize = true, MaximumSize = new Size(421, 0), Font = new Font("Segoe UI", size, size >= 20 ? FontStyle.Bold : FontStyle.Regular) };
    }

    private void SetStart()
    {
        // After trimming, the code must be exactly 64 hex digits in either case. For example, a
        // pasted value in capitals with a trailing space passes, while 63 digits fails.
        start.Enabled = session == null && adapters.SelectedItem != null && Regex.IsMatch(pairingCode.Text.Trim(), "^[0-9a-f]{64}$", RegexOptions.IgnoreCase);
    }

    private async void LoadAdapters()
    {
        // Both controls stay disabled while loading so a second refresh cannot overlap this one.
        // The finally block re-enables them on both success and failure.
        refresh.Enabled = adapters.Enabled = false;
        adapters.Items.Clear();
        status.Text = "Finding network connections…";
        try
        {
            tshark = LiveCapture.FindTool("tshark.exe");
            var dumpcap = LiveCapture.FindTool("dumpcap.exe");
            // Throwing here sends the message to the status label through the catch below.
            if (tshark == null || dumpcap == null) throw new InvalidOperationException("Install Wireshark with TShark and Npcap, then select Refresh connections.");
            var detected = await LiveCapture.ListAdapters(dumpcap);
            foreach (var adapter in detected) adapters.Items.Add(adapter);
            // The form may have closed during the await, so this stops before touching more
            // controls.
            if (IsDisposed) return;
            if (adapters.Items.Count == 0) throw new InvalidOperationException("No adapters available. Check Npcap and your network connection.");
            // FindStringExact compares the items' display text, so an adapter shown exactly as
            // Wi-Fi is preferred. Otherwise the first adapter is selected.
            var preferred = adapters.FindStringExact("Wi-Fi");
            adapters.SelectedIndex = preferred >= 0 ? preferred : 0;
            status.Text = "Ready to pair";
        }
        catch (Exception error) { if (!IsDisposed) status.Text = error.Message; }
        finally { if (!IsDisposed) { refresh.Enabled = adapters.Enabled = true; } }
    }

    /// <summary>
    /// Callers reach this only while session is non-null, because the finish button is enabled only
    /// during a session and FormClosing checks first. StartStreaming's finally block does the
    /// cleanup once the stream returns.
    /// </summary>
    private void FinishCapture()
    {
        status.Text = "Stopping…";
        finish.Enabled = stopSending.Enabled = false;
        session.Cancel();
    }

    private async void StartStreaming()
    {
        if (session != null) return;
        var selectedAdapter = (Adapter)adapters.SelectedItem;
        var key = pairingCode.Text.Trim().ToLowerInvariant();
        string captureFile = null;
        if (saveCapture.Checked)
        {
            using (var dialog = new SaveFileDialog
            {
                Filter = "Wireshark capture (*.pcapng)|*.pcapng",
                FileName = "Network-" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".pcapng",
                InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                DefaultExt = "pcapng",
                AddExtension = true,
                OverwritePrompt = true,
            })
            {
                // Cancelling the dialog returns before any session exists, so the form is left
                // unchanged.
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                captureFile = dialog.FileName;
            }
        }
        session = new CancellationTokenSource();
        sending = CancellationTokenSource.CreateLinkedTokenSource(session.Token);
        // Inputs stay locked for the whole session so the adapter, code and save choice cannot
        // change mid-stream.
        adapters.Enabled = refresh.Enabled = pairingCode.Enabled = start.Enabled = saveCapture.Enabled = false;
        finish.Enabled = true;
        status.Text = "Connecting to the live dashboard…";
        // Progress captures the UI synchronization context here, so the callback runs on the UI
        // thread. Reports that arrive after cancellation are dropped so they cannot overwrite the
        // Stopping… text. Stop sending is enabled only while the shown message starts with Live
        // and sending has not been cancelled.
        var progress = new Progress<string>(message => {
            if (session == null || session.IsCancellationRequested) return;
            status.Text = message;
            stopSending.Enabled = !sending.IsCancellationRequested && message.StartsWith("Live", StringComparison.Ordinal);
        });
        try
        {
            // Both tokens are passed: session for the whole run and sending for the sending side.
            // captureFile is null when no local save was chosen.
            await LiveCapture.Stream(tshark, selectedAdapter.Id, key, progress, session.Token, null, sending.Token, captureFile);
            status.Text = captureFile == null ? "Streaming stopped." : "Capture saved to " + captureFile;
        }
        catch (OperationCanceledException) { status.Text = "Streaming stopped."; }
        catch (Exception error) { status.Text = "Streaming ended. " + error.Message; }
        finally
        {
            // Only session is reset to null, because that is the field SetStart and the closing
            // handler test. The next start replaces the disposed sending source.
            session.Dispose(); sending.Dispose();
            session = null;
            finish.Enabled = stopSending.Enabled = false;
            adapters.Enabled = refresh.Enabled = pairingCode.Enabled = saveCapture.Enabled = true;
            SetStart();
            // This runs after session is null, so this second Close passes through the FormClosing
            // handler.
            if (exitAfterStop) Close();
        }
    }
}
