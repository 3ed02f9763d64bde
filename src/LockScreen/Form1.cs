using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using System;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace LockScreen
{
    public partial class Form1 : Form
    {
        private WebView2 webView;
        private const string LicenseSecret = "LICENSE_SECRET_PLACEHOLDER";
        /// <summary>
        /// 32 symbols, so b % 32 spreads every byte value evenly and each byte picks one character.
        /// </summary>
        private const string LicenseAlphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

        private bool _activated = false;
        private bool _closeOnUnlock = false;

        [DllImport("user32.dll")]
        private static extern bool LockWorkStation();

        private const int WM_WTSSESSION_CHANGE = 0x02B1;
        private const int NOTIFY_FOR_THIS_SESSION = 0;
        private const int WTS_SESSION_UNLOCK = 0x8;

        [DllImport("wtsapi32.dll", SetLastError = true)]
        private static extern bool WTSRegisterSessionNotification(IntPtr hWnd, int dwFlags);

        [DllImport("wtsapi32.dll")]
        private static extern bool WTSUnRegisterSessionNotification(IntPtr hWnd);

        /// <summary>
        /// Yields 12 characters as XXXX-XXXX-XXXX from the first 12 SHA-256 bytes of MachineGuid.
        /// If that can't be read, it hashes name|cores|OS version instead, and the code then
        /// changes whenever any of those does.
        /// </summary>
        private static string GetPcCode()
        {
            string raw = "";
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                raw = key?.GetValue("MachineGuid") as string ?? "";
            }
            catch { }
            if (string.IsNullOrEmpty(raw))
            {
                raw = Environment.MachineName + "|" + Environment.ProcessorCount + "|" + Environment.OSVersion?.ToString();
            }

            byte[] hash = SHA256.HashData(Encoding.UTF8.GetBytes(raw));
            var sb = new StringBuilder(20);
            foreach (byte b in hash.Take(12))
                sb.Append(LicenseAlphabet[b % LicenseAlphabet.Length]);
            string s = sb.ToString();
            return $"{s.Substring(0, 4)}-{s.Substring(4, 4)}-{s.Substring(8, 4)}";
        }

        /// <summary>
        /// Same 12-character grouped form, but HMAC'd over the code with dashes removed. The key
        /// thus depends on both LicenseSecret and the machine code.
        /// </summary>
        private static string ComputeKey(string pcCode)
        {
            using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(LicenseSecret));
            byte[] data = Encoding.UTF8.GetBytes(pcCode.Replace("-", ""));
            byte[] hash = hmac.ComputeHash(data);
            var sb = new StringBuilder(16);
            foreach (byte b in hash.Take(12))
                sb.Append(LicenseAlphabet[b % LicenseAlphabet.Length]);
            string s = sb.ToString();
            return $"{s.Substring(0, 4)}-{s.Substring(4, 4)}-{s.Substring(8, 4)}";
        }

        private static string LicensePath => Path.Combine(AppContext.BaseDirectory, "license.dat");

        private static bool IsActivated()
        {
            try
            {
                // A missing file and any read or compute failure both count as not activated.
                if (!File.Exists(LicensePath)) return false;
                // Trim and upper-case match TryActivate, so a stored key differing only in case or
                // surrounding whitespace still matches.
                string stored = File.ReadAllText(LicensePath).Trim().ToUpperInvariant();
                return stored == ComputeKey(GetPcCode());
            }
            catch { return false; }
        }

        private bool TryActivate(string key)
        {
            try
            {
                string expected = ComputeKey(GetPcCode());
                if ((key?.Trim().ToUpperInvariant() ?? "") != expected) return false;
                // Stores the canonical key, not the caller's spelling. If the write throws,
                // activation fails and _activated stays false.
                File.WriteAllText(LicensePath, expected);
                _activated = true;
                return true;
            }
            catch { return false; }
        }

        public Form1(string url)
        {
            InitializeComponent();
            _activated = IsActivated();
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
            this.TopMost = true;
            this.ShowInTaskbar = false;
            webView = new WebView2
            {
                Dock = DockStyle.Fill
            };
            this.Controls.Add(webView);

            // Subscribed before Source is set, since setting Source starts WebView2
            // initialization.
            webView.CoreWebView2InitializationCompleted += (s, e) =>
            {
                if (e.IsSuccess && webView.CoreWebView2 != null)
                {
                    webView.CoreWebView2.WebMessageReceived += (s2, ev) =>
                    {
                        string msg = ev.TryGetWebMessageAsString();
                        if (msg == "exit")
                        {
                            this.Close();
                        }
                        else if (msg == "lock")
                        {
                            // Set before locking so the unlock notification handled in WndProc
                            // closes the form.
                            _closeOnUnlock = true;
                            LockWorkStation();
                        }
                        else if (msg != null && msg.StartsWith("activate:", StringComparison.Ordinal))
                        {
                            // Trimmed here and upper-cased in TryActivate, so lower-case keys with
                            // spaces are accepted.
                            var key = msg.Substring("activate:".Length).Trim();
                            var ok = TryActivate(key);
                            webView.CoreWebView2.PostWebMessageAsString(ok ? "activated" : "badkey");
                        }
                    };
                    webView.CoreWebView2.Settings.AreDefaultContextMenusEnabled = false;
                    webView.CoreWebView2.Settings.IsStatusBarEnabled = false;

                    // Inject PC code + activated state BEFORE any page JS runs.
                    string pc = GetPcCode();
                    // Values are fixed when the script is registered; a later activation reaches
                    // the page only as the "activated" reply.
                    string js = "window.__pcCode = '" + pc + "'; window.__activated = " + (_activated ? "true" : "false") + ";";
                    webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(js);
                }
            };

            string baseDir = AppContext.BaseDirectory;
            string htmlPath = Path.Combine(baseDir, "www", url);
            webView.Source = new Uri(htmlPath);

            // Intercept Alt+F4
            this.KeyPreview = true;
            // KeyPreview lets the form see keys before the focused control; suppressing the press
            // blocks the Alt+F4 close.
            this.KeyDown += (s, e) =>
            {
                if (e.Alt && e.KeyCode == Keys.F4)
                {
                    e.SuppressKeyPress = true;
                }
            };

            // Register for session notifications
            this.HandleCreated += (s, e) =>
            {
                // Needs a window handle, hence HandleCreated; flag 0 limits events to this
                // session.
                WTSRegisterSessionNotification(this.Handle, NOTIFY_FOR_THIS_SESSION);
            };
            this.FormClosed += (s, e) =>
            {
                // The handle is still valid in FormClosed, so it can be unregistered here.
                WTSUnRegisterSessionNotification(this.Handle);
            };
        }

        protected override void WndProc(ref Message m)
        {
            if (m.Msg == WM_WTSSESSION_CHANGE)
            {
                int code = (int)m.WParam;
                // Other session events, and unlocks with no prior "lock" message, fall through to
                // base.
                if (code == WTS_SESSION_UNLOCK && _closeOnUnlock)
                {
                    // Cleared first so only the first unlock after a "lock" closes the form.
                    _closeOnUnlock = false;
                    this.Close();
                    return;
                }
            }
            base.WndProc(ref m);
        }
    }
}
