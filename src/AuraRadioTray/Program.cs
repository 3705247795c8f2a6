/*
 * Runs a notification-area icon that controls a local HTTP service. Left-click or "Abrir" posts to
 * the window-open endpoint, and "Sair" posts quit, then exits. A 2-second timer polls the health
 * endpoint and switches the tooltip when the body contains "live":true. Failed polls are counted
 * in shared static state, and the eighth in a row calls Bye, which hides the icon and ends the
 * message loop. Log writes to tray-error.txt beside the marker file, so nothing is logged unless a
 * marker path is given.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// Ícone do Aura Radio ao lado do relógio.
///
/// Sonda o launcher por HTTP; se ele deixar de responder várias vezes seguidas, o ícone fecha sozinho.
///
/// Argumentos: URL-BASE CAMINHO-DO-.ICO [marcador] [balloon]
/// </summary>
class TrayHost {
    static NotifyIcon icon;
    /// <summary>
    /// Set only by Bye; it stops further polling and makes repeated teardown a no-op.
    /// </summary>
    static bool dead;
    /// <summary>
    /// Counts consecutive failed polls and goes back to zero on any 2xx response.
    /// </summary>
    static int misses;
    static string baseUrl = "http://127.0.0.1:8756";
    static string errorPath = "";

    [STAThread]
    static void Main(string[] args) {
        baseUrl = Arg(args, 0, baseUrl).TrimEnd('/');
        string iconPath = Arg(args, 1, "");
        string marker = Arg(args, 2, "");
        bool balloon = Has(args, "balloon");
        if (marker.Length > 0) {
            // If the directory cannot be derived, errorPath stays empty and logging remains off.
            try { errorPath = Path.Combine(Path.GetDirectoryName(marker), "tray-error.txt"); } catch { }
        }
        try {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            icon = new NotifyIcon();
            icon.Icon = LoadIcon(iconPath);
            icon.Text = "Aura Radio";
            icon.Visible = true;

            ContextMenuStrip menu = new ContextMenuStrip();
            ToolStripMenuItem open = new ToolStripMenuItem("Abrir");
            open.Click += delegate { Post("/api/window/open"); };
            ToolStripMenuItem quit = new ToolStripMenuItem("Sair");
            // Bye runs even when the quit request fails, because Post only logs errors.
            quit.Click += delegate { Post("/api/quit"); Bye(); };
            menu.Items.Add(open);
            menu.Items.Add(quit);
            icon.ContextMenuStrip = menu;

            icon.MouseClick += delegate(object sender, MouseEventArgs e) {
                if (e.Button == MouseButtons.Left) { Post("/api/window/open"); }
            };

            if (marker.Length > 0) {
                // The marker is written only after the icon and menu are set up.
                try { File.WriteAllText(marker, "ok"); } catch (Exception ex) { Log(ex.ToString()); }
            }
            if (balloon) {
                icon.ShowBalloonTip(5000, "Aura Radio", "Continua ao lado do relógio. Clique no ícone para abrir.", ToolTipIcon.Info);
            }

            // A Windows Forms timer ticks on the UI thread, so Pulse and the menu handlers never
            // run concurrently and the statics need no locking.
            Timer t = new Timer();
            t.Interval = 2000;
            t.Tick += delegate { Pulse(); };
            t.Start();

            // Runs without a form until Application.Exit; the finally then calls Bye, which does
            // nothing if it already ran.
            Application.Run();
        } catch (Exception ex) {
            Log(ex.ToString());
        } finally {
            Bye();
        }
    }

    static string Arg(string[] args, int index, string fallback) {
        // A missing, null or empty argument yields the fallback.
        if (args != null && index < args.Length && args[index] != null && args[index].Length > 0) { return args[index]; }
        return fallback;
    }

    /// <summary>
    /// Matches the flag at any position, ignoring case.
    /// </summary>
    static bool Has(string[] args, string flag) {
        if (args == null) { return false; }
        for (int i = 0; i < args.Length; i++) {
            if (String.Equals(args[i], flag, StringComparison.OrdinalIgnoreCase)) { return true; }
        }
        return false;
    }

    static Icon LoadIcon(string path) {
        try {
            if (path.Length > 0 && File.Exists(path)) { return new Icon(path); }
        } catch (Exception ex) { Log(ex.ToString()); }
        // Used when no path is given, the file is absent or loading throws.
        return SystemIcons.Application;
    }

    /// <summary>
    /// Sonda o launcher. O intervalo é de 2s e o encerramento precisa de 8 falhas seguidas.
    /// </summary>
    static void Pulse() {
        if (dead) { return; }
        try {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(baseUrl + "/api/tray/health");
            request.Method = "GET";
            request.Timeout = 1500;
            using (HttpWebResponse response = (HttpWebResponse) request.GetResponse()) {
                string body = "";
                using (StreamReader reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8)) {
                    body = reader.ReadToEnd();
                }
                if (((int) response.StatusCode) < 200 || ((int) response.StatusCode) >= 300) {
                    Log("health " + ((int) response.StatusCode));
                    // Eight misses at a 2-second interval means roughly 16 seconds without a
                    // healthy reply before exit.
                    if (++misses >= 8) { Bye(); }
                    return;
                }
                misses = 0;
                // This is a plain substring test, so "live": true written with a space does not
                // match.
                bool live = body.IndexOf("\"live\":true") >= 0;
                string text = live ? "Aura Radio - AO VIVO" : "Aura Radio";
                // NotifyIcon tooltips are limited to 63 characters.
                if (text.Length > 63) { text = text.Substring(0, 63); }
                if (icon != null && icon.Text != text) { icon.Text = text; }
            }
        } catch (Exception ex) {
            Log(ex.GetType().Name + " " + ex.Message);
            if (++misses >= 8) { Bye(); }
        }
    }

    static void Post(string path) {
        try {
            HttpWebRequest request = (HttpWebRequest) WebRequest.Create(baseUrl + path);
            request.Method = "POST";
            request.Timeout = 8000;
            request.ContentType = "application/json";
            byte[] body = Encoding.UTF8.GetBytes("{}");
            request.ContentLength = body.Length;
            using (Stream s = request.GetRequestStream()) { s.Write(body, 0, body.Length); }
            // The response is disposed unread, and a failure here is only logged, never counted as
            // a miss.
            using (WebResponse r = request.GetResponse()) { }
        } catch (Exception ex) {
            Log(ex.ToString());
        }
    }

    static void Bye() {
        if (dead) { return; }
        dead = true;
        Log("encerrado");
        try {
            if (icon != null) { icon.Visible = false; icon.Dispose(); }
        } catch { }
        try { Application.Exit(); } catch { }
    }

    static void Log(string message) {
        try {
            if (errorPath.Length > 0) {
                // Each line carries a time-of-day stamp; any I/O error is swallowed so logging
                // cannot end the program.
                File.AppendAllText(errorPath, DateTime.Now.ToString("HH:mm:ss") + " " + message + "\r\n");
            }
        } catch { }
    }
}
