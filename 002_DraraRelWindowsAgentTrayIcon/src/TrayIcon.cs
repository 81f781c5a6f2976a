/*
 * Shows a notification-area icon whose colour and menu reflect the agent, polled over DNS.
 * UpdateInfo runs once at construction and every 10 seconds after that. GetDnsClient builds a UDP
 * client from the registry address, a TXT query returns a JSON Status, CleanStatusFields fills
 * gaps from the registry, and UpdateMenuLabels picks the icon and labels. Timer ticks run off the
 * UI thread, so every icon, menu or message box change goes through the hidden WPF window's
 * Dispatcher. Menu items list local domains, open the log folder named in the service's config
 * file, or exit.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using ARSoft.Tools.Net;
using ARSoft.Tools.Net.Dns;
using System.Windows;
using System.Windows.Forms;
using System.Drawing;
using DraraRel.WindowsAgent.TrayIcon.Properties;
using System.Net;
using DraraRel.WindowsAgent.TrayIcon.Responses;
using System.Timers;
using DraraRel.WindowsAgent.TrayIcon.Utils;
using System.Reflection;

namespace DraraRel.WindowsAgent.TrayIcon
{
    public class TrayIcon : IDisposable
    {
        private NotifyIcon icon;

        /// <summary>
        /// Never shown; it exists only so its Dispatcher, bound to the thread that ran the
        /// constructor, can run UI updates from timer ticks and async continuations.
        /// </summary>
        private Window window;

        private ToolStripMenuItem statusMenuItem;
        private ToolStripMenuItem agentVersionMenuItem;
        private ToolStripMenuItem hostnameMenuItem;
        private ToolStripMenuItem lastApiSyncMenuItem;
        private ToolStripMenuItem viewLocalDomainsMenuItem;
        private ToolStripMenuItem openLogsFolderMenuItem;
        private ToolStripMenuItem exitMenuItem;

        private System.Timers.Timer updateInfoTimer;

        private bool disposed = false;

        public TrayIcon()
        {
            // The icon is placed in a Container so that disposing the container later disposes the
            // icon; it starts red until a poll says otherwise.
            icon = new NotifyIcon(new Container())
            {
                Visible = true,
                Icon = Resources.IconRed,
                Text = Config.TrayIconName,
                ContextMenuStrip = new ContextMenuStrip()
            };
            BuildTrayIconMenu();

            icon.MouseUp += IconClickHandler;
            icon.ContextMenuStrip.Opening += MenuOpeningHandler;

            window = new System.Windows.Window();
            window.Hide();

            // Fills the labels at once instead of waiting 10 seconds for the first tick; it runs
            // on this thread up to its first await.
            UpdateInfo(null, null);
            // Interval in milliseconds: a new poll starts every 10 seconds even if the previous
            // one, with its own 10-second DNS timeout, is still pending.
            updateInfoTimer = new System.Timers.Timer(10000);
            updateInfoTimer.Elapsed += UpdateInfo;
            updateInfoTimer.AutoReset = true;
            updateInfoTimer.Enabled = true;
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (this.disposed)
            {
                return;
            }

            if (disposing)
            {
                if (updateInfoTimer != null)
                {
                    // The timer goes first so no new tick starts updating a menu that is about to
                    // be disposed.
                    updateInfoTimer.Stop();
                    updateInfoTimer.AutoReset = false;
                    updateInfoTimer.Enabled = false;
                    updateInfoTimer.Dispose();
                }

                if (viewLocalDomainsMenuItem != null)
                {
                    viewLocalDomainsMenuItem.Click -= ViewLocalDomainsMenuItemClick;
                }
                if (openLogsFolderMenuItem != null)
                {
                    openLogsFolderMenuItem.Click -= OpenLogsFolderMenuItemClick;
                }
                if (exitMenuItem != null)
                {
                    exitMenuItem.Click -= ExitMenuItemClick;
                }

                icon.ContextMenuStrip.Opening -= MenuOpeningHandler;
                icon.MouseUp -= IconClickHandler;
                icon.Visible = false;
                icon.ContextMenuStrip.Dispose();
                icon.Container.Dispose();
            }

            this.disposed = true;
        }

        /// <summary>
        /// NotifyIcon opens its context menu only on a right click; for a left click its non-public
        /// ShowContextMenu method is invoked by reflection to open the same menu.
        /// </summary>
        private void IconClickHandler(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                typeof(NotifyIcon).GetMethod("ShowContextMenu", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(icon, null);
            }
        }

        /// <summary>
        /// Cancel is forced to false so the menu always opens; if its items were cleared, they are
        /// rebuilt first.
        /// </summary>
        private void MenuOpeningHandler(object sender, CancelEventArgs e)
        {
            e.Cancel = false;
            if (icon.ContextMenuStrip.Items.Count == 0)
            {
                BuildTrayIconMenu();
            }
        }

        private void BuildTrayIconMenu()
        {
            // Guard so repeated calls, from the constructor and the Opening handler, never add a
            // second set of items.
            if (icon.ContextMenuStrip.Items.Count > 0)
            {
                return;
            }

            // Four disabled info rows (status, version, hostname, last API sync) come before the
            // actions; they show placeholder text until UpdateMenuLabels replaces it.
            this.statusMenuItem = Misc.ToolStripMenuItemWithHandler(string.Format(Resources.StatusTitle, Resources.StatusInitialText), Resources.StatusTooltip);
            this.statusMenuItem.Enabled = false;
            icon.ContextMenuStrip.Items.Add(this.statusMenuItem);

            this.agentVersionMenuItem = Misc.ToolStripMenuItemWithHandler(string.Format(Resources.VersionTitle, string.Empty), Resources.VersionTooltip);
            this.agentVersionMenuItem.Enabled = false;
            icon.ContextMenuStrip.Items.Add(this.agentVersionMenuItem);

            this.hostnameMenuItem = Misc.ToolStripMenuItemWithHandler(string.Format(Resources.HostnameTitle, string.Empty), Resources.HostnameTooltip);
            this.hostnameMenuItem.Enabled = false;
            icon.ContextMenuStrip.Items.Add(this.hostnameMenuItem);

            this.lastApiSyncMenuItem = Misc.ToolStripMenuItemWithHandler(string.Format(Resources.LastApiSyncTitle, string.Empty), Resources.LastApiSyncTooltip);
            this.lastApiSyncMenuItem.Enabled = false;
            icon.ContextMenuStrip.Items.Add(this.lastApiSyncMenuItem);

            icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            this.viewLocalDomainsMenuItem = Misc.ToolStripMenuItemWithHandler(Resources.ViewLocalDomainsTitle, Resources.ViewLocalDomainsTooltip, ViewLocalDomainsMenuItemClick);
            icon.ContextMenuStrip.Items.Add(this.viewLocalDomainsMenuItem);

            icon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            this.openLogsFolderMenuItem = Misc.ToolStripMenuItemWithHandler(Resources.OpenLogsFolderTitle, Resources.OpenLogsFolderTooltip, OpenLogsFolderMenuItemClick);
            icon.ContextMenuStrip.Items.Add(this.openLogsFolderMenuItem);

            this.exitMenuItem = Misc.ToolStripMenuItemWithHandler(Resources.ExitTitle, string.Format(Resources.ExitTooltip, Config.TrayIconName), ExitMenuItemClick);
            icon.ContextMenuStrip.Items.Add(this.exitMenuItem);
        }

        private void SetMenuActions()
        {
        }

        private void ExitMenuItemClick(object sender, EventArgs e)
        {
            System.Windows.Forms.Application.Exit();
        }

        /// <summary>
        /// async void because it is an event handler; every failure, including a missing client,
        /// ends in the same agent-not-running error box.
        /// </summary>
        private async void ViewLocalDomainsMenuItemClick(object sender, EventArgs e)
        {
            int errorCode = 0;
            var client = GetDnsClient(out errorCode);
            if (client != null)
            {
                try
                {
                    // Asks the DNS endpoint at the registry address for TXT records of a fixed
                    // name; each record's text is one local domain.
                    var response = await client.SendMessageAsync(new DnsMessage()
                    {
                        IsQuery = true,
                        OperationCode = DnsOperationCode.Query,
                        IsRecursionDesired = true,
                        IsEDnsEnabled = true,
                        Questions =
                        {
                            new DnsQuestion(DomainName.Parse("local.domains"), RecordType.Txt, RecordClass.Any)
                        },
                    });

                    var domains = new List<string>();

                    var txtRecords = response.AnswerRecords.Where(rr => rr.RecordType == RecordType.Txt).ToList();
                    if (txtRecords.Count > 0)
                    {
                        // The cast assumes every TXT-typed answer is a TxtRecord; anything else
                        // throws into the catch. Empty texts are skipped, so no answers gives an
                        // empty message box.
                        foreach (var txtRecord in txtRecords.Cast<TxtRecord>())
                        {
                            var localDomain = txtRecord.TextData;
                            if (!string.IsNullOrEmpty(localDomain))
                            {
                                domains.Add(localDomain);
                            }
                        }
                    }

                    window.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Forms.MessageBox.Show(string.Join(Environment.NewLine, domains), Resources.ViewLocalDomainsDialogBoxTitle);
                    });
                }
                catch (Exception)
                {
                    window.Dispatcher.Invoke(() =>
                    {
                        System.Windows.Forms.MessageBox.Show(Resources.AgentNotRunning, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            }
            else
            {
                window.Dispatcher.Invoke(() =>
                {
                    System.Windows.Forms.MessageBox.Show(Resources.AgentNotRunning, Resources.Error, MessageBoxButtons.OK, MessageBoxIcon.Error);
                });
            }
        }

        /// <summary>
        /// Opens the folder, not the file: for a log at C:\Logs\agent.log the shell opens C:\Logs.
        /// Nothing happens when no log path is configured.
        /// </summary>
        private void OpenLogsFolderMenuItemClick(object sender, EventArgs e)
        {
            var filename = GetLogFileName();
            if (filename != null)
            {
                Process.Start(Path.GetDirectoryName(filename));
            }
        }

        private string GetLogFileName()
        {
            var filename = GetLogFileValue();
            if (filename == null)
            {
                return null;
            }
            // A value with no colon and no leading \\ counts as relative: "logs\agent.log" becomes
            // the application folder plus logs\agent.log, while a drive or UNC path is kept.
            if (!filename.Contains(":") && !filename.StartsWith(@"\\"))
            {
                filename = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, filename);
            }
            return filename;
        }

        private string GetLogFileValue()
        {
            // Reads the service's own .exe.config from this executable's folder, so both must be
            // installed side by side.
            var configFilename = Path.Combine(AppDomain.CurrentDomain.SetupInformation.ApplicationBase, $"{Config.ServiceName}.exe.config");
            var xDocument = XDocument.Parse(File.ReadAllText(configFilename));
            // Takes the value attribute of the first element named file anywhere in the document;
            // a missing element or attribute yields null.
            var fileAttribute = xDocument.Descendants("file").FirstOrDefault()?.Attribute("value");
            if (fileAttribute == null)
            {
                return null;
            }
            return fileAttribute.Value;
        }

        /// <summary>
        /// ErrorCode outcome: a parsed reply keeps the JSON's value, any exception gives -1, and no
        /// client gives the number read from the registry address, or -2 when there is none.
        /// </summary>
        private async void UpdateInfo(object sender, ElapsedEventArgs e)
        {
            int errorCode = 0;
            var client = GetDnsClient(out errorCode);
            if (client != null)
            {
                try
                {
                    var response = await client.SendMessageAsync(new ARSoft.Tools.Net.Dns.DnsMessage()
                    {
                        IsQuery = true,
                        OperationCode = DnsOperationCode.Query,
                        IsRecursionDesired = true,
                        IsEDnsEnabled = true,
                        Questions =
                        {
                            new DnsQuestion(DomainName.Parse("median-agent-status.drararel.com"), RecordType.Txt, RecordClass.Any)
                        }
                    });

                    var current = new Status();
                    // Only the first TXT answer is read. With no answer or empty text the default
                    // Status stays: not running, code 0, shown as plain offline.
                    var txtRecord = response.AnswerRecords.Where(rr => rr.RecordType == RecordType.Txt).FirstOrDefault();
                    if (txtRecord != null)
                    {
                        var json = ((TxtRecord)txtRecord).TextData;
                        if (!string.IsNullOrEmpty(json))
                        {
                            var serializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                            // JSON keys map onto Status properties; absent keys keep defaults, and
                            // malformed JSON throws into the catch below.
                            current = serializer.Deserialize<Status>(json);
                            CleanStatusFields(current);
                        }
                    }

                    UpdateMenuLabels(current);
                }
                catch (Exception)
                {
                    UpdateMenuLabels(new Status
                    {
                        ErrorCode = -1
                    });
                }
            }
            else
            {
                // GetDnsClient leaves 0 when the registry address is missing or not a number; a
                // short numeric value such as "-3" passes through as the code.
                UpdateMenuLabels(new Status
                {
                    ErrorCode = errorCode == 0 ? -2 : errorCode
                });
            }
        }

        /// <summary>
        /// Icon and status text are chosen on the calling thread; only the assignments to the icon
        /// and menu run on the UI thread, and Invoke waits for them.
        /// </summary>
        private void UpdateMenuLabels(Status current)
        {
            if (current == null)
            {
                return;
            }
            // Runs again so the error Status objects built in UpdateInfo also get hostname,
            // version and last sync from the registry.
            CleanStatusFields(current);

            // This local shadows the icon field, which is why the lambda below uses this.icon.
            Icon icon = null;
            var status = string.Empty;

            // Green needs both running and encrypted, blue running only; anything not running is
            // red, whatever the encryption flag says.
            if (current.IsRunning && current.IsEncrypted)
            {
                icon = Resources.IconGreen;
                status = string.Format(Resources.StatusTitle, Resources.StatusOnlineEncrypted);
            }
            else if (current.IsRunning && !current.IsEncrypted)
            {
                icon = Resources.IconBlue;
                status = string.Format(Resources.StatusTitle, Resources.StatusOnlineUnencrypted);
            }
            else
            {
                icon = Resources.IconRed;
                // Codes -1 and -2 get their own texts; -3, 0 and every other code share the plain
                // offline text, so an exception during the query shows
                // StatusOfflineRegistrationError.
                switch (current.ErrorCode)
                {
                    case -1:
                        status = string.Format(Resources.StatusTitle, Resources.StatusOfflineRegistrationError);
                        break;
                    case -2:
                        status = string.Format(Resources.StatusTitle, Resources.StatusOfflineLocalError);
                        break;
                    case -3:
                        status = string.Format(Resources.StatusTitle, Resources.StatusOffline);
                        break;
                    default:
                        status = string.Format(Resources.StatusTitle, Resources.StatusOffline);
                        break;
                }
            }

            window.Dispatcher.Invoke(() =>
            {
                this.icon.Icon = icon;
                this.statusMenuItem.Text = status;
                this.agentVersionMenuItem.Text = string.Format(Resources.VersionTitle, current.Version ?? string.Empty);
                this.hostnameMenuItem.Text = string.Format(Resources.HostnameTitle, current.Hostname ?? string.Empty);
                this.lastApiSyncMenuItem.Text = string.Format(Resources.LastApiSyncTitle, current.LastApiSync ?? string.Empty);
            });
        }

        /// <summary>
        /// Builds a UDP-only client for the registry Address, or returns null; values shorter than
        /// 4 characters are treated as error codes, not hosts.
        /// </summary>
        private DnsClient GetDnsClient(out int errorCode)
        {
            errorCode = 0;

            var address = WindowsRegistry.Address;
            if (string.IsNullOrEmpty(address) || address.Length < 4)
            {
                // TryParse sets errorCode to 0 when the value is null, empty or not numeric, so
                // the caller can tell "no code" from a real one.
                int.TryParse(address, out errorCode);
                return null;
            }

            var port = 53;
            if (address.Contains(":"))
            {
                var parsedPort = 0;
                if (int.TryParse(address.Split(':')[1], out parsedPort))
                {
                    port = parsedPort;
                }
                address = address.Split(':')[0];
            }

            // 10000 is the query timeout in milliseconds; IPAddress.Parse needs a literal IP, not
            // a host name, and throws otherwise.
            return new DnsClient(IPAddress.Parse(address), 10000, port) { IsUdpEnabled = true, IsTcpEnabled = false, IsReuseTcpEnabled = false };
        }

        /// <summary>
        /// Only blank fields are filled, so JSON values win over the registry. Hostname falls back
        /// further to the machine name; version and last sync fall back to empty strings.
        /// </summary>
        private void CleanStatusFields(Status status)
        {
            if (status == null)
            {
                return;
            }

            if (string.IsNullOrEmpty(status.Hostname))
            {
                var hostname = WindowsRegistry.Hostname;
                status.Hostname = !string.IsNullOrEmpty(hostname) ? hostname : Environment.MachineName;
            }
            if (string.IsNullOrEmpty(status.Version))
            {
                var version = WindowsRegistry.Version;
                status.Version = !string.IsNullOrEmpty(version) ? version : string.Empty;
            }
            if (string.IsNullOrEmpty(status.LastApiSync))
            {
                var lastApiSync = WindowsRegistry.LastApiSync;
                status.LastApiSync = !string.IsNullOrEmpty(lastApiSync) ? lastApiSync : string.Empty;
            }
        }
    }
}
