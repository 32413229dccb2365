using System.Drawing;
using System.Windows.Forms;

namespace ObriNix.Windows.Setup;

internal sealed class SetupForm : Form
{
	/// <summary>
	/// Set only after Program.Install returns without throwing. Once set, the Install button acts
	/// as a close button and FormClosed runs the post-close actions.
	/// </summary>
	private bool _installationCompleted;
	/// <summary>
	/// Shown read-only in the rich text box, which has URL detection on, so the links in this text
	/// become clickable through LinkClicked.
	/// </summary>
	private const string TermsText = "УСЛОВИЯ ИСПОЛЬЗОВАНИЯ TUNFOX\r\n\r\nУстанавливая и используя TunFox, вы подтверждаете, что используете программу законно и самостоятельно отвечаете за соблюдение законодательства и правил сервисов, к которым подключаетесь.\r\n\r\nTunFox предоставляется «как есть» и без гарантий бесперебойной работы, доступности конкретных сайтов, скорости, совместимости со всеми сетями или сохранения доступа при изменениях у операторов, провайдеров и третьих лиц.\r\n\r\nДля работы VPN программа временно создаёт сетевой TUN-интерфейс и меняет маршруты/DNS Windows. Установщик запускается с правами администратора, чтобы зарегистрировать скрытый VPN runtime по требованию. При обычных подключениях дополнительные запросы UAC не требуются. Постоянная системная служба не устанавливается.\r\n\r\nПрограмма использует сторонний компонент Hysteria 2. Работа сети и сторонних компонентов может зависеть от внешних разработчиков и инфраструктуры третьих лиц.\r\n\r\nВ максимально допустимой применимым законом степени владелец/разработчик TunFox не несёт ответственность за косвенные убытки, потерю данных, недоступность сторонних ресурсов, действия пользователя или последствия незаконного использования программы.\r\n\r\nПеред использованием ознакомьтесь с действующими документами сервиса:\r\nhttps://vpn-service.example/offer\r\nhttps://vpn-service.example/privacy\r\n\r\nЕсли вы не согласны с этими условиями — не устанавливайте и не используйте TunFox.";
	/// <summary>
	/// Trimmed on every read, so leading or trailing spaces never reach the install, the folder
	/// dialog's start path or the post-close actions.
	/// </summary>
	internal string InstallPath => _installPath.Text.Trim();
	internal bool AcceptTerms => _acceptTerms.Checked;
	private readonly TextBox _installPath = new();
	private readonly CheckBox _acceptTerms = new();
	private readonly CheckBox _desktopShortcut = new();
	private readonly CheckBox _openWebsiteAfterClose = new();
	private readonly CheckBox _launchAppAfterClose = new();
	private readonly Button _install = new();
	private readonly Button _browse = new();
	private readonly Label _status = new();
	private readonly ProgressBar _progress = new();
	private readonly RichTextBox _terms = new();
	public SetupForm()
	{
		Text = "Установка TunFox";
		StartPosition = FormStartPosition.CenterScreen;
		ClientSize = new(650, 668);
		MinimumSize = new(650, 668);
		MaximizeBox = false;
		BackColor = Color.FromArgb(2, 9, 20);
		ForeColor = Color.FromArgb(242, 250, 255);
		Font = new("Segoe UI", 10f);
		Padding = new(28);
		// Takes the icon associated with the running executable. Any failure is swallowed and the
		// form keeps its default icon.
		try { Icon = System.Drawing.Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }
		var title = new Label{Text = "TunFox", ForeColor = ForeColor, Font = new("Segoe UI", 22f, System.Drawing.FontStyle.Bold), AutoSize = true, Location = new(28, 22)};
		Controls.Add(title);
		Controls.Add(new Label{Text = "Windows 0.8.92-wip", ForeColor = Color.FromArgb(156, 182, 204), AutoSize = true, Location = new(31, 66)});
		Controls.Add(new Label{Text = "Папка установки", ForeColor = ForeColor, AutoSize = true, Location = new(31, 102)});
		// Starts from whatever Program reports as an existing or default directory.
		_installPath.Text = Program.ExistingOrDefaultInstallDirectory();
		_installPath.Location = new(31, 126);
		_installPath.Size = new(490, 28);
		Controls.Add(_installPath);
		_browse.Text = "Обзор…";
		_browse.Location = new(530, 124);
		_browse.Size = new(88, 30);
		_browse.Click += Browse_Click;
		Controls.Add(_browse);
		_terms.ReadOnly = true;
		_terms.BackColor = Color.FromArgb(8, 25, 43);
		_terms.ForeColor = Color.FromArgb(197, 216, 232);
		_terms.BorderStyle = BorderStyle.FixedSingle;
		_terms.Location = new(31, 172);
		_terms.Size = new(587, 260);
		_terms.Text = TermsText;
		_terms.DetectUrls = true;
		// Hands the clicked link to the shell so its default handler opens it. Blank link text is
		// ignored, and a failed launch is swallowed so it cannot end the setup.
		_terms.LinkClicked += (_, e) =>
		{
			if (string.IsNullOrWhiteSpace(e.LinkText)) return;
			try { System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(e.LinkText) { UseShellExecute = true }); }
			catch { }
		};
		Controls.Add(_terms);
		_acceptTerms.Text = "Я принимаю условия использования и понимаю ограничения ответственности";
		_acceptTerms.ForeColor = ForeColor;
		_acceptTerms.AutoSize = true;
		_acceptTerms.Location = new(31, 445);
		ConfigureHighContrastCheckBox(_acceptTerms);
		// Before an install, this checkbox is the only thing that enables the Install button;
		// unchecking it disables the button again. The colours follow through EnabledChanged.
		_acceptTerms.CheckedChanged += (_, _) => { _install.Enabled = _acceptTerms.Checked; UpdateInstallButtonStyle(); };
		Controls.Add(_acceptTerms);
		_desktopShortcut.Text = "Создать ярлык на рабочем столе";
		_desktopShortcut.ForeColor = ForeColor;
		_desktopShortcut.Checked = true;
		_desktopShortcut.AutoSize = true;
		_desktopShortcut.Location = new(31, 474);
		ConfigureHighContrastCheckBox(_desktopShortcut);
		Controls.Add(_desktopShortcut);
		_status.Text = "Готово к установке";
		_status.ForeColor = Color.FromArgb(39, 217, 255);
		_status.AutoSize = true;
		_status.Location = new(31, 508);
		Controls.Add(_status);
		_progress.Location = new(31, 534);
		_progress.Size = new(587, 8);
		_progress.Style = ProgressBarStyle.Continuous;
		Controls.Add(_progress);
		_openWebsiteAfterClose.Text = "Перейти на сайт после закрытия";
		_openWebsiteAfterClose.ForeColor = ForeColor;
		_openWebsiteAfterClose.Checked = false;
		_openWebsiteAfterClose.AutoSize = true;
		_openWebsiteAfterClose.Location = new(31, 552);
		// Hidden until an install succeeds. Both post-close choices are read only in FormClosed.
		_openWebsiteAfterClose.Visible = false;
		ConfigureHighContrastCheckBox(_openWebsiteAfterClose);
		Controls.Add(_openWebsiteAfterClose);
		_launchAppAfterClose.Text = "Запустить TunFox после закрытия";
		_launchAppAfterClose.ForeColor = ForeColor;
		_launchAppAfterClose.Checked = true;
		_launchAppAfterClose.AutoSize = true;
		_launchAppAfterClose.Location = new(31, 581);
		_launchAppAfterClose.Visible = false;
		ConfigureHighContrastCheckBox(_launchAppAfterClose);
		Controls.Add(_launchAppAfterClose);
		_install.Text = "Установить";
		// Disabled at start because the terms box starts unchecked.
		_install.Enabled = false;
		_install.Size = new(120, 36);
		_install.Location = new(498, 608);
		_install.Click += Install_Click;
		_install.EnabledChanged += (_, _) => UpdateInstallButtonStyle();
		UpdateInstallButtonStyle();
		Controls.Add(_install);
		var cancel = new Button{Text = "Отмена", Size = new(100, 36), Location = new(390, 608)};
		cancel.Click += (_, _) => Close();
		Controls.Add(cancel);
		// The window stays open while the install runs (the marquee is on), so the worker's status
		// callbacks never reach a disposed form and the install is not cut off midway.
		FormClosing += (_, e) => { if (_progress.Style == ProgressBarStyle.Marquee) e.Cancel = true; };
		// Runs the post-close actions only after a finished install, using the path and both
		// checkbox values as they are at closing time. Closing before then does nothing further.
		FormClosed += (_, _) =>
		{
			if (!_installationCompleted) return;
			Program.CompleteInstallActions(InstallPath, _openWebsiteAfterClose.Checked, _launchAppAfterClose.Checked);
		};
	}
	private void Browse_Click(object? sender, EventArgs e)
	{
		// The dialog opens at the current trimmed path. A cancelled dialog or a blank selection
		// leaves the text box unchanged.
		using var dialog = new FolderBrowserDialog{Description = "Выберите папку установки TunFox", SelectedPath = InstallPath, ShowNewFolderButton = true};
		if (dialog.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(dialog.SelectedPath)) _installPath.Text = dialog.SelectedPath;
	}
	/// <summary>
	/// Called at construction, on every EnabledChanged and after an install, so the flat colours
	/// track Enabled: bright blue with white text when enabled, slate when disabled.
	/// </summary>
	private void UpdateInstallButtonStyle()
	{
		_install.FlatStyle = FlatStyle.Flat;
		_install.UseVisualStyleBackColor = false;
		_install.BackColor = _install.Enabled ? Color.FromArgb(22, 169, 224) : Color.FromArgb(36, 53, 73);
		_install.ForeColor = _install.Enabled ? Color.White : Color.FromArgb(198, 208, 220);
		_install.FlatAppearance.BorderColor = _install.Enabled ? Color.FromArgb(83, 214, 255) : Color.FromArgb(98, 118, 140);
	}
	/// <summary>
	/// Exceptions from the awaited install are caught below, so none escape this async void
	/// handler. After a successful install, the same button only closes the form.
	/// </summary>
	private async void Install_Click(object? sender, EventArgs e)
	{
		if (_installationCompleted) { Close(); return; }
		if (!AcceptTerms) return;
		// Inputs are locked first, because the worker lambda reads the path and shortcut choice
		// only when it runs.
		SetInteractive(false);
		// The marquee style also serves as the "install running" flag that FormClosing checks.
		_progress.Style = ProgressBarStyle.Marquee;
		_progress.MarqueeAnimationSpeed = 20;
		try
		{
			// Program.Install runs on a pool thread. Each progress message is posted back with
			// BeginInvoke, so the label is set on the UI thread without blocking the worker. The
			// await resumes on the UI thread, so the lines after it touch controls directly.
			await Task.Run(() => Program.Install(InstallPath, _desktopShortcut.Checked, message => BeginInvoke(new Action(() => _status.Text = message))));
			_progress.Style = ProgressBarStyle.Continuous;
			_progress.Value = 100;
			_status.Text = "TunFox установлен";
			_status.ForeColor = Color.FromArgb(72, 242, 180);
			// Set before the button is re-enabled, so the next click takes the close path at the
			// top of this handler.
			_installationCompleted = true;
			_openWebsiteAfterClose.Visible = true;
			_launchAppAfterClose.Visible = true;
			_install.Text = "Готово";
			_install.Enabled = true;
			UpdateInstallButtonStyle();
		}
		catch (Exception ex)
		{
			// On failure the bar resets, the shortened error shows in red and the inputs unlock
			// for a retry. _installationCompleted stays false, so closing afterwards runs no
			// post-close actions.
			_progress.Style = ProgressBarStyle.Continuous;
			_progress.Value = 0;
			_status.Text = Safe(ex.Message);
			_status.ForeColor = Color.FromArgb(255, 82, 105);
			SetInteractive(true);
		}
	}
	/// <summary>
	/// The checkboxes are frozen through AutoCheck and TabStop rather than Enabled. Clicks then
	/// stop toggling them and Tab skips them, while their Enabled state is left unchanged.
	/// </summary>
	private void SetInteractive(bool enabled)
	{
		_installPath.Enabled = enabled;
		_browse.Enabled = enabled;
		_acceptTerms.AutoCheck = enabled;
		_desktopShortcut.AutoCheck = enabled;
		_acceptTerms.TabStop = enabled;
		_desktopShortcut.TabStop = enabled;
		// Re-enabling still requires the terms box to be checked; its CheckedChanged cannot fire
		// during the install while AutoCheck is off.
		_install.Enabled = enabled && _acceptTerms.Checked;
	}
	/// <summary>
	/// Gives each checkbox a flat style with explicit colours that match the dark form background.
	/// The checked fill is the same cyan as the ready status text.
	/// </summary>
	private static void ConfigureHighContrastCheckBox(CheckBox checkBox)
	{
		checkBox.FlatStyle = FlatStyle.Flat;
		checkBox.UseVisualStyleBackColor = false;
		checkBox.BackColor = Color.FromArgb(2, 9, 20);
		checkBox.ForeColor = Color.FromArgb(242, 250, 255);
		checkBox.FlatAppearance.BorderColor = Color.FromArgb(216, 231, 242);
		checkBox.FlatAppearance.CheckedBackColor = Color.FromArgb(39, 217, 255);
		checkBox.FlatAppearance.MouseOverBackColor = Color.FromArgb(18, 32, 52);
		checkBox.FlatAppearance.MouseDownBackColor = Color.FromArgb(25, 72, 108);
	}
	/// <summary>
	/// Replaces each line break character with a space so the message stays on one status line,
	/// trims it, then cuts it to 220 characters; null gives an empty string. For example, "Access
	/// denied\r\nretry" becomes "Access denied  retry" with two spaces.
	/// </summary>
	private static string Safe(string raw) { var s = (raw ?? string.Empty).Replace('\r', ' ').Replace('\n', ' ').Trim(); return s.Length <= 220 ? s : s[..220]; }
}
