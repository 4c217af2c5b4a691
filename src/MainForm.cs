using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartGBCollector.App
{
    /// <summary>
    /// The program's main window: asks for activation while no site is set, then shows the site,
    /// the device and a list of recent events.
    /// </summary>
    internal sealed class MainForm : Form
    {
        private const int MaxEvents = 200;
        private readonly CollectorSettings _settings;
        private Label _site;
        private Label _device;
        private ListBox _events;

        public MainForm()
        {
            _settings = CollectorSettings.Load();
            InitializeComponent();
            ShowSettings();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            var titleLabel = new Label
            {
                Text = "SmartGBCollector",
                Font = new Font("Malgun Gothic", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 90, 170),
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };

            _site = NewLine(50);
            _device = NewLine(74);

            _events = new ListBox
            {
                Location = new Point(12, 200),
                Size = new Size(596, 220),
                Font = new Font("Consolas", 9F),
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.LightYellow,
                BorderStyle = BorderStyle.FixedSingle,
                HorizontalScrollbar = true
            };

            this.ClientSize = new Size(620, 432);
            this.Text = "SmartGBCollector";
            this.BackColor = Color.FromArgb(22, 22, 28);
            this.ForeColor = Color.WhiteSmoke;
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.Controls.AddRange(new Control[] { titleLabel, _site, _device, _events });
            this.ResumeLayout(false);
        }

        private static Label NewLine(int top)
        {
            return new Label
            {
                Location = new Point(12, top),
                Size = new Size(596, 20),
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Malgun Gothic", 9F)
            };
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            while (string.IsNullOrWhiteSpace(_settings.SiteCode))
            {
                using (var dialog = new ActivationDialog(_settings))
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        Close();
                        return;
                    }
                }
                AddEvent("Activated: site " + _settings.SiteName + " (" + _settings.SiteCode + ")");
            }
            ShowSettings();
            AddEvent("Collector started: server " + _settings.ServerBaseUrl);
        }

        private void ShowSettings()
        {
            _site.Text = "Site: " + _settings.SiteName + " (" + _settings.SiteCode + ")";
            _device.Text = "Device: " + _settings.DeviceIp;
        }

        private void AddEvent(string message)
        {
            LocalLogger.Info("[MAIN] " + message);
            _events.Items.Insert(0, DateTime.Now.ToString("HH:mm:ss") + "  " + message);
            while (_events.Items.Count > MaxEvents) _events.Items.RemoveAt(MaxEvents);
        }
    }
}
