/*
 * A Windows Forms setup window that edits the bridge's connection settings, issues phone pairing
 * codes, lists and revokes paired devices, and controls a Windows service. Every configuration
 * action goes through Call, which runs the helper executable beside this program with "--ui",
 * writes one JSON request line to it and reads one JSON reply. Button handlers run inside Action,
 * which uses the shared busy flag to allow one operation at a time and disables every control in
 * actions meanwhile. A one-second timer refreshes the service status and counts down the pairing
 * code held in expires.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace IrisViewBridge {
 internal sealed class SetupForm:Form {
  /// <summary>
  /// Directory of the running assembly; the helper executable and the notices file are resolved
  /// against it, and the helper runs with it as working directory.
  /// </summary>
  private static readonly string Root=AppDomain.CurrentDomain.BaseDirectory;
  private readonly TextBox bridgeName=new TextBox(),server=new TextBox(),user=new TextBox(),password=new TextBox();
  private readonly Label serviceStatus=new Label(),message=new Label(),code=new Label(),pairingInfo=new Label(),health=new Label();
  private readonly PictureBox qr=new PictureBox();
  private readonly TabControl tabs=new TabControl();
  private readonly ListView devices=new ListView();
  /// <summary>
  /// Text boxes registered by Field, buttons made by Button, and the notices button; Action
  /// disables all of them while work runs so a second request cannot start.
  /// </summary>
  private readonly List<Control> actions=new List<Control>();
  private readonly System.Windows.Forms.Timer timer=new System.Windows.Forms.Timer();
  /// <summary>
  /// UTC expiry of the shown pairing code; DateTime.MinValue means no code is shown, and
  /// UpdateExpiry returns early on it.
  /// </summary>
  private DateTime expires;
  /// <summary>
  /// True while Action runs; it blocks new actions and closing the form, and stops UpdateExpiry
  /// from overwriting the "Working…" text.
  /// </summary>
  private bool busy;
  /// <summary>
  /// Lays out three rows: an 80 px header, the tabs filling the rest, and a 64 px message line.
  /// With preview true the timer never starts and Shown fills in fixture values without calling the
  /// helper.
  /// </summary>
  public SetupForm(bool preview=false){Text="IrisView Bridge";Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);Font=new Font("Segoe UI",10F);AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(720,740);MinimumSize=new Size(620,640);StartPosition=FormStartPosition.CenterScreen;var shell=new TableLayoutPanel{Dock=DockStyle.Fill,Padding=new Padding(20),ColumnCount=1,RowCount=3};
   shell.RowStyles.Add(new RowStyle(SizeType.Absolute,80));shell.RowStyles.Add(new RowStyle(SizeType.Percent,100));shell.RowStyles.Add(new RowStyle(SizeType.Absolute,64));
   var header=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=2};header.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute,64));header.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));
   header.Controls.Add(new PictureBox{Image=Icon.ToBitmap(),SizeMode=PictureBoxSizeMode.Zoom,Size=new Size(48,48),Anchor=AnchorStyles.Left},0,0);
   var titles=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false};
   titles.Controls.Add(new Label{Text="IrisView Bridge",AutoSize=true,Font=new Font(Font,FontStyle.Bold),Margin=new Padding(0,6,0,6)});serviceStatus.AutoSize=true;titles.Controls.Add(serviceStatus);
   header.Controls.Add(titles,1,0);shell.Controls.Add(header,0,0);
   tabs.Dock=DockStyle.Fill;shell.Controls.Add(tabs,0,1);
   message.Dock=DockStyle.Fill;message.Padding=new Padding(0,12,0,0);message.Text="Loading saved configuration…";shell.Controls.Add(message,0,2);Controls.Add(shell);
   // Tabs are built in this order, so Pair phones is index 1, which the save handler selects.
   BuildConnection();BuildPairing();BuildDevices();BuildService();timer.Interval=1000;timer.Tick+=delegate{UpdateService();UpdateExpiry();};if(!preview)timer.Start();
   Shown+=async delegate{
    if(preview){bridgeName.Text="Demo Blue Iris PC";server.Text="http://127.0.0.1:81";user.Text="bridge";serviceStatus.Text="Windows service: Running (demo)";message.Text="Preview with fixture data — no server connection.";return;}
    await Action(async delegate{
     // Missing keys come back as empty strings through Value, so a fresh install shows blank
     // fields.
     var data=await Call("load",null);bridgeName.Text=Value(data,"name");server.Text=Value(data,"biUrl");user.Text=Value(data,"username");
     // The cast expects "configured", when present, to hold a JSON boolean.
     message.Text=data.ContainsKey("configured")&&(bool)data["configured"]?"Configuration loaded. Existing pairings are preserved.":"Enter the local Blue Iris connection, then save and connect.";
    });
   };
   FormClosing+=delegate(object sender,FormClosingEventArgs e){
    // Cancelling here keeps the form alive while an awaited operation may still write to its
    // controls.
    if(busy){e.Cancel=true;message.Text="Please wait for the current operation to finish.";}
   };
  }
  /// <summary>
  /// Each tab holds an auto-scrolling panel wrapping a one-column, top-docked, auto-sized table;
  /// Add appends rows to the returned table, whose parent's parent is the TabPage.
  /// </summary>
  private TableLayoutPanel Page(string title){
   var page=new TabPage(title){Padding=new Padding(16),UseVisualStyleBackColor=true};
   var scroller=new Panel{Dock=DockStyle.Fill,AutoScroll=true};
   var panel=new TableLayoutPanel{Dock=DockStyle.Top,AutoSize=true,ColumnCount=1};
   panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));scroller.Controls.Add(panel);page.Controls.Add(scroller);tabs.TabPages.Add(page);return panel;
  }
  /// <summary>
  /// RowCount is post-incremented, so controls stack top to bottom in call order, each with 12 px
  /// below it.
  /// </summary>
  private void Add(TableLayoutPanel panel,Control control){int row=panel.RowCount++;panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));control.Margin=new Padding(0,0,0,12);control.Dock=DockStyle.Top;panel.Controls.Add(control,0,row);}
  /// <summary>
  /// The password box accepts up to 8192 characters and the others 2048; the box joins actions so
  /// it is locked during work.
  /// </summary>
  private void Field(TableLayoutPanel panel,string label,TextBox box){var holder=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Top,ColumnCount=1};holder.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));holder.Controls.Add(new Label{Text=label,AutoSize=true,Margin=new Padding(0,0,0,4)});box.Dock=DockStyle.Top;box.MaxLength=box==password?8192:2048;holder.Controls.Add(box);actions.Add(box);Add(panel,holder);}
  /// <summary>
  /// Clicks go through Action, so an exception becomes the message text and a warning dialog rather
  /// than escaping the handler.
  /// </summary>
  private Button Button(string title,Func<Task> action){
   var button=new Button{Text=title,AutoSize=true,Padding=new Padding(10,4,10,4),UseVisualStyleBackColor=true};
   button.Click+=async delegate{await Action(action);};
   actions.Add(button);return button;
  }
  private void BuildConnection(){
   var page=Page("Connection");Field(page,"Bridge name",bridgeName);Field(page,"Blue Iris web server on this PC",server);
   Field(page,"Blue Iris username",user);password.UseSystemPasswordChar=true;Field(page,"Password — leave blank to keep the saved password",password);
   Add(page,new Label{AutoSize=true,MaximumSize=new Size(600,0),Text="Connecting shares camera names and event metadata with the relay. Video and Blue Iris credentials stay on your devices. No per-camera alert actions or inbound ports are needed."});
   // Saves, clears the password box so a later blank save keeps the stored password, restarts the
   // service, then switches to the pairing tab and requests a member code. A failed save stops
   // before the restart, and a failed restart is replaced by a specific SetupError. The button is
   // added to page.Parent.Parent, the TabPage, so it docks below the scrolling area.
   var save=Button("Save and connect",async delegate{
    await Call("save",new Dictionary<string,object>{{"name",bridgeName.Text},{"biUrl",server.Text},{"username",user.Text},{"password",password.Text}});
    password.Clear();
    try{await ChangeService("restart");}catch{throw new SetupError("Configuration saved, but the service could not start. Repair the installation or check the Service tab.");}
    tabs.SelectedIndex=1;await Pair("member");
   });save.Dock=DockStyle.Bottom;save.Height=42;page.Parent.Parent.Controls.Add(save);
  }
  private void BuildPairing(){
   var page=Page("Pair phones");
   Add(page,Button("Pair another phone",async delegate{await Pair("member");}));
   Add(page,Button("Authorize administrator phone",async delegate{await Pair("admin");}));
   pairingInfo.AutoSize=true;pairingInfo.MaximumSize=new Size(590,0);pairingInfo.Text="Generate a single-use code, then scan it from IrisView’s Notifications settings.";Add(page,pairingInfo);
   code.AutoSize=true;code.Font=new Font("Consolas",22F,FontStyle.Bold);Add(page,code);
   qr.Size=new Size(260,260);qr.SizeMode=PictureBoxSizeMode.Zoom;Add(page,qr);
   // Nothing is copied when no code is shown; a completed task is returned because Button takes a
   // Func<Task>.
   Add(page,Button("Copy pairing code",delegate{if(!string.IsNullOrEmpty(code.Text))Clipboard.SetText(code.Text);return Task.FromResult(0);}));
  }
  private void BuildDevices(){
   var page=Page("Paired devices");
   Add(page,Button("Refresh devices",async delegate{await LoadDevices();}));
   devices.View=View.Details;devices.FullRowSelect=true;devices.MultiSelect=false;devices.Height=290;
   devices.Columns.Add("Device",360);devices.Columns.Add("ID",150);Add(page,devices);
   Add(page,Button("Revoke selected device",async delegate{
    // Acts only when exactly one row is selected; MultiSelect is off, so this skips the empty
    // case.
    if(devices.SelectedItems.Count!=1)return;var item=devices.SelectedItems[0];
    if(MessageBox.Show(this,"Stop notification access for "+item.Text+"? This does not change its Blue Iris account.","Revoke device",MessageBoxButtons.YesNo,MessageBoxIcon.Warning)!=DialogResult.Yes)return;
    // Revokes by the full id kept in Tag, not the shortened ID column, then reloads the list.
    await Call("revoke",new Dictionary<string,object>{{"id",(string)item.Tag}});await LoadDevices();message.Text="Device access revoked.";
   }));
  }
  private void BuildService(){
   var page=Page("Service");Add(page,new Label{AutoSize=true,MaximumSize=new Size(590,0),Text="The IrisView Bridge Windows service starts automatically before sign-in. Closing this window does not stop notifications."});
   var row=new FlowLayoutPanel{AutoSize=true};
   // Each lambda captures its own selected value; the title upper-cases the first letter, so
   // "restart" becomes "Restart".
   foreach(string selected in new[]{"start","stop","restart"})row.Controls.Add(Button(char.ToUpper(selected[0])+selected.Substring(1),async delegate{await ChangeService(selected);message.Text="Service command completed.";}));
   Add(page,row);Add(page,Button("Refresh connection status",async delegate{
    // A null ageSeconds shows "Not available"; a value of 12 shows "Last update: 12 seconds ago".
    // A reply without that key makes the indexer throw, and Action reports it.
    var data=await Call("health",null);health.Text="Blue Iris: "+Value(data,"blueIris")+"\r\nRelay: "+Value(data,"relay")+"\r\nLast update: "+(data["ageSeconds"]==null?"Not available":Value(data,"ageSeconds")+" seconds ago");
   }));
   health.AutoSize=true;Add(page,health);Add(page,new Label{AutoSize=true,Text="IrisView Bridge 0.12.2 · Contoso Labs\r\nIndependent client for Blue Iris"});
   var notices=new Button{Text="Open third-party notices",AutoSize=true,Padding=new Padding(10,4,10,4),UseVisualStyleBackColor=true};
   // The dialog is modal and disposed when closed; the button sits in actions, so it is disabled
   // while busy.
   notices.Click+=delegate{using(var dialog=new NoticesForm(Path.Combine(Root,"NOTICES")))dialog.ShowDialog(this);};
   actions.Add(notices);Add(page,notices);
  }
  /// <summary>
  /// The previous code and image are cleared first, so a failed request leaves nothing shown.
  /// expiresAt is Unix seconds: 600 gives ten minutes past the epoch.
  /// </summary>
  private async Task Pair(string role){
   ClearPair();var data=await Call("pair",new Dictionary<string,object>{{"role",role}});
   expires=new DateTime(1970,1,1,0,0,0,DateTimeKind.Utc).AddSeconds(Convert.ToInt64(data["expiresAt"]));code.Text=Value(data,"code");
   // The decoded image is copied into a new Bitmap so the stream can be disposed, because an image
   // from Image.FromStream needs its stream kept open.
   using(var stream=new MemoryStream(Convert.FromBase64String(Value(data,"qr"))))using(var image=Image.FromStream(stream))qr.Image=new Bitmap(image);
   pairingInfo.Text=role=="admin"?"Administrator authorization: enter this code in the paired phone’s Notifications → Administrator access screen. A new phone can scan this QR to pair as administrator.":"In IrisView, open Notifications → Scan Bridge QR. This code works once and expires in ten minutes.";UpdateExpiry();
  }
  private async Task LoadDevices(){
   var data=await Call("devices",null);devices.Items.Clear();
   // The ID column shows at most the first 8 characters, so a 12-character id shows only its first
   // 8 while Tag keeps all 12.
   foreach(Dictionary<string,object> item in (object[])data["devices"]){string id=Value(item,"id");var row=new ListViewItem(Value(item,"name"));row.SubItems.Add(id.Length>8?id.Substring(0,8):id);row.Tag=id;devices.Items.Add(row);}
   message.Text=devices.Items.Count+" paired device(s).";
  }
  /// <summary>
  /// Disposes the old bitmap before dropping it, and resets expires to the sentinel, which stops
  /// the countdown.
  /// </summary>
  private void ClearPair(){code.Text="";if(qr.Image!=null){qr.Image.Dispose();qr.Image=null;}expires=DateTime.MinValue;}
  /// <summary>
  /// Called on each tick and after Pair. With 9 minutes 5 seconds left the text reads "09:05"; once
  /// the time passes, the code and image are cleared.
  /// </summary>
  private void UpdateExpiry(){
   if(expires==DateTime.MinValue)return;
   if(DateTime.UtcNow>=expires){ClearPair();message.Text="Pairing code expired. Generate a new code.";}
   else if(!busy)message.Text="Pairing code expires in "+(expires-DateTime.UtcNow).ToString(@"mm\:ss")+". Share only with a trusted phone.";
  }
  /// <summary>
  /// Any exception, including a service that does not exist, shows the not-installed text.
  /// </summary>
  private void UpdateService(){try{using(var controller=new System.ServiceProcess.ServiceController("IrisViewBridge"))serviceStatus.Text="Windows service: "+controller.Status;}catch{serviceStatus.Text="Windows service: Not installed — run the installer";}}
  /// <summary>
  /// Runs on the thread pool so the waits do not freeze the window. Stop and restart send Stop
  /// unless already stopped or stopping, then wait up to 45 s; start and restart send Start only if
  /// stopped, then wait up to 30 s. WaitForStatus throws on timeout, which the caller reports.
  /// </summary>
  private static Task ChangeService(string action){
   return Task.Run(delegate(){using(var controller=new System.ServiceProcess.ServiceController("IrisViewBridge")){
    controller.Refresh();
    if((action=="stop"||action=="restart")&&controller.Status!=System.ServiceProcess.ServiceControllerStatus.Stopped){if(controller.Status!=System.ServiceProcess.ServiceControllerStatus.StopPending)controller.Stop();
     controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Stopped,TimeSpan.FromSeconds(45));}
    if(action!="stop"){controller.Refresh();if(controller.Status==System.ServiceProcess.ServiceControllerStatus.Stopped)controller.Start();
     controller.WaitForStatus(System.ServiceProcess.ServiceControllerStatus.Running,TimeSpan.FromSeconds(30));}
   }});
  }
  /// <summary>
  /// A call while busy returns silently; the finally block re-enables controls and refreshes
  /// service status even after a failure. Only SetupError messages reach the user verbatim.
  /// </summary>
  private async Task Action(Func<Task> work){
   if(busy)return;busy=true;UseWaitCursor=true;foreach(var control in actions)control.Enabled=false;message.Text="Working…";
   try{await work();}catch(Exception e){message.Text=e is SetupError?e.Message:"Could not complete the operation. Check the service and connection, then try again.";MessageBox.Show(this,message.Text,"IrisView Bridge",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
   finally{busy=false;UseWaitCursor=false;foreach(var control in actions)control.Enabled=true;UpdateService();}
  }
  /// <summary>
  /// The helper must reply with an object whose "ok" is true and whose "data" holds the result;
  /// otherwise its "error" text is raised as a SetupError.
  /// </summary>
  private static Task<Dictionary<string,object>> Call(string action,Dictionary<string,object> values){
   return Task.Run(delegate(){
    // Replies longer than 1048576 characters make deserialization throw.
    var serializer=new JavaScriptSerializer{MaxJsonLength=1048576};
    using(var child=new Process()){
     child.StartInfo=new ProcessStartInfo(Path.Combine(Root,"IrisViewBridge.exe"),"--ui"){UseShellExecute=false,CreateNoWindow=true,RedirectStandardInput=true,RedirectStandardOutput=true,RedirectStandardError=true,StandardOutputEncoding=Encoding.UTF8,WorkingDirectory=Root};
     if(!child.Start())throw new SetupError("The setup helper could not start. Repair the installation.");
     // Both output streams start draining before input is written, so a helper that writes a lot
     // cannot block on a full pipe while this side is still writing.
     var output=child.StandardOutput.ReadToEndAsync();var error=child.StandardError.ReadToEndAsync();
     // A pairing request serializes as {"action":"pair","values":{"role":"member"}} plus a
     // newline; a null values becomes an empty object.
     var request=serializer.Serialize(new{action=action,values=values??new Dictionary<string,object>()})+"\n";
     // Closing standard input signals the end of the request to the helper.
     var bytes=Encoding.UTF8.GetBytes(request);child.StandardInput.BaseStream.Write(bytes,0,bytes.Length);child.StandardInput.BaseStream.Flush();child.StandardInput.Close();
     // Waits up to 180000 ms, three minutes, then kills the helper; the message warns that the
     // work may still have been done.
     if(!child.WaitForExit(180000)){child.Kill();throw new SetupError("Setup timed out. The request may have completed; check status before retrying.");}
     var response=serializer.DeserializeObject(output.Result) as Dictionary<string,object>;
     if(response==null||!(bool)response["ok"])throw new SetupError(response==null?"The helper returned an invalid response.":Value(response,"error"));
     return (Dictionary<string,object>)response["data"];
    }
   });
  }
  /// <summary>
  /// A missing key and a null value both give an empty string.
  /// </summary>
  private static string Value(Dictionary<string,object> item,string key){return item.ContainsKey(key)?Convert.ToString(item[key]):"";}
  /// <summary>
  /// The timer is stopped first so no tick touches disposed controls, and ClearPair releases the QR
  /// bitmap.
  /// </summary>
  protected override void Dispose(bool disposing){if(disposing){timer.Stop();timer.Dispose();ClearPair();}base.Dispose(disposing);}
 }
}
