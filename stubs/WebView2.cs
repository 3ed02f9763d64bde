// Stand-in for the WebView2 control of the Microsoft.Web.WebView2 package, whose browser runtime
// can't be had off Windows; only the members Form1 calls. It renders nothing: it writes the page it
// navigates to and each script it adds on standard output, takes each line of standard input as a
// message posted by the page, and writes each message posted to the page on standard output.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private Uri _source;

        public event EventHandler<CoreWebView2InitializationCompletedEventArgs> CoreWebView2InitializationCompleted;

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Uri Source
        {
            get => _source;
            set { _source = value; Initialize(); }
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            Initialize();
        }

        // Starts once both the handle and Source exist, as the real control does.
        private void Initialize()
        {
            if (!IsHandleCreated || _source == null || CoreWebView2 != null) return;
            CoreWebView2 = new CoreWebView2();
            CoreWebView2InitializationCompleted?.Invoke(this, new CoreWebView2InitializationCompletedEventArgs());
            CoreWebView2.Navigate(_source.LocalPath);
            new Thread(ReadPageMessages) { IsBackground = true }.Start();
        }

        private void ReadPageMessages()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                var message = line;
                try { BeginInvoke(new Action(() => CoreWebView2.Receive(message))); }
                catch (InvalidOperationException) { return; } // the window is gone
            }
        }
    }
}

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2
    {
        private readonly List<string> _scripts = new List<string>();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public Task<string> AddScriptToExecuteOnDocumentCreatedAsync(string javaScript)
        {
            _scripts.Add(javaScript);
            return Task.FromResult(_scripts.Count.ToString());
        }

        public void PostWebMessageAsString(string webMessageAsString) => Console.WriteLine(webMessageAsString);

        internal void Navigate(string path)
        {
            Console.WriteLine("page: " + path + (File.Exists(path) ? "" : " (missing)"));
            foreach (var script in _scripts)
                Console.WriteLine("script: " + script);
        }

        internal void Receive(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }

    public class CoreWebView2Settings
    {
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2InitializationCompletedEventArgs : EventArgs
    {
        public bool IsSuccess => true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        internal CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;
    }
}
