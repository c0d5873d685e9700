/*
 * Holds the entry point and several WinForms pieces: dark menu colors, a text or password prompt,
 * a scheduled-backup dialog and a thin password-dialog subclass. Main enables visual styles and
 * installs global handlers before any window exists. It then either runs a one-shot close-drive
 * command or passes the arguments to SingleInstanceApp. The schedule dialog reports every setting
 * as a string and keeps itself open until its own checks pass.
 */
using System;
using System.IO;
using System.Windows.Forms;
namespace DalviDex
{
  internal static class Program {
    [STAThread] static void Main(string[] args) {
      // SetCompatibleTextRenderingDefault must run before the first window is created, so it comes
      // before everything else.
      Application.EnableVisualStyles(); Application.SetCompatibleTextRenderingDefault(false);
      Diagnostics.InstallGlobalHandlers();
      // Only the exact form "--close-drive <value>" takes this branch; any other argument list
      // goes to SingleInstanceApp, with null replaced by an empty array.
      if (args != null && args.Length == 2 && args[0] == "--close-drive") ExplorerVaultClose.Execute(args[1]);
      else new SingleInstanceApp().Run(args ?? new string[0]);
    }
  }
  /// <summary>
  /// Begin and end colors are equal for each gradient, so the strip, selection and image margin
  /// draw flat. The margin uses the same slate as the drop-down background, so it blends in.
  /// </summary>
  internal sealed class DarkMenuColors : ProfessionalColorTable {
    public override System.Drawing.Color MenuStripGradientBegin { get { return System.Drawing.Color.FromArgb(15,23,42);} }
    public override System.Drawing.Color MenuStripGradientEnd { get { return System.Drawing.Color.FromArgb(15,23,42);} }
    public override System.Drawing.Color ToolStripDropDownBackground { get { return System.Drawing.Color.FromArgb(30,41,59);} }
    public override System.Drawing.Color MenuItemSelected { get { return System.Drawing.Color.FromArgb(30,64,175);} }
    public override System.Drawing.Color MenuItemSelectedGradientBegin { get { return System.Drawing.Color.FromArgb(30,64,175);} }
    public override System.Drawing.Color MenuItemSelectedGradientEnd { get { return System.Drawing.Color.FromArgb(30,64,175);} }
    public override System.Drawing.Color MenuItemBorder { get { return System.Drawing.Color.FromArgb(59,130,246);} }
    public override System.Drawing.Color ImageMarginGradientBegin { get { return System.Drawing.Color.FromArgb(30,41,59);} }
    public override System.Drawing.Color ImageMarginGradientMiddle { get { return System.Drawing.Color.FromArgb(30,41,59);} }
    public override System.Drawing.Color ImageMarginGradientEnd { get { return System.Drawing.Color.FromArgb(30,41,59);} }
  }
  internal sealed class DarkMenuRenderer : ToolStripProfessionalRenderer {
    public DarkMenuRenderer() : base(new DarkMenuColors()) {}
    /// <summary>
    /// Sets white text for every item before the base renderer draws it, whatever the item's state.
    /// </summary>
    protected override void OnRenderItemText(ToolStripItemTextRenderEventArgs e) { e.TextColor = System.Drawing.Color.White; base.OnRenderItemText(e); }
  }
  /// <summary>
  /// Modal prompt whose Value is the entered text; the password flag masks the input with the
  /// system password character.
  /// </summary>
  internal sealed class TextPrompt : Form {
    private readonly TextBox input = new TextBox();
    public string Value { get { return input.Text; } }
    public TextPrompt(string title, string text, bool password) {
      Text = UiLanguage.Text(title); StartPosition = FormStartPosition.CenterParent;
      FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false;
      Font = new System.Drawing.Font("Segoe UI", 10F);
      string body = UiLanguage.Text(text);
      // The label height comes from wrapping the text at the label's 504-pixel width plus 12
      // padding, never below 56. A measured 40 gives max(56, 52) = 56, so the client height is
      // 291. A measured 100 gives 112, so the height is 347.
      int messageHeight = Math.Max(56, TextRenderer.MeasureText(body, Font, new System.Drawing.Size(504, 0), TextFormatFlags.WordBreak).Height + 12);
      ClientSize = new System.Drawing.Size(560, messageHeight + 235);
      DialogDesign.Header(this, UiLanguage.Text(title), "", 98);
      var label = new Label { Text = body, Location = new System.Drawing.Point(28,120), Size = new System.Drawing.Size(504,messageHeight) };
      Controls.Add(label);
      // Places the box 16 pixels below the label, whose bottom is at 120 + messageHeight.
      input.Location = new System.Drawing.Point(28, messageHeight+136); input.Width = 504; input.UseSystemPasswordChar = password;
      // Both buttons sit 58 pixels above the bottom of the ClientSize set earlier, so that size
      // must be assigned before they are built.
      var ok = new Button { Text = UiLanguage.Text("Continue"), DialogResult = DialogResult.OK, Location = new System.Drawing.Point(362, ClientSize.Height-58), Size = new System.Drawing.Size(170,36) };
      var cancel = new Button { Text = UiLanguage.Text("Cancel"), DialogResult = DialogResult.Cancel, Location = new System.Drawing.Point(240, ClientSize.Height-58), Size = new System.Drawing.Size(110,36) };
      Controls.AddRange(new Control[]{ input, ok, cancel });
      AcceptButton = ok; CancelButton = cancel;
      // Apply runs after all controls are added. Focus is set on Shown because controls cannot
      // take focus before the form is visible.
      DialogDesign.Apply(this); Shown += delegate { input.Focus(); };
    }
  }
  /// <summary>
  /// Gathers a backup schedule and its optional upload target. All values come back as trimmed
  /// strings, and validation runs only in the Create button's click handler.
  /// </summary>
  internal sealed class ScheduleDialog : Form {
    public string PlanId { get { return id.Text.Trim(); } }
    public string Folder { get { return folder.Text.Trim(); } }
    public string At { get { return at.Text.Trim(); } }
    /// <summary>
    /// Invariant culture keeps the number free of culture-specific separators: a value of 10 gives
    /// "10".
    /// </summary>
    public string RetentionDays { get { return days.Value.ToString(System.Globalization.CultureInfo.InvariantCulture); } }
    /// <summary>
    /// Frequency, weekday and remote get index 0 in the constructor, and DropDownList combos cannot
    /// be cleared by typing.
    /// </summary>
    public string Frequency { get { return frequency.SelectedItem.ToString(); } }
    public string Weekday { get { return weekday.SelectedItem.ToString(); } }
    public string Remote { get { return remote.SelectedItem.ToString(); } }
    public string RemoteHost { get { return host.Text.Trim(); } }
    public string RemoteUser { get { return user.Text.Trim(); } }
    /// <summary>
    /// A blank remote folder is reported as "/".
    /// </summary>
    public string RemoteFolder { get { return string.IsNullOrWhiteSpace(remoteFolder.Text) ? "/" : remoteFolder.Text.Trim(); } }
    public string RemoteEndpoint { get { return endpoint.Text.Trim(); } }
    public string RemoteBucket { get { return bucket.Text.Trim(); } }
    public string RemoteAccessKey { get { return accessKey.Text.Trim(); } }
    public string RemotePrefix { get { return prefix.Text.Trim(); } }
    public string Mode { get { return mode.SelectedItem.ToString(); } }
    public string Compression { get { return compression.SelectedItem.ToString(); } }
    private readonly TextBox id = new TextBox(), folder = new TextBox(), at = new TextBox(), host = new TextBox(), user = new TextBox(), remoteFolder = new TextBox(), endpoint = new TextBox(), bucket = new TextBox(), accessKey = new TextBox(), prefix = new TextBox();
    private readonly NumericUpDown days = new NumericUpDown();
    private readonly ComboBox frequency = new ComboBox(), weekday = new ComboBox(), remote = new ComboBox(), mode = new ComboBox(), compression = new ComboBox();
    private readonly Panel ftp = new Panel(), r2 = new Panel();
    public ScheduleDialog(string selectedMode, string selectedCompression) {
      Text = UiLanguage.Text("Create scheduled backup");
      StartPosition = FormStartPosition.CenterParent; FormBorderStyle = FormBorderStyle.FixedDialog;
      MaximizeBox = false; MinimizeBox = false; ClientSize = new System.Drawing.Size(550, 610);
      BackColor = System.Drawing.Color.FromArgb(248,250,252);
      var heading = new Label { Text = UiLanguage.Text("Scheduled backup"), Font = new System.Drawing.Font("Segoe UI", 17F, System.Drawing.FontStyle.Bold), ForeColor = System.Drawing.Color.FromArgb(15,23,42), Location = new System.Drawing.Point(20,15), AutoSize = true };
      Controls.Add(heading); Controls.Add(new Label { Text = UiLanguage.Text("Save a DalviDex archive locally and optionally upload it to a remote target."), Location=new System.Drawing.Point(22,48), Size=new System.Drawing.Size(500,22), ForeColor=System.Drawing.Color.FromArgb(71,85,105) });
      // Rows start at y = 85 and advance 34 each, so the sixth row, remote target, lands at 255,
      // and the FTPS and R2 panels start at 289.
      int y = 85; Controls.Add(L("Schedule name", y)); T(id, y); y += 34;
      // Narrowed to 240 to leave room for the picker button at x = 405 on the same row.
      Controls.Add(L("Local folder", y)); T(folder, y); folder.Size = new System.Drawing.Size(240,24);
      // The picker opens at the typed folder if it exists, else at the user's Documents folder. A
      // null result means cancel and leaves the text unchanged.
      var pick = new Button{ Text = UiLanguage.Text("Select folder…"), Location = new System.Drawing.Point(405,y), Size = new System.Drawing.Size(115,24)}; pick.Click += delegate { string selected = ModernFolderPicker.Show(this, UiLanguage.Text("Select the folder for scheduled backups"), Directory.Exists(folder.Text) ? folder.Text : Environment.GetFolderPath(Environment.SpecialFolder.Personal)); if (selected != null) folder.Text = selected; }; Controls.Add(pick); y += 34;
      Controls.Add(L("Frequency", y)); C(frequency, y, new[]{"daily","weekly","hourly"}); frequency.SelectedIndex = 0;
      Controls.Add(new Label { Text=UiLanguage.Text("Time"), Location=new System.Drawing.Point(360,y+4),Size=new System.Drawing.Size(40,22),ForeColor=System.Drawing.Color.FromArgb(51,65,85) });
      at.Location=new System.Drawing.Point(400,y); at.Size=new System.Drawing.Size(120,24); at.Text="23:30"; Controls.Add(at); y+=34;
      Controls.Add(L("Day of week", y)); C(weekday, y, new[]{"MON","TUE","WED","THU","FRI","SAT","SUN"}); weekday.SelectedIndex=0;
      Controls.Add(new Label { Text=UiLanguage.Text("Retention (days)"), Location=new System.Drawing.Point(330,y+4),Size=new System.Drawing.Size(78,22),ForeColor=System.Drawing.Color.FromArgb(51,65,85) });
      // Retention is limited to 1–3650 days and defaults to 10.
      days.Location=new System.Drawing.Point(410,y);days.Size=new System.Drawing.Size(110,24);days.Minimum=1;days.Maximum=3650;days.Value=10;days.ThousandsSeparator=true;Controls.Add(days); y+=34;
      Controls.Add(L("Backup mode", y)); C(mode, y, new[]{"smart","full"}); mode.SelectedItem=selectedMode;
      Controls.Add(new Label { Text=UiLanguage.Text("Compression"), Location=new System.Drawing.Point(340,y+4),Size=new System.Drawing.Size(70,22),ForeColor=System.Drawing.Color.FromArgb(51,65,85) });
      // C first places the combo at x = 155; it is then moved to x = 400 and narrowed so it shares
      // the row with the mode combo.
      C(compression, y, new[]{"balanced","high","fast"}); compression.Location=new System.Drawing.Point(400,y);compression.Size=new System.Drawing.Size(120,24); compression.SelectedItem=selectedCompression; y+=34;
      Controls.Add(L("Remote target", y)); C(remote, y, new[]{"local","ftps","r2"}); remote.SelectedIndex=0;
      // Both panels share one location and are toggled by the remote choice. They start hidden
      // because the initial choice is "local".
      ftp.Location=new System.Drawing.Point(0,y+34); ftp.Size=new System.Drawing.Size(550,104); r2.Location=new System.Drawing.Point(0,y+34); r2.Size=new System.Drawing.Size(550,136); BuildFtps(); BuildR2(); Controls.Add(ftp); Controls.Add(r2); remote.SelectedIndexChanged += delegate{ftp.Visible=remote.SelectedItem.ToString()=="ftps";r2.Visible=remote.SelectedItem.ToString()=="r2";}; ftp.Visible=false;r2.Visible=false;
      // This button has no DialogResult, so the form stays open while any check fails. Checks run
      // in order: required fields, then retention of at least 1, then FTPS server and user, then
      // R2 endpoint, bucket and key. Fields of the target that is not selected are never checked.
      // Enter runs the same handler through AcceptButton.
      var ok=new Button{Text=UiLanguage.Text("Create schedule"),Location=new System.Drawing.Point(322,564),Size=new System.Drawing.Size(105,30)};ok.Click+=delegate{if(string.IsNullOrWhiteSpace(PlanId)||string.IsNullOrWhiteSpace(Folder)||string.IsNullOrWhiteSpace(At)||string.IsNullOrWhiteSpace(RetentionDays)){MessageBox.Show(this,UiLanguage.Text("Schedule name, folder, time, and retention days are required."));return;}int retention;if(!int.TryParse(RetentionDays,out retention)||retention<1){MessageBox.Show(this,UiLanguage.Text("Retention must be at least one day."));return;}if(Remote=="ftps"&&(string.IsNullOrWhiteSpace(RemoteHost)||string.IsNullOrWhiteSpace(RemoteUser))){MessageBox.Show(this,UiLanguage.Text("FTPS server and username are required."));return;}if(Remote=="r2"&&(string.IsNullOrWhiteSpace(RemoteEndpoint)||string.IsNullOrWhiteSpace(RemoteBucket)||string.IsNullOrWhiteSpace(RemoteAccessKey))){MessageBox.Show(this,UiLanguage.Text("R2 endpoint, bucket, and Access Key ID are required."));return;}DialogResult=DialogResult.OK;};
      // Cancel carries DialogResult.Cancel, so it closes the form without validation, as does
      // Escape through CancelButton.
      var cancel=new Button{Text=UiLanguage.Text("Cancel"),DialogResult=DialogResult.Cancel,Location=new System.Drawing.Point(437,564),Size=new System.Drawing.Size(83,30)};Controls.AddRange(new Control[]{ok,cancel});AcceptButton=ok;CancelButton=cancel;
    }
    /// <summary>
    /// Three rows at y = 0, 34 and 68; the last ends at 92, inside the 104-pixel panel. The remote
    /// folder starts as "/backups".
    /// </summary>
    void BuildFtps(){int y=0;ftp.Controls.Add(L("FTPS server",y));host.Location=new System.Drawing.Point(155,y);host.Size=new System.Drawing.Size(365,24);ftp.Controls.Add(host);y+=34;ftp.Controls.Add(L("Username",y));user.Location=new System.Drawing.Point(155,y);user.Size=new System.Drawing.Size(365,24);ftp.Controls.Add(user);y+=34;ftp.Controls.Add(L("Remote folder",y));remoteFolder.Location=new System.Drawing.Point(155,y);remoteFolder.Size=new System.Drawing.Size(365,24);remoteFolder.Text="/backups";ftp.Controls.Add(remoteFolder);}
    /// <summary>
    /// Four rows at y = 0 to 102 end at 126, inside the 136-pixel panel.
    /// </summary>
    void BuildR2(){int y=0;r2.Controls.Add(L("HTTPS endpoint",y));endpoint.Location=new System.Drawing.Point(155,y);endpoint.Size=new System.Drawing.Size(365,24);r2.Controls.Add(endpoint);y+=34;r2.Controls.Add(L("Bucket",y));bucket.Location=new System.Drawing.Point(155,y);bucket.Size=new System.Drawing.Size(365,24);r2.Controls.Add(bucket);y+=34;r2.Controls.Add(L("Access Key ID",y));accessKey.Location=new System.Drawing.Point(155,y);accessKey.Size=new System.Drawing.Size(365,24);r2.Controls.Add(accessKey);y+=34;r2.Controls.Add(L("Folder prefix",y));prefix.Location=new System.Drawing.Point(155,y);prefix.Size=new System.Drawing.Size(365,24);r2.Controls.Add(prefix);}
    /// <summary>
    /// The label is offset 4 pixels down so its text lines up with the 24-pixel inputs beside it.
    /// </summary>
    Label L(string text,int y){return new Label{Text=UiLanguage.Text(text),Location=new System.Drawing.Point(20,y+4),Size=new System.Drawing.Size(130,22),ForeColor=System.Drawing.Color.FromArgb(51,65,85)};}
    TextBox T(TextBox box,int y){box.Location=new System.Drawing.Point(155,y);box.Size=new System.Drawing.Size(365,24);Controls.Add(box);return box;}
    /// <summary>
    /// DropDownList limits each combo to the listed values.
    /// </summary>
    ComboBox C(ComboBox box,int y,string[] values){box.DropDownStyle=ComboBoxStyle.DropDownList;box.Items.AddRange(values);box.Location=new System.Drawing.Point(155,y);box.Size=new System.Drawing.Size(180,24);Controls.Add(box);return box;}
  }
  internal sealed class PasswordDialog : KeyPasswordDialog {
    /// <summary>
    /// Passes confirm straight to KeyPasswordDialog and adds no behavior of its own.
    /// </summary>
    public PasswordDialog(bool confirm) : base(confirm) { }
  }
}
