/*
 * Shows a fixed-size modal form that takes an activation code. On Register or Enter it checks the
 * server, sends the code together with the caller's settings object, and saves those settings only
 * if site code, site name and device IP are all filled in afterwards. The caller reads
 * DialogResult: OK after a successful save, or Cancel from the Cancel button.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace SmartGBCollector.App
{
    internal sealed class ActivationDialog : Form
    {
        /// <summary>
        /// Settings object owned by the caller and changed in place: a default server address may
        /// be written into it here, and it is passed to the activation call and read back after it.
        /// </summary>
        private readonly CollectorSettings _settings;
        private Label _status;
        private TextBox _code;
        private Button _register;

        public ActivationDialog(CollectorSettings settings)
        {
            _settings = settings;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.SuspendLayout();

            var titleLabel = new Label
            {
                Text = "SmartGBCollector Activation",
                Font = new Font("Malgun Gothic", 11F, FontStyle.Bold),
                ForeColor = Color.White,
                BackColor = Color.FromArgb(0, 90, 170),
                Dock = DockStyle.Top,
                Height = 36,
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(10, 0, 0, 0)
            };

            var guideLabel = new Label
            {
                Text = "Enter the activation code issued by the administrator.\r\nAfter activation, site and device settings will be downloaded automatically.",
                Location = new Point(12, 50),
                Size = new Size(360, 40),
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Malgun Gothic", 9F)
            };

            var codeLabel = new Label
            {
                Text = "Activation code:",
                Location = new Point(12, 102),
                AutoSize = true,
                ForeColor = Color.WhiteSmoke,
                Font = new Font("Malgun Gothic", 9F)
            };

            _code = new TextBox
            {
                Location = new Point(12, 122),
                Size = new Size(360, 24),
                Font = new Font("Consolas", 11F),
                BackColor = Color.FromArgb(40, 40, 50),
                ForeColor = Color.LightYellow,
                BorderStyle = BorderStyle.FixedSingle
            };
            _code.KeyDown += async (s, e) => {
                if (e.KeyCode == Keys.Enter) await RegisterAsync();
            };

            _status = new Label
            {
                Location = new Point(12, 155),
                Size = new Size(360, 20),
                ForeColor = Color.Salmon,
                Font = new Font("Malgun Gothic", 8.5F)
            };

            _register = new Button
            {
                Text = "Register",
                Location = new Point(210, 184),
                Size = new Size(80, 30),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F, FontStyle.Bold),
                BackColor = Color.FromArgb(0, 110, 190),
                ForeColor = Color.White,
            };
            _register.Click += async (s, e) => await RegisterAsync();

            var cancel = new Button
            {
                Text = "Cancel",
                Location = new Point(296, 184),
                Size = new Size(76, 30),
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Malgun Gothic", 9F),
                BackColor = Color.FromArgb(60, 60, 70),
                ForeColor = Color.WhiteSmoke,
            };
            cancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };

            this.ClientSize = new Size(386, 228);
            this.Text = "SmartGBCollector Activation";
            this.BackColor = Color.FromArgb(22, 22, 28);
            this.ForeColor = Color.WhiteSmoke;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.AcceptButton = _register;
            this.CancelButton = cancel;
            this.Controls.AddRange(new Control[] { titleLabel, guideLabel, codeLabel, _code, _status, _register, cancel });
            this.ResumeLayout(false);
        }

        private async System.Threading.Tasks.Task RegisterAsync()
        {
            if (string.IsNullOrWhiteSpace(_code.Text))
            {
                _status.Text = "Enter activation code.";
                _code.Focus();
                return;
            }

            // Disabled while the request runs so a second click cannot start an overlapping
            // activation; the finally block re-enables it on every path, including the early
            // returns.
            _register.Enabled = false;
            try
            {
                // A server address that the settings already hold is kept; the default is written
                // only when none is set, before any call, so it is kept even if activation fails.
                if (string.IsNullOrWhiteSpace(_settings.ServerBaseUrl)) _settings.ServerBaseUrl = Constants.DefaultServerBaseUrl;

                using (var api = new ForgeGateApiClient(_settings.ServerBaseUrl))
                {
                    _status.ForeColor = Color.WhiteSmoke;
                    _status.Text = "Checking server connection...";

                    // ConfigureAwait(true) resumes on the UI thread, which the status label and
                    // button updates after each await need.
                    var ping = await api.PingAsync().ConfigureAwait(true);
                    if (!ping.Success)
                    {
                        _status.ForeColor = Color.Salmon;
                        _status.Text = "Server connection failed";
                        return;
                    }

                    _status.Text = "Sending activation request...";

                    var act = await api.ActivateAsync(_code.Text.Trim(), _settings).ConfigureAwait(true);

                    if (!act.Success)
                    {
                        _status.ForeColor = Color.Salmon;
                        _status.Text = "Activation failed";
                        return;
                    }
                }

                // Checked after ActivateAsync returns; if any of the three fields is blank,
                // nothing is saved and the dialog stays open.
                if (string.IsNullOrWhiteSpace(_settings.SiteCode) ||
                    string.IsNullOrWhiteSpace(_settings.SiteName) ||
                    string.IsNullOrWhiteSpace(_settings.DeviceIp))
                {
                    _status.ForeColor = Color.Salmon;
                    _status.Text = "Server settings response is incomplete";
                    return;
                }

                _settings.Save();
                DialogResult = DialogResult.OK;
                Close();
            }
            catch (Exception ex)
            {
                _status.ForeColor = Color.Salmon;
                // Long messages are cut to fit the status label; a 40-character message shows only
                // its first 28 characters.
                _status.Text = ex.Message.Length > 28 ? ex.Message.Substring(0, 28) : ex.Message;
            }
            finally
            {
                _register.Enabled = true;
            }
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            _code.Focus();
        }
    }
}
