/*
 * Runs the main window of a LAN messaging client, which sends short "nudges" and keeps one-to-one
 * chats with peers found by a Node. The constructor builds every control; in preview mode it fills
 * in sample data and returns before any tray icon, hotkeys, timer or close handlers exist. Join
 * creates the Node and hooks its events: incoming nudges and chats run synchronously on the UI
 * thread through Invoke, while peer, delivery and transfer updates are queued through Post. Two
 * ChatStore files keep chat and nudge history. Delivery changes and unread counts then drive the
 * receipt label, popups, toasts, badge and tray text. The exiting flag decides whether closing
 * really quits or only hides to the tray.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace NudgeLink
{
    internal partial class MainWindow : Frame
    {
        /// <summary>
        /// Cancelled first thing in FormClosed, so any work holding this token can see that the
        /// window is going away.
        /// </summary>
        readonly CancellationTokenSource updateCancel = new CancellationTokenSource();

        NLButton updateButton;
        /// <summary>
        /// Handed to UpdateWindow when it opens, so the window can show an update that was already
        /// found.
        /// </summary>
        UpdateManifest availableUpdate;

        bool checkingUpdate;
        /// <summary>
        /// Starts at DateTime.MinValue, so the first clock tick checks for updates at once when a
        /// manifest URL is set. After that, checks run at most every six hours.
        /// </summary>
        DateTime nextUpdateCheck;
        UpdateWindow updateWindow;

        /// <summary>
        /// Sentinel peer id for the local demo chat. Messages for this id live only in demoMessages
        /// and never reach chatStore or the Node.
        /// </summary>
        const string DemoId = "demo-chat-local";

        readonly List<ChatMessage> demoMessages = new List<ChatMessage>();
        /// <summary>
        /// Rotating index into the demo replies. It only grows, and SendDemoChat takes it modulo
        /// the reply count.
        /// </summary>
        int demoReply;

        /// <summary>
        /// Holds the nudge history file. Like chatStore it stays null in preview, which is why
        /// several methods check for null before using it.
        /// </summary>
        ChatStore nudgeStore;
        NudgeHistoryWindow nudgeHistory;

        /// <summary>
        /// When the app is launched at startup, Join is retried by the clock, at most five attempts
        /// and 15 seconds apart, until it connects.
        /// </summary>
        bool startupLaunch;
        int startupAttempts;
        DateTime nextStartupAttempt;

        ChatStore chatStore;
        /// <summary>
        /// One open chat window per peer id. OpenChat adds entries and CloseChat removes them, so a
        /// closed chat gets a new window next time.
        /// </summary>
        readonly Dictionary<string, ChatWindow> chats = new Dictionary<string, ChatWindow>();
        /// <summary>
        /// CanInstallUpdate requires this set to be empty before it allows an update.
        /// </summary>
        readonly HashSet<string> reading = new HashSet<string>();

        NLButton chatButton;
        NLButton muteButton;
        /// <summary>
        /// Open chat toasts, oldest first. ShowChatNotification keeps at most three of them.
        /// </summary>
        readonly List<ChatToast> chatToasts = new List<ChatToast>();
        UnreadBadge unreadBadge;
        ContextMenuStrip unreadMenu, chatMenu;
        /// <summary>
        /// Peer whose chat opens when the tray balloon is clicked. Toast overwrites it every time,
        /// so a non-chat balloon clears it to null.
        /// </summary>
        string lastChatPeer;

        /// <summary>
        /// In preview the window shows sample data only: there are no stores, no Node, no tray icon
        /// and no hotkeys.
        /// </summary>
        readonly bool preview;
        AppSettings settings;
        Node node;
        Hotkeys hotkeys;
        NotifyIcon tray;
        PeerList devices;
        TextBox name;
        TextBox message;
        AvatarView profileAvatar;
        Label nameDisplay;
        NLButton connect;
        NLButton send;
        NLButton shortcuts;
        Label online;
        Label receipt;
        Label empty;
        /// <summary>
        /// exiting lets Close really end the app instead of hiding it. busy blocks sending, exiting
        /// and updating.
        /// </summary>
        bool exiting, busy;
        bool editingName;
        /// <summary>
        /// Message id of the nudge whose delivery was reported last. UpdateReceipt falls back to it
        /// when no peer is selected.
        /// </summary>
        string displayedMessage;
        /// <summary>
        /// Incoming nudges waiting for a popup slot. The Incoming handler refuses new ones once 32
        /// are queued.
        /// </summary>
        readonly Queue<IncomingNudge> waiting = new Queue<IncomingNudge>();
        readonly List<NudgePopup> popups = new List<NudgePopup>();
        System.Windows.Forms.Timer clock;
        /// <summary>
        /// While this counter is above zero, ExitApp refuses to quit and CanInstallUpdate returns
        /// false.
        /// </summary>
        int chatBusy;

        public MainWindow(bool preview = false, bool startup = false)
        {
            this.preview = preview;
            startupLaunch = startup;
            // Preview uses in-memory settings and never reads or writes the settings file.
            settings = preview
                ? new AppSettings { Name = "Αλέξης" } : AppSettings.Load(AppSettings.DefaultPath);

            if (!preview)
            {
                UpdateClient.ImportSource(settings);
            }

            ClientSize = new Size(550, 580);
            Caption(true);
            // The audio flags are copied from settings before anything can play a sound.
            NotificationAudio.Muted = settings.Muted;
            NotificationAudio.ChatEnabled = settings.ChatSound;
            NotificationAudio.NudgeEnabled = settings.NudgeSound;
            if (!preview)
            {
                // Both history files sit in the same folder as the settings file.
                string folder = Path.GetDirectoryName(AppSettings.DefaultPath);
                chatStore = new ChatStore(Path.Combine(
                    folder, "chat-history.jsonl"));
                nudgeStore = new ChatStore(Path.Combine(folder, "nudge-history.jsonl"));
            }

                        Controls.Add(Theme.Label("NudgeLink", 20, 51, 300, 36, 20, true));
            online = Theme.Label("●  Offline", 324, 59, 118, 24, 11, false);
            online.ForeColor = Theme.Muted;
            online.TextAlign = ContentAlignment.TopRight;
            Controls.Add(online);

            Panel profile = new Panel
            {
                Location = new Point(20, 104),
                Size = new Size(510, 44),
                BackColor = Theme.Background
            };
            profileAvatar = new AvatarView
            {
                Location = Point.Empty,
                Size = new Size(40, 40),
                Value = string.IsNullOrEmpty(settings.Name)
                    ? Environment.UserName : settings.Name
            };
            profile.Controls.Add(profileAvatar);
            // When no name has been saved yet, the Windows user name is offered as the starting
            // value, just as for the avatar.
            name = Theme.Input(string.IsNullOrEmpty(settings.Name)
                ? Environment.UserName : settings.Name, 56, 10, 270, 40);
            name.BackColor = Theme.Background;
            name.AccessibleName = "Όνομα";
            // Keys are handled only while editing the name. Enter saves it; Escape puts back the
            // saved settings.Name and returns the button to its compact pencil form.
            name.KeyDown += delegate(object sender, KeyEventArgs e)
            {
                if (!editingName) { return; }
                if (e.KeyCode == Keys.Enter)
                {
                    e.SuppressKeyPress = true; SaveName();
                }
                else if (e.KeyCode == Keys.Escape)
                {
                    e.SuppressKeyPress = true;
                    name.Text = settings.Name; name.Visible = false;
                    name.ReadOnly = true;
                    nameDisplay.Text = name.Text; nameDisplay.Visible = true;
                    editingName = false;
                    connect.Text = "✎";
                    // These are the bounds of the compact 32-pixel edit button. Join and SaveName
                    // use the same bounds, so the button looks the same however editing ends.
                    connect.SetBounds(458, 6, 32, 32);
                }
            };
            profile.Controls.Add(name);
            nameDisplay = Theme.Label(name.Text, 56, 7, 270, 28, 11.5F, false);
            nameDisplay.TextAlign = ContentAlignment.MiddleLeft;
            nameDisplay.Visible = false;
            profile.Controls.Add(nameDisplay);
            connect = new NLButton
            {
                Text = "Σύνδεση", Quiet = true,
                Location = new Point(376, 6), Size = new Size(118, 32)
            };
            connect.Click += delegate
            {
                // Before connecting, the button joins (never in preview, which has no stores);
                // afterwards it switches between editing and saving the name.
                if (node == null) { if (!preview) Join(); return; }
                if (!editingName)
                {
                    editingName = true;
                    connect.SetBounds(376, 6, 118, 32);
                    nameDisplay.Visible = false;
                    name.Visible = true;
                    name.ReadOnly = false;
                    name.Focus(); name.SelectAll();
                    connect.Text = "Αποθήκευση";
                }
                else SaveName();
            };
            profile.Controls.Add(connect);
            Controls.Add(profile);

            DarkSurface peers = new DarkSurface
            {
                Location = new Point(20, 172),
                Size = new Size(510, 216)
            };
            peers.Controls.Add(Theme.Label("Συσκευές", 14, 10, 420, 26, 11F, true));
            NLButton refresh = new NLButton
            {
                Text = string.Empty, RefreshIcon = true, Quiet = true,
                Location = new Point(458, 6), Size = new Size(36, 32),
                Font = Theme.Font(19), AccessibleName = "Ανανέωση"
            };
            // Does nothing before joining, because there is no Node to announce to.
            refresh.Click += delegate { if (node != null) node.Announce(); };
            peers.Controls.Add(refresh);
            devices = new PeerList
            {
                Location = new Point(10, 44), Size = new Size(490, 162),
                AccessibleName = "Συνδεδεμένες συσκευές"
            };
            // The list asks for each peer's unread count through this callback. It returns 0 in
            // preview, where chatStore is null.
            devices.UnreadCount = delegate(string id)
            {
                return chatStore == null ? 0 : chatStore.Unread(id);
            };
            // Sending is possible only when connected, a peer is selected and no send is running.
            devices.SelectedIndexChanged += delegate
            {
                send.Enabled = node != null && devices.SelectedItem != null && !busy;
                UpdateReceipt();
            };
            peers.Controls.Add(devices);
            // Overlays the device list. BringToFront keeps it drawn above the list, and
            // UpdatePeers shows or hides it from the item count.
            empty = Theme.Label("Δεν βρέθηκαν συσκευές", 12, 94, 486, 40,
                10, false);
            empty.ForeColor = Theme.Muted;
            empty.TextAlign = ContentAlignment.MiddleCenter;
            empty.BackColor = Theme.Panel;
            peers.Controls.Add(empty);
            empty.BringToFront();
            Controls.Add(peers);

            DarkSurface messageSurface = new DarkSurface
            {
                Location = new Point(20, 408),
                Size = new Size(510, 48)
            };
            this.message = new NudgeTextBox
            {
                Location = new Point(14, 13),
                Size = new Size(482, 25)
            };
            this.message.AccessibleName = "Κείμενο nudge";
            messageSurface.Controls.Add(this.message);
            Controls.Add(messageSurface);

            shortcuts = new NLButton
            {
                Text = "Συντομεύσεις", Glyph = "keyboard", Font = Theme.Font(9), Quiet = true,
                Location = new Point(194, 472), Size = new Size(128, 38)
            };
            shortcuts.Click += delegate { OpenShortcuts(); };

            send = new NLButton
            {
                Text = "Nudge", Primary = true, Glyph = "bell",
                Location = new Point(398, 472), Size = new Size(132, 38),
                Font = Theme.Font(12, true), Enabled = false
            };

            // Sends the text in the message box to the selected peer. The hotkey path in WndProc
            // calls the same SendTo with true as its last argument.
            send.Click += async delegate
            {
                Peer p = devices.SelectedItem as Peer;
                if (p != null) await SendTo(p, message.Text, false);
            };

            chatButton = new NLButton
            {
                Text = "Συνομιλίες", Glyph = "chat", Quiet = true, Font = Theme.Font(9),
                Location = new Point(20, 472), Size = new Size(164, 38)
            };
            chatButton.Click += delegate { OpenChatMenu(); };
            // Double-clicking a device opens, or brings forward, its chat window.
            devices.DoubleClick += delegate
            {
                Peer p = devices.SelectedItem as Peer;
                if (p != null) OpenChat(p.Id, p.Name);
            };
            muteButton = new NLButton
            {
                Text = string.Empty, Glyph = "speaker", Quiet = true,
                Location = new Point(332, 472), Size = new Size(56, 38),
                Font = Theme.Font(8, true), AccessibleName = "Σίγαση όλων των ήχων"
            };
            // Toggles mute. SetMuted saves the change and rolls it back if saving fails.
            muteButton.Click += delegate { SetMuted(!settings.Muted); };
            Controls.AddRange(new Control[] { chatButton, shortcuts, muteButton, send });
            UpdateMuteButton();

            updateButton = new NLButton
            {
                Text = "↑", Quiet = true, Location = new Point(450, 53),
                Size = new Size(36, 32), AccessibleName = "Ενημερώσεις"
            };
            updateButton.Click += delegate { OpenUpdates(); };
            Controls.Add(updateButton);

            NLButton settingsButton = new NLButton
            {
                GearIcon = true, Quiet = true, Location = new Point(494, 53),
                Size = new Size(36, 32), AccessibleName = "Ρυθμίσεις"
            };
            settingsButton.Click += delegate { OpenSettings(); };
            Controls.Add(settingsButton);

                        NLButton nudges = new NLButton
            {
                Text = "Ιστορικό nudges", Quiet = true, Font = Theme.Font(9),
                Location = new Point(20, 518), Size = new Size(140, 30)
            };
            nudges.Click += delegate { OpenNudgeHistory(); };
            Controls.Add(nudges);

            receipt = Theme.Label(string.Empty, 168, 522, 362, 22, 9, false);
            receipt.ForeColor = Theme.Muted;
            receipt.TextAlign = ContentAlignment.TopRight;
            Controls.Add(receipt);

            CreditFooter();

            // With a saved name the profile starts in display mode. The button text still reads as
            // connect until Join succeeds in Shown.
            if (!string.IsNullOrEmpty(settings.Name))
            {
                name.ReadOnly = true; name.Visible = false;
                nameDisplay.Visible = true;
            }
            // Fills the preview with sample peers and a sample receipt, then returns. Because of
            // this, clock, hotkeys and tray stay null and none of the handlers below are attached.
            if (preview)
            {
                online.Text = "●  Online"; online.ForeColor = Theme.Teal;
                name.ReadOnly = true; name.Visible = false;
                nameDisplay.Text = name.Text;
                profileAvatar.Value = name.Text;
                nameDisplay.Visible = true;
                connect.Text = "✎";
                connect.SetBounds(458, 6, 32, 32);
                devices.Items.AddRange(new object[]
                {
                    new Peer{Id="preview1",Name="Αποθήκη",Machine="WAREHOUSE-PC"},
                    new Peer{Id="preview2",Name="Λογιστήριο",Machine="OFFICE-02"},
                    new Peer{Id="preview3",Name="Γραφείο",Machine="DESKTOP-03"}
                });
                devices.SelectedIndex = 0; empty.Visible = false;
                this.message.Text = "Έλα λίγο στο γραφείο.";
                send.Enabled = true;
                receipt.Text = "Το είδε ✓✓ · 14:32";
                receipt.ForeColor = Theme.Teal;
                return;
            }

            // Reading Handle forces the window handle to exist, so hotkey registrations can target
            // it.
            hotkeys = new Hotkeys(Handle);
            DarkMenu menu = new DarkMenu();
            menu.Items.Add("Άνοιγμα", null, delegate { Restore(); });
            menu.Items.Add("Συντομεύσεις", null, delegate { Restore(); OpenShortcuts(); });
            menu.Items.Add("Ιστορικό nudges", null, delegate { OpenNudgeHistory(); });
            menu.Items.Add("Έξοδος", null, delegate { ExitApp(); });
            tray = new NotifyIcon
            {
                Icon = Icon,
                Text = "NudgeLink", Visible = true,
                ContextMenuStrip = menu
            };
            tray.DoubleClick += delegate { Restore(); };
            // Opens the chat named by the most recent Toast call, if that call passed a chat peer.
            tray.BalloonTipClicked += delegate { if (lastChatPeer != null) OpenChat(lastChatPeer, ChatName(lastChatPeer)); };
            UpdateUnread();
            // Minimizing hides the window, leaving only the tray icon.
            Resize += delegate
            {
                if (WindowState == FormWindowState.Minimized) Hide();
            };
            // A user close only hides the window, unless ExitApp or an update set exiting. Closes
            // for other reasons go ahead.
            FormClosing += delegate(object sender, FormClosingEventArgs e)
            {
                if (!exiting && e.CloseReason == CloseReason.UserClosing)
                {
                    e.Cancel = true; Hide();
                }
            };
            // Tears everything down once the window has really closed. The collections are copied
            // with ToArray, so the loops are not affected if disposing changes them.
            FormClosed += delegate
            {
                updateCancel.Cancel();
                if (updateWindow != null && !updateWindow.IsDisposed) updateWindow.Dispose();
                clock.Stop(); clock.Dispose();
                hotkeys.Dispose();
                if (node != null) node.Dispose();
                tray.Dispose();
                foreach (NudgePopup p in popups.ToArray()) p.Dispose();
                foreach (ChatToast t in chatToasts.ToArray()) t.Dispose();
                foreach (ChatWindow w in chats.Values.ToArray()) w.Dispose();
                if (unreadBadge != null) unreadBadge.Dispose();
                if (unreadMenu != null) unreadMenu.Dispose();
                if (chatMenu != null) chatMenu.Dispose();
                if (nudgeHistory != null) nudgeHistory.Dispose();
                AttachmentFiles.CleanupDemo();
                NotificationAudio.Dispose();
            };
            // Joins automatically when a name is saved. For a startup launch that connected, Hide
            // is queued with BeginInvoke so it runs after Show has finished.
            Shown += delegate
            {
                if (!string.IsNullOrEmpty(settings.Name)) Join();
                if (startup && node != null) BeginInvoke(new Action(delegate { Hide(); }));
            };
            // A one-second tick drives three things: update checks, startup join retries, and
            // marking messages read in chat windows being viewed.
            clock = new System.Windows.Forms.Timer { Interval = 1000 };
            clock.Tick += delegate
            {
                // nextUpdateCheck moves six hours ahead before the check starts, so a slow or
                // failing check is not repeated on every tick.
                if (!checkingUpdate && DateTime.UtcNow >= nextUpdateCheck && !string.IsNullOrEmpty(settings.UpdateManifestUrl))
                {
                    nextUpdateCheck = DateTime.UtcNow.AddHours(6);
                    CheckUpdatesQuietly();
                }
                // Example: Shown makes attempt 1 at t=0 and sets the next attempt for t=15. Later
                // ticks make attempts 2 to 5 at about 15, 30, 45 and 60 seconds, then stop because
                // startupAttempts is no longer below 5. A successful Join clears startupLaunch,
                // which also stops the retries.
                if (startupLaunch && node == null && startupAttempts < 5 && DateTime.UtcNow >= nextStartupAttempt && !string.IsNullOrEmpty(settings.Name)) Join();
                // ToArray guards against ReadChat causing windows to open or close during the
                // loop.
                foreach (ChatWindow w in chats.Values.ToArray())
                    if (w.Reading) ReadChat(w.PeerId);
            };
            clock.Start();
        }

        /// <summary>
        /// Queues work onto the UI thread without blocking the Node thread that raised the event.
        /// The work is dropped once the window is disposed, has no handle, or is exiting. The
        /// InvalidOperationException catch covers the handle being destroyed between the check and
        /// BeginInvoke.
        /// </summary>
        void Post(Action action)
        {
            if (IsDisposed || !IsHandleCreated || exiting) return;
            try { BeginInvoke(action); } catch (InvalidOperationException) { }
        }

        /// <summary>
        /// Shows a tray balloon for 3.5 seconds. It does nothing when there is no tray icon, as in
        /// preview or before the constructor creates one.
        /// </summary>
        void Toast(string text, bool error = false, string chatPeer = null)
        {
            if (tray == null) return;
            lastChatPeer = chatPeer;
            tray.ShowBalloonTip(3500, "NudgeLink", text,
                error ? ToolTipIcon.Warning : ToolTipIcon.Info);
        }

        public void ShowMain() { Restore(); }

        void Restore()
        {
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
        }

        /// <summary>
        /// Connects under the current name and hooks all Node events. On any failure the partly
        /// built node is disposed, so node stays null and the connect button can call Join again.
        /// </summary>
        void Join()
        {
            // The attempt is counted and the next retry scheduled before trying, so failed
            // attempts count toward the limit of five.
            if (startupLaunch)
            {
                startupAttempts++;
                nextStartupAttempt = DateTime.UtcNow.AddSeconds(15);
            }
            try
            {
                // Wire.Clean limits the name to 40 characters. An empty result throws, which the
                // catch below reports.
                string n = Wire.Clean(name.Text, 40);
                if (n.Length == 0) throw new ArgumentException("Συμπλήρωσε όνομα.");
                node = new Node(n, settings.DeviceId);
                // Node may raise this from any thread. Exceptions thrown here, including those
                // from inside Invoke, go back to Node's raising code.
                node.Incoming += delegate(IncomingNudge incoming)
                {
                    if (exiting || IsDisposed) throw new IOException("Το NudgeLink κλείνει.");
                    Invoke(new Action(delegate
                    {
                        // The queue cap of 32 is checked on the UI thread, the only place the
                        // queue is changed.
                        if (waiting.Count >= 32) throw new IOException("Πολλές εκκρεμείς ειδοποιήσεις.");
                        // A nudge with no message id gets a fresh Guid, so it can still be stored
                        // and found later.
                        nudgeStore.Save(new ChatMessage
                        {
                            Id = string.IsNullOrEmpty(incoming.MessageId) ? Guid.NewGuid().ToString() : incoming.MessageId,
                            PeerId = incoming.Sender.Id, PeerName = incoming.Sender.Name,
                            Text = incoming.Text, Token = incoming.Token,
                            Time = DateTime.UtcNow, Updated = DateTime.UtcNow,
                            State = "delivered", Outgoing = false,
                            SupportsReceipt = incoming.CanReply
                        });
                        RefreshNudgeHistory();
                        waiting.Enqueue(incoming);
                        ShowNextPopup();
                    }));
                };
                // Chat messages follow the same pattern. ReceiveChat itself throws for messages
                // that cannot be replied to.
                node.ChatIncoming += delegate(IncomingNudge incoming)
                {
                    if (exiting || IsDisposed) throw new IOException("Το NudgeLink κλείνει.");
                    Invoke(new Action(delegate { ReceiveChat(incoming); }));
                };
                // Hands the Node every outgoing chat message from the last 30 days that has not
                // failed, so their delivery can still be tracked and updated.
                foreach (ChatMessage m in chatStore.All().Where(delegate(ChatMessage x)
                {
                    return x.Outgoing && x.State != "failed"
                        && (DateTime.UtcNow - x.Time).TotalDays < 30;
                }))
                {
                    node.RestoreChatDelivery(m.Delivery());
                }

                // Outgoing nudges are restored only for the last 8 hours, whatever their state,
                // and are always marked as supporting read receipts.
                foreach (ChatMessage m in nudgeStore.All().Where(delegate(ChatMessage x)
                {
                    return x.Outgoing && (DateTime.UtcNow - x.Time).TotalHours < 8;
                }))
                {
                    node.RestoreChatDelivery(new Delivery
                    {
                        Kind = "nudge", MessageId = m.Id, PeerId = m.PeerId,
                        PeerName = m.PeerName, Text = m.Text, Token = m.Token,
                        State = m.State, Created = m.Time, Updated = m.Updated,
                        SupportsRead = true
                    });
                }

                // Progress reaches only an open chat window whose key matches the given id.
                // Without one, the update is dropped.
                node.TransferProgress += delegate(string id, int percent)
                {
                    Post(delegate
                    {
                        ChatWindow w;
                        if (chats.TryGetValue(id, out w)) { w.ShowTransfer(percent, false); return; }
                    });
                };
                // A peer change rebuilds the device list and refreshes every open chat, so each
                // chat's online state and capabilities stay current.
                node.PeersChanged += delegate { Post(delegate { UpdatePeers(); foreach (ChatWindow w in chats.Values.ToArray()) w.RefreshChat(); }); };
                node.DeliveryChanged += delegate(Delivery d) { Post(delegate { OnDelivery(d); }); };
                // The name is saved only after the Node exists. If saving throws, the catch
                // disposes the Node again.
                settings.Name = n;
                settings.Save(AppSettings.DefaultPath);
                name.Text = n;
                name.ReadOnly = true; name.Visible = false;
                nameDisplay.Text = name.Text;
                profileAvatar.Value = name.Text;
                nameDisplay.Visible = true;
                connect.Text = "✎";
                connect.SetBounds(458, 6, 32, 32);
                online.Text = "●  Online"; online.ForeColor = Theme.Teal;
                empty.Text = "Δεν βρέθηκαν συσκευές";
                // Announce asks peers to answer. UpdatePeers then shows whatever the Node already
                // knows.
                node.Announce();
                UpdatePeers();
                // A successful startup join logs the event, stops the clock's retries and hides
                // the window to the tray.
                if (startupLaunch)
                {
                    StartupRegistration.Log("Connected");
                    startupLaunch = false;
                    Hide();
                }
                // A hotkey that cannot be registered does not undo the join. It is reported in a
                // balloon and the receipt label instead.
                try { hotkeys.Apply(settings.Shortcuts); }
                catch (Exception e)
                {
                    Toast(e.Message, true);
                    receipt.Text = "Έλεγξε τις συντομεύσεις";
                    receipt.ForeColor = Theme.Error;
                }
            }
            catch (Exception e)
            {
                if (node != null) { node.Dispose(); node = null; }
                // During a startup launch, failures only update the status labels. After the fifth
                // attempt the label asks for a manual connect.
                if (startupLaunch)
                {
                    StartupRegistration.Log("Connection attempt " + startupAttempts + ": " + e.Message);
                    online.Text = "●  Αναμονή δικτύου";
                    receipt.Text = startupAttempts < 5
                        ? "Νέα προσπάθεια σύνδεσης σε 15″"
                        : "Πάτα Σύνδεση για επανάληψη";
                    return;
                }
                // A SocketException is shown as a port-in-use message. Any other failure shows its
                // own message.
                MessageBox.Show(this, e is SocketException
                    ? "Η θύρα χρησιμοποιείται ή δεν είναι διαθέσιμη. Κλείσε την παλιά έκδοση LAN Nudge / NudgeLink και δοκίμασε ξανά."
                    : e.Message, "NudgeLink",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Saves a new display name and renames the Node. It is reachable only after joining,
        /// through the connect button or Enter while editing.
        /// </summary>
        void SaveName()
        {
            string old = settings.Name;
            try
            {
                string updated = Wire.Clean(name.Text, 40);
                if (updated.Length == 0)
                    throw new ArgumentException("Συμπλήρωσε όνομα.");
                settings.Name = updated;
                settings.Save(AppSettings.DefaultPath);
                node.Rename(updated);
                name.Text = updated;
                name.ReadOnly = true; name.Visible = false;
                nameDisplay.Text = name.Text;
                profileAvatar.Value = name.Text;
                nameDisplay.Visible = true;
                connect.Text = "✎";
                connect.SetBounds(458, 6, 32, 32);
                editingName = false;
            }
            catch (Exception e)
            {
                // Only the in-memory name is rolled back. editingName stays true, so the box stays
                // open for another try.
                settings.Name = old;
                MessageBox.Show(this, e.Message, "NudgeLink");
            }
        }

        /// <summary>
        /// Copies the Node's peer list into the device list. It keeps the selection and scroll
        /// position, and returns early when nothing changed to avoid flicker.
        /// </summary>
        void UpdatePeers()
        {
            if (node == null) return;
            // The order-sensitive check compares count, then each position by id, name, machine,
            // address, port and the chat and file flags.
            Peer[] peers = node.Peers(); bool unchanged = devices.Items.Count == peers.Length; if (unchanged) for (int i = 0; i < peers.Length; i++) { Peer old = (Peer)devices.Items[i]; Peer next = peers[i]; if (old.Id != next.Id || old.Name != next.Name || old.Machine != next.Machine || !old.Address.Equals(next.Address) || old.Port != next.Port || old.SupportsChat != next.SupportsChat || old.SupportsFiles != next.SupportsFiles) { unchanged = false; break; } }
            if (unchanged) return;
            string selectedId = devices.SelectedItem == null ? null : ((Peer)devices.SelectedItem).Id;
            int top = devices.TopIndex;
            devices.BeginUpdate();
            try
            {
                // Walks backwards so that removing an item does not shift the indexes still to be
                // visited.
                for (int i = devices.Items.Count - 1; i >= 0; i--)
                {
                    if (!peers.Any(delegate(Peer p) { return p.Id == ((Peer)devices.Items[i]).Id; }))
                        devices.Items.RemoveAt(i);
                }
                // Example: the list holds A, B, C and the Node returns C, A. Removing B leaves A,
                // C. At i=0, A is not C, so C is found at index 1, removed and inserted at 0,
                // giving C, A. At i=1 the ids match.
                for (int i = 0; i < peers.Length; i++)
                {
                    Peer peer = peers[i];
                    if (i >= devices.Items.Count) devices.Items.Add(peer);
                    else if (((Peer)devices.Items[i]).Id != peer.Id)
                    {
                        int found = -1;
                        for (int j = i + 1; j < devices.Items.Count; j++)
                            if (((Peer)devices.Items[j]).Id == peer.Id) { found = j; break; }
                        if (found >= 0) devices.Items.RemoveAt(found);
                        devices.Items.Insert(i, peer);
                    }
                    else
                    {
                        // The same peer at the same index is replaced only when a field that the
                        // early return compares changed.
                        Peer current = (Peer)devices.Items[i];
                        if (current.Name != peer.Name || current.Machine != peer.Machine ||
                            !current.Address.Equals(peer.Address) || current.Port != peer.Port ||
                            current.SupportsChat != peer.SupportsChat || current.SupportsFiles != peer.SupportsFiles)
                            devices.Items[i] = peer;
                    }
                }
                // Selection follows the previously selected peer's id. If that peer is gone, the
                // first item is selected; an empty list gets -1.
                int selected = -1;
                for (int i = 0; i < devices.Items.Count; i++)
                    if (((Peer)devices.Items[i]).Id == selectedId) { selected = i; break; }
                if (selected < 0 && devices.Items.Count > 0) selected = 0;
                if (devices.SelectedIndex != selected) devices.SelectedIndex = selected;
                // The old scroll position is clamped to the new item count.
                if (devices.Items.Count > 0)
                    devices.TopIndex = Math.Min(top, devices.Items.Count - 1);
            }
            finally { devices.EndUpdate(); }
            bool hasDevices = devices.Items.Count > 0;
            if (empty.Visible != !hasDevices) empty.Visible = !hasDevices;
            send.Enabled = devices.SelectedItem != null && !busy;
            UpdateReceipt();
        }

        void UpdateReceipt()
        {
            if (node == null) return;
            Peer p = devices.SelectedItem as Peer;
            // Shows the selected peer's latest delivery. With no selection, it shows the nudge
            // last reported by OnDelivery.
            Delivery latest = p != null ? node.Latest(p.Id)
                : displayedMessage != null ? node.GetDelivery(displayedMessage) : null;
            if (latest == null)
            {
                receipt.Text = string.Empty;
                return;
            }
            // read is shown in teal and failed in red. Every state other than read, delivered or
            // sending is shown as not delivered.
            receipt.ForeColor = latest.State == "failed" ? Theme.Error
                : latest.State == "read" ? Theme.Teal : Theme.Muted;
            receipt.Text = latest.State == "read"
                ? "Το είδε ✓✓ · " + latest.Updated.ToString("HH:mm")
                : latest.State == "delivered"
                    ? "Παραδόθηκε ✓ · " + latest.Updated.ToString("HH:mm")
                    : latest.State == "sending" ? "Αποστολή…"
                    : "Δεν παραδόθηκε";
        }

        /// <summary>
        /// Applies a delivery update reported by the Node. Chat deliveries update chatStore;
        /// everything else is treated as a nudge and updates nudgeStore.
        /// </summary>
        void OnDelivery(Delivery d)
        {
            if (d.Kind == "chat")
            {
                ChatMessage m = chatStore.Find(d.PeerId, d.MessageId);
                if (m != null)
                {
                    // A message already marked read never goes back to an earlier state. A chat
                    // failure is stored as unknown rather than failed.
                    if (m.State != "read" || d.State == "read")
                        m.State = d.State == "failed" ? "unknown" : d.State;
                    // For chats, Updated changes even when the state is kept. For nudges, both
                    // change only together.
                    m.Updated = d.Updated;
                    try { chatStore.Save(m); }
                    catch (Exception e) { Toast("Δεν αποθηκεύτηκε η κατάσταση συνομιλίας: " + e.Message, true); }
                    RefreshChat(d.PeerId);
                }
                return;
            }

            // A nudge delivery with no stored record gets a new outgoing record built from the
            // delivery.
            ChatMessage nudge = nudgeStore.Find(d.PeerId, d.MessageId)
                ?? new ChatMessage { Id = d.MessageId, PeerId = d.PeerId,
                    PeerName = d.PeerName, Text = d.Text, Token = d.Token,
                    Time = d.Created, Outgoing = true };
            if (nudge.State != "read" || d.State == "read")
            {
                nudge.State = d.State;
                nudge.Updated = d.Updated;
                nudge.SupportsReceipt = d.SupportsRead;
                try { nudgeStore.Save(nudge); }
                catch (Exception e) { Toast("Δεν αποθηκεύτηκε το ιστορικό nudges: " + e.Message, true); }
            }
            RefreshNudgeHistory();
            // Remembers this nudge, so the receipt label can fall back to it when no peer is
            // selected.
            displayedMessage = d.MessageId;
            UpdateReceipt();
            // A read receipt also raises a balloon. This clears lastChatPeer, because no chat peer
            // is passed.
            if (d.State == "read")
                Toast(d.PeerName + " · Το είδε ✓✓ · " + d.Updated.ToString("HH:mm"));
        }

        /// <summary>
        /// Shows a modal popup built locally, with no reply callback, using the typed text or a
        /// default line. No Node is needed.
        /// </summary>
        void ShowLocalTest()
        {
            NudgePopup popup = new NudgePopup(new IncomingNudge
            {
                Sender = new Peer { Name = "Δοκιμή" },
                Text = string.IsNullOrWhiteSpace(message.Text)
                    ? "Δοκιμαστικό nudge" : message.Text
            }, null, false);
            try { popup.ShowDialog(this); }
            finally { if (popup != null) popup.Dispose(); }
        }

        /// <summary>
        /// Shows queued nudges until three popups are on screen. Each popup that closes pulls the
        /// next one from the queue.
        /// </summary>
        void ShowNextPopup()
        {
            while (popups.Count < 3 && waiting.Count > 0)
            {
                IncomingNudge incoming = waiting.Dequeue();
                // Only nudges that can be replied to get a callback. It runs node.Acknowledge
                // through Task.Run, then marks the stored nudge read and refreshes the history.
                NudgePopup popup = new NudgePopup(incoming, incoming.CanReply
                    ? new Func<IncomingNudge, Task>(async delegate (IncomingNudge n)
                {
                    await Task.Run(delegate { node.Acknowledge(n); });
                    ChatMessage existing = nudgeStore.Find(n.Sender.Id, n.MessageId);
                    if (existing != null)
                    {
                        existing.State = "read";
                        existing.Updated = DateTime.UtcNow;
                        nudgeStore.Save(existing);
                        RefreshNudgeHistory();
                    }
                })
                    : null, false);
                Rectangle work = Screen.FromControl(this).WorkingArea;
                popup.StartPosition = FormStartPosition.Manual;
                // Initial stacking above the popups already shown. PositionNotifications then
                // recomputes the whole stack, badge and toasts included.
                popup.Location = new Point(
                    work.Right - popup.Width - 18,
                    Math.Max(work.Top + 12, work.Bottom - popup.Height - 18 - popups.Count * (popup.Height + 10)));
                popups.Add(popup);
                // Once exiting, closed popups neither pull new ones from the queue nor restack the
                // rest.
                popup.FormClosed += delegate
                {
                    popups.Remove(popup);
                    if (!exiting) { ShowNextPopup(); PositionNotifications(); }
                };
                popup.Show();
                PositionNotifications();
            }
        }

        /// <summary>
        /// Needs a Node so the window can list peers. SaveShortcuts is passed in as the save
        /// callback.
        /// </summary>
        void OpenShortcuts()
        {
            if (node == null) { MessageBox.Show(this, "Πάτα πρώτα Σύνδεση.", "NudgeLink"); return; }
            using (ShortcutsWindow window = new ShortcutsWindow(settings.Shortcuts, node.Peers(), SaveShortcuts))
                window.ShowDialog(this);
        }

        /// <summary>
        /// Registers the new shortcuts first, then saves copies of them. Returns null on success or
        /// the error text. If saving fails, the old shortcuts are put back in memory and
        /// re-registered before the error is rethrown to the outer catch.
        /// </summary>
        string SaveShortcuts(List<ShortcutSpec> next)
        {
            List<ShortcutSpec> old = settings.Shortcuts;
            try
            {
                hotkeys.Apply(next);
                settings.Shortcuts = next.Select(delegate(ShortcutSpec x) { return x.Copy(); }).ToList();
                try { settings.Save(AppSettings.DefaultPath); }
                catch { settings.Shortcuts = old; hotkeys.Apply(old); throw; }
                return null;
            }
            catch (Exception e) { return e.Message; }
        }

        /// <summary>
        /// Handles the message carrying a registered hotkey's id. hotkeys.Resolve maps the id in
        /// WParam to a shortcut. This message is never passed on to the base procedure; all other
        /// messages are.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            if (m.Msg == 0x0312 && hotkeys != null)
            {
                ShortcutSpec shortcut = hotkeys.Resolve(m.WParam.ToInt32());
                if (shortcut != null && !exiting)
                {
                    // Each failure ends with a warning balloon instead of a send: offline app, or
                    // target peer not currently known to the Node.
                    if (node == null) { Toast("Το NudgeLink είναι offline.", true); return; }
                    Peer target = node.Find(shortcut.PeerId);
                    if (target == null)
                    {
                        Toast(shortcut.PeerName + " · Offline — δεν στάλθηκε nudge.", true);
                        return;
                    }
                    // The target is selected in the list so the receipt label follows it. SendTo
                    // is started without being awaited.
                    for (int i = 0; i < devices.Items.Count; i++)
                    {
                        if (((Peer)devices.Items[i]).Id == target.Id)
                            devices.SelectedIndex = i;
                    }
                    SendTo(target, shortcut.Text, true);
                }
                return;
            }
            base.WndProc(ref m);
        }

        /// <summary>
        /// Seeds the demo conversation with three messages only the first time, then opens it like
        /// any other chat.
        /// </summary>
        void StartDemoChat()
        {
            if (demoMessages.Count == 0)
            {
                demoMessages.Add(new ChatMessage { Id = Guid.NewGuid().ToString(), PeerId = DemoId, PeerName = "Demo · Αποθήκη", Text = "Γεια σου! Αυτή είναι τοπική προσομοίωση συνομιλίας, χωρίς άλλο PC.", Time = DateTime.UtcNow.AddMinutes(-2), State = "delivered" });
                demoMessages.Add(new ChatMessage { Id = Guid.NewGuid().ToString(), PeerId = DemoId, PeerName = "Demo · Αποθήκη", Outgoing = true, Text = "Τέλεια. Βλέπω πώς θα φαίνεται η συνομιλία.", Time = DateTime.UtcNow.AddMinutes(-1), State = "read" });
                demoMessages.Add(new ChatMessage { Id = Guid.NewGuid().ToString(), PeerId = DemoId, PeerName = "Demo · Αποθήκη", Text = "Γράψε κάτι και θα πάρεις αυτόματη απάντηση. Για ήχο/αδιάβαστα, πάτα «Λήψη σε 5″» και κλείσε ή ελαχιστοποίησε αυτό το παράθυρο.", Time = DateTime.UtcNow, State = "delivered" });
            }
            OpenChat(DemoId, "Demo · Αποθήκη");
        }

        /// <summary>
        /// Simulates a send: the message goes from sending to delivered after 350 ms, to read after
        /// another 600 ms, and gets a reply 500 ms later. Any step stops if the app begins exiting.
        /// </summary>
        public async Task SendDemoChat(string text, string file)
        {
            text = Wire.Clean(text, 2000);
            if (text.Length == 0 && string.IsNullOrEmpty(file)) return;
            ChatMessage m = new ChatMessage { Id = Guid.NewGuid().ToString(), PeerId = DemoId, PeerName = "Demo · Αποθήκη", Outgoing = true, Text = text, Time = DateTime.UtcNow, State = "sending" };
            // A picked file is copied into the demo part of the attachments folder, which
            // CleanupDemo empties at exit.
            if (!string.IsNullOrEmpty(file)) { m.AttachmentPath = AttachmentFiles.CopyForDemo(file); m.FileName = Path.GetFileName(m.AttachmentPath); m.FileSize = new FileInfo(m.AttachmentPath).Length; }
            demoMessages.Add(m);
            RefreshChat(DemoId);
            await Task.Delay(350);
            if (exiting) return;
            m.State = "delivered"; RefreshChat(DemoId);
            await Task.Delay(600);
            if (exiting) return;
            m.State = "read"; RefreshChat(DemoId);
            await Task.Delay(500);
            if (exiting) return;
            string[] replies = new string[] { "Το πήρα ✓ Αυτόματη demo απάντηση — η συνομιλία λειτουργεί έτσι και ανάμεσα στα PC.", "Έγινε! Δοκίμασε και Shift+Enter για μήνυμα με πολλές γραμμές.", "Όλα οκ εδώ. Με το «Λήψη σε 5″» μπορείς να δοκιμάσεις ήχο και αδιάβαστα." };
            // demoReply values 0, 1, 2, 3 pick replies 0, 1, 2, then 0 again.
            ReceiveDemoChat(replies[demoReply++ % replies.Length]);
        }

        /// <summary>
        /// Fire-and-forget: delivers one demo message five seconds later unless the window is
        /// closing or gone.
        /// </summary>
        public async void ScheduleDemoMessage()
        {
            await Task.Delay(5000);
            if (!exiting && !IsDisposed)
                ReceiveDemoChat("Demo ειδοποίηση 🔔\nΑυτό το μήνυμα ήρθε με καθυστέρηση για δοκιμή ήχου και αδιάβαστων.");
        }

        /// <summary>
        /// Like ReceiveChat, but for the demo. A chat window being viewed marks the message read;
        /// otherwise a sound plays and a toast appears.
        /// </summary>
        void ReceiveDemoChat(string text)
        {
            if (exiting || IsDisposed) return;
            demoMessages.Add(new ChatMessage { Id = Guid.NewGuid().ToString(), PeerId = DemoId, PeerName = "Demo · Αποθήκη", Text = text, Time = DateTime.UtcNow, State = "delivered" });
            RefreshChat(DemoId);
            ChatWindow w;
            if (chats.TryGetValue(DemoId, out w) && w.Reading) ReadChat(DemoId);
            else { NotificationAudio.Play(true); ShowChatNotification(DemoId, "Demo · Αποθήκη", text); }

        }

        /// <summary>
        /// Muted shows as a primary, highlighted button; unmuted shows as a quiet one. The
        /// accessible name describes what the next click does.
        /// </summary>
        void UpdateMuteButton()
        {
            muteButton.Text = string.Empty;
            muteButton.IsMuted = settings.Muted;
            muteButton.Quiet = !settings.Muted;
            muteButton.Primary = settings.Muted;
            muteButton.AccessibleName = settings.Muted
                ? "Ενεργοποίηση ήχων" : "Σίγαση όλων των ήχων";
            muteButton.Invalidate();
        }

        /// <summary>
        /// Applies and saves mute. If saving fails, the flag is rolled back and the button is left
        /// unchanged. Preview never writes the file.
        /// </summary>
        void SetMuted(bool value)
        {
            bool old = settings.Muted;
            try
            {
                settings.Muted = value;
                if (!preview) settings.Save(AppSettings.DefaultPath);
                NotificationAudio.SetMuted(value);
                UpdateMuteButton();
            }
            catch (Exception e)
            {
                settings.Muted = old;
                MessageBox.Show(this, e.Message, "NudgeLink");
            }
        }

        /// <summary>
        /// The settings window edits the shared settings object directly. Once it closes, the sound
        /// flags are reapplied and the whole object is saved.
        /// </summary>
        void OpenSettings()
        {
            using (SettingsWindow window = new SettingsWindow(settings, preview, delegate { ShowLocalTest(); }, delegate { StartDemoChat(); }, delegate { OpenUpdates(); }))
                window.ShowDialog(this);
            NotificationAudio.ChatEnabled = settings.ChatSound;
            NotificationAudio.NudgeEnabled = settings.NudgeSound;
            SaveSound();
        }

        /// <summary>
        /// Caps chat toasts at three by closing the oldest. Its FormClosed handler removes it from
        /// the list.
        /// </summary>
        void ShowChatNotification(string id, string sender, string text)
        {
            if (exiting) return;
            if (chatToasts.Count >= 3) chatToasts[0].Close();
            ChatToast toast = new ChatToast(sender, text, delegate { OpenChat(id, sender); });
            chatToasts.Add(toast);
            toast.FormClosed += delegate { chatToasts.Remove(toast); if (!exiting) PositionNotifications(); };
            // The stack is positioned both before and after Show, so the new toast appears in
            // place and the others adjust to its final size.
            PositionNotifications();
            toast.Show();
            PositionNotifications();
        }

        /// <summary>
        /// Stacks notifications upward from the bottom-right of the working area with 10-pixel
        /// gaps: badge lowest, then popups in list order, then toasts newest first. Example: with
        /// the working area's bottom at 1040, bottom starts at 1024. A 40-pixel badge sits at y=984
        /// and bottom becomes 974. A 120-pixel popup then sits at y=854 and bottom becomes 844.
        /// </summary>
        void PositionNotifications()
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            int right = work.Right - 16, bottom = work.Bottom - 16;
            if (unreadBadge != null && unreadBadge.Visible)
            {
                unreadBadge.Location = new Point(work.Right - unreadBadge.Width - 16, bottom - unreadBadge.Height);
                bottom -= unreadBadge.Height + 10;
            }
            foreach (NudgePopup popup in popups)
            {
                popup.Location = new Point(right - popup.Width, Math.Max(work.Top + 8, bottom - popup.Height));
                bottom -= popup.Height + 10;
            }
            foreach (ChatToast toast in chatToasts.AsEnumerable().Reverse())
            {
                toast.Location = new Point(
                    right - toast.Width,
                    Math.Max(work.Top + 8, bottom - toast.Height));
                bottom -= toast.Height + 10;
            }
        }

        /// <summary>
        /// Saves all settings, not only the sound flags. Preview skips it, and failures are shown
        /// in a message box.
        /// </summary>
        void SaveSound()
        {
            if (preview) return;
            try { settings.Save(AppSettings.DefaultPath); }
            catch (Exception e) { MessageBox.Show(this, e.Message, "NudgeLink"); }
        }

        public bool IsDemoChat(string id)
        {
            return id == DemoId;
        }

        /// <summary>
        /// The demo id always yields a synthetic chat-capable peer. Other ids come from the Node
        /// and are null when offline or before joining.
        /// </summary>
        public Peer ChatPeer(string id)
        {
            if (id == DemoId)
                return new Peer { Id = DemoId, Name = "Demo · Αποθήκη", SupportsChat = true };
            return node == null ? null : node.Find(id);
        }

        /// <summary>
        /// For offline peers the name comes from the newest stored message, with a generic title as
        /// the last resort.
        /// </summary>
        public string ChatName(string id)
        {
            Peer p = ChatPeer(id);
            if (p != null) return p.Name;
            ChatMessage last = chatStore == null ? null : chatStore.For(id).LastOrDefault();
            return last == null ? "Συνομιλία" : last.PeerName;
        }

        /// <summary>
        /// Demo history comes from a copy of the in-memory list; other ids come from chatStore.
        /// Returns an empty array in preview.
        /// </summary>
        public ChatMessage[] ChatHistory(string id)
        {
            return id == DemoId ? demoMessages.ToArray()
                : (chatStore == null ? new ChatMessage[0] : chatStore.For(id));
        }

        /// <summary>
        /// Refreshes an open chat and always recalculates unread totals, even when no window is
        /// open.
        /// </summary>
        void RefreshChat(string id)
        {
            ChatWindow w;
            if (chats.TryGetValue(id, out w)) w.RefreshChat();
            UpdateUnread();
        }

        /// <summary>
        /// Adds stored unread chats to unread demo messages. The chat button shows at most 99+,
        /// while the tray text shows the exact count.
        /// </summary>
        void UpdateUnread()
        {
            if (devices != null) devices.Invalidate();
            int unread = (chatStore == null ? 0 : chatStore.Unread(null))
                + demoMessages.Count(delegate(ChatMessage x) { return !x.Outgoing && !x.Read; });
            chatButton.Text = unread > 0
                ? "Συνομιλίες (" + (unread > 99 ? "99+" : unread.ToString()) + ")"
                : "Συνομιλίες";
            if (tray != null)
                tray.Text = unread > 0 ? "NudgeLink · " + unread + " αδιάβαστα" : "NudgeLink";
            UpdateUnreadBadge(unread);
        }

        /// <summary>
        /// The badge is created on first need and only hidden, never disposed, when the count drops
        /// to zero.
        /// </summary>
        void UpdateUnreadBadge(int count)
        {
            if (preview || exiting) return;
            if (count <= 0)
            {
                if (unreadBadge != null && unreadBadge.Visible)
                {
                    unreadBadge.Hide();
                    if (unreadMenu != null) unreadMenu.Close();
                    PositionNotifications();
                }
                return;
            }
            if (unreadBadge == null)
            {
                unreadBadge = new UnreadBadge();
                unreadBadge.OpenRequested += OpenUnreadChats;
                unreadBadge.HomeRequested += ShowMain;
            }
            unreadBadge.SetCount(count);
            if (!unreadBadge.Visible)
            {
                Rectangle work = Screen.FromControl(this).WorkingArea;
                unreadBadge.Location = new Point(
                    work.Right - unreadBadge.Width - 16,
                    work.Bottom - unreadBadge.Height - 16);
                unreadBadge.Show();
            }
            PositionNotifications();
        }

        /// <summary>
        /// Groups unread incoming messages by peer, newest first. With none, the counts are
        /// refreshed. With one, that chat opens directly. With several, a menu of peers opens above
        /// the badge.
        /// </summary>
        void OpenUnreadChats()
        {
            var groups = (chatStore == null ? new ChatMessage[0] : chatStore.All()).Concat(demoMessages)
                .Where(delegate(ChatMessage m) { return !m.Outgoing && !m.Read; })
                .GroupBy(delegate(ChatMessage m) { return m.PeerId; })
                .Select(delegate(IGrouping<string, ChatMessage> g)
                {
                    return new { Id = g.Key, Count = g.Count(), Time = g.Max(delegate(ChatMessage m) { return m.Time; }) };
                }).OrderByDescending(g => g.Time).ToArray();
            if (groups.Length == 0) { UpdateUnread(); return; }
            if (groups.Length == 1) { OpenChat(groups[0].Id, ChatName(groups[0].Id)); return; }

            if (unreadMenu == null) unreadMenu = new DarkMenu();
            unreadMenu.Items.Clear();
            foreach (var group in groups)
            {
                // Each menu item captures its own copy of the id.
                string id = group.Id;
                unreadMenu.Items.Add(ChatName(id) + "  (" + group.Count + ")", null,
                    delegate { OpenChat(id, ChatName(id)); });
            }
            unreadMenu.Show(unreadBadge, new Point(unreadBadge.Width, 0),
                ToolStripDropDownDirection.AboveLeft);
        }

        /// <summary>
        /// Lists the demo entry, then online peers followed by peers known only from history.
        /// Distinct keeps each id at its first position. Peers the Node cannot find are marked
        /// offline.
        /// </summary>
        void OpenChatMenu()
        {
            if (chatMenu == null) chatMenu = new DarkMenu();
            chatMenu.Items.Clear();
            chatMenu.Items.Add("Demo συνομιλίας · χωρίς LAN", null, delegate { StartDemoChat(); });
            chatMenu.Items.Add(new ToolStripSeparator());
            string[] ids = (node == null ? new Peer[0] : node.Peers()).Select(delegate(Peer p) { return p.Id; })
                .Concat(chatStore == null ? new string[0] : chatStore.All().Select(delegate(ChatMessage m) { return m.PeerId; }))
                .Distinct().ToArray();
            foreach (string peerId in ids)
            {
                string id = peerId;
                int unread = chatStore.Unread(id);
                Peer p = ChatPeer(id);
                chatMenu.Items.Add(ChatName(id)
                    + (p == null ? " · Offline" : string.Empty)
                    + (unread > 0 ? " (" + unread + ")" : string.Empty),
                    null, delegate { OpenChat(id, ChatName(id)); });
            }
            if (ids.Length == 0) chatMenu.Items.Add("Δεν υπάρχουν συνομιλίες").Enabled = false;
            chatMenu.Show(chatButton, new Point(0, chatButton.Height));
        }

        /// <summary>
        /// Non-demo chats need chatStore, so nothing opens in preview. An existing window is reused
        /// and restored, and opening always marks the chat read.
        /// </summary>
        void OpenChat(string id, string peerName)
        {
            if (id != DemoId && chatStore == null) return;
            ChatWindow w;
            if (!chats.TryGetValue(id, out w)) { w = new ChatWindow(this, id, peerName); chats[id] = w; }
            w.Show();
            if (w.WindowState == FormWindowState.Minimized) w.WindowState = FormWindowState.Normal;
            w.Activate();
            ReadChat(id);
        }

        public void CloseChat(string id)
        {
            chats.Remove(id);
        }

        /// <summary>
        /// Stores an incoming chat message once. A message id already stored for the same sender
        /// counts as a duplicate: its newly received attachment file is deleted and nothing else
        /// happens.
        /// </summary>
        void ReceiveChat(IncomingNudge incoming)
        {
            if (!incoming.CanReply)
            {
                throw new IOException("Μη έγκυρο μήνυμα συνομιλίας.");
            }
            if (chatStore.Find(incoming.Sender.Id, incoming.MessageId) != null)
            {
                if (!string.IsNullOrEmpty(incoming.AttachmentPath))
                    AttachmentFiles.DeleteReceivedDuplicate(incoming.AttachmentPath);
                return;
            }
            ChatMessage message = new ChatMessage
            {
                Id = incoming.MessageId, PeerId = incoming.Sender.Id,
                PeerName = incoming.Sender.Name, Text = incoming.Text,
                AttachmentPath = incoming.AttachmentPath,
                FileName = incoming.FileName, FileSize = incoming.FileSize,
                Token = incoming.Token,
                Time = DateTime.UtcNow, Outgoing = false, Read = false,
                State = "delivered", Address = incoming.Sender.Address.ToString(),
                Port = incoming.Sender.Port
            };
            chatStore.Save(message);
            RefreshChat(message.PeerId);
            ChatWindow w;
            // Only a window currently being viewed counts as reading. Otherwise the message raises
            // a sound and a toast, and the balloon target is set to this peer.
            bool reading = chats.TryGetValue(message.PeerId, out w) && w.Reading;
            if (reading) ReadChat(message.PeerId);
            else
            {
                lastChatPeer = message.PeerId;
                NotificationAudio.Play(true);
                ShowChatNotification(message.PeerId, message.PeerName, message.DisplayText);
            }
        }

        /// <summary>
        /// The history window is given a delegate, so each refresh reads nudgeStore again. It is
        /// recreated if it was closed and disposed.
        /// </summary>
        void OpenNudgeHistory()
        {
            if (nudgeStore == null) return;
            if (nudgeHistory == null || nudgeHistory.IsDisposed)
                nudgeHistory = new NudgeHistoryWindow(delegate { return nudgeStore.All(); });
            nudgeHistory.RefreshHistory();
            nudgeHistory.Show();
            if (nudgeHistory.WindowState == FormWindowState.Minimized)
                nudgeHistory.WindowState = FormWindowState.Normal;
            nudgeHistory.Activate();
        }

        void RefreshNudgeHistory()
        {
            if (nudgeHistory != null && !nudgeHistory.IsDisposed)
                nudgeHistory.RefreshHistory();
        }

        /// <summary>
        /// An update may install only when nothing is in flight: no sends, reads, popups, queued
        /// nudges or Node transfers, and not in preview.
        /// </summary>
        bool CanInstallUpdate()
        {
            return !preview && !exiting && !busy && chatBusy == 0 && reading.Count == 0 &&
                popups.Count == 0 && waiting.Count == 0 && (node == null || !node.HasActiveTransfers);
        }

        public void ForceExitAfterUpdateFailure()
        {
            // Setting exiting first makes FormClosing let the close go through instead of hiding
            // the window.
            exiting = true;
            Close();
        }

        /// <summary>
        /// Keeps a single update window. Its callbacks save a new manifest URL, with rollback on
        /// failure, and install an update.
        /// </summary>
        void OpenUpdates()
        {
            if (preview) return;
            if (updateWindow != null && !updateWindow.IsDisposed) { updateWindow.Activate(); return; }
            updateWindow = new UpdateWindow(settings, delegate(string url)
            {
                string old = settings.UpdateManifestUrl;
                // Saving a new URL pushes the next automatic check six hours ahead.
                try { settings.UpdateManifestUrl = url; settings.Save(AppSettings.DefaultPath); nextUpdateCheck = DateTime.UtcNow.AddHours(6); return true; }
                catch (Exception e) { settings.UpdateManifestUrl = old; MessageBox.Show(this, e.Message, "NudgeLink"); return false; }
            }, CanInstallUpdate, delegate(string directory)
            {
                // Before installing, checks again that the app is idle, then asks the Node to
                // prepare. exiting is set before launching the installer and cleared, with the
                // Node's preparation cancelled, if the launch throws.
                if (!CanInstallUpdate()) throw new IOException("Υπάρχουν εκκρεμείς εργασίες.");
                if (node != null && !node.PrepareUpdate()) throw new IOException("Υπάρχει μεταφορά σε εξέλιξη.");
                exiting = true;
                try { UpdateClient.Launch(directory); }
                catch { exiting = false; if (node != null) node.CancelUpdate(); throw; }
                Close();
            }, availableUpdate); updateWindow.Show(this);
        }

        void ExitApp()
        {
            // Quitting is refused while a send is running; the user is asked to wait in a balloon.
            if (busy || chatBusy > 0)
            {
                Toast("Περίμενε να ολοκληρωθεί η αποστολή.");
                return;
            }
            exiting = true;
            Close();
        }
    }
}
