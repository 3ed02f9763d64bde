using System;
using System.Threading;
using System.Windows.Forms;

namespace LockScreen
{
    internal static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            bool delay = false;
            string url = "start.html";
            foreach (var a in args)
            {
                var key = a.TrimStart('-');
                if (string.Equals(key, "delay", StringComparison.OrdinalIgnoreCase))
                {
                    delay = true;
                }
                else if (key.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                {
                    url = key;
                }
            }

            if (delay)
            {
                // 10000 ms, a 10 s wait before any window appears.
                Thread.Sleep(10000);
            }

            ApplicationConfiguration.Initialize();
            Application.Run(new Form1(url));
        }
    }
}
