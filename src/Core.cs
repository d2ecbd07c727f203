/*
 * Provides a dialog for remapping gamepad buttons and axes for each player and preset, the binding
 * model behind it, and INI storage for these and other settings. PadEditor edits a deep copy of a
 * PadProfiles, which holds 2 players × 8 presets of PadLayout. It rebuilds its rows on each player
 * or preset change and writes each choice through PadLayout.Assign, which keeps every physical
 * input bound at most once. Settings.Read loads video and control values, with PadProfiles.Load
 * checking each layout through PadLayout.Read. Settings.Save writes all keys to a temporary copy
 * and replaces the INI only after every write succeeds.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

internal sealed class PadEditor : Form {
  static readonly Color Night=Color.FromArgb(17,24,34),Panel=Color.FromArgb(29,40,54),Ink=Color.WhiteSmoke,Gold=Color.FromArgb(255,193,68);
  /// <summary>
  /// Indexed by physical button id 0–15. Id 9 (Start) is left out of button pickers in Row, and
  /// PadLayout.Read keeps it fixed.
  /// </summary>
  static readonly string[] Buttons={"Y / Triangle","B / Circle","A / Cross","X / Square","LT / L2","RT / R2","LB / L1","RB / R1","Back / Select","Start","Right stick click","Left stick click","D-pad up","D-pad right","D-pad down","D-pad left"};
  static readonly string[] Axes={"Left stick X","Left stick Y","Right stick X","Right stick Y"};
  /// <summary>
  /// Loaded once, when the type is first used. Render reads each row by position as button ids:
  /// p[0] brake, p[1] throttle, p[2] boost, and so on.
  /// </summary>
  static readonly int[][] Presets=PadProfiles.ReadPresetRows();
  public readonly PadProfiles Draft;
  /// <summary>
  /// viewed remembers the preset last shown for each player, so switching players restores it.
  /// updating is set while code changes combo boxes, so their change handlers return early.
  /// </summary>
  readonly int[] viewed;bool updating;
  readonly TableLayoutPanel groups=new TableLayoutPanel();
  /// <summary>
  /// One closure per visible row, copying the current map value into its combo box. Sync runs them
  /// all.
  /// </summary>
  readonly List<Action> refresh=new List<Action>();
  readonly Label status=new Label();
  readonly ComboBox players=List("Player"),presets=List("Preset to edit");
  int Player{get{return players.SelectedIndex;}}
  int Preset{get{return presets.SelectedIndex;}}
  static ComboBox List(string name){return new ComboBox{AccessibleName=name,DropDownStyle=ComboBoxStyle.DropDownList,FlatStyle=FlatStyle.Flat,BackColor=Night,ForeColor=Ink,Width=160};}
  static Label TextLabel(string text,float size,Color color,bool bold=false){return new Label{Text=text,AutoSize=true,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),ForeColor=color,Anchor=AnchorStyles.Left,Margin=new Padding(2,4,2,5)};}
  static Button MakeButton(string text,Action action){var b=new Button{Text=text,AutoSize=true,FlatStyle=FlatStyle.Flat,Padding=new Padding(9,3,9,3),BackColor=Panel,ForeColor=Ink};b.FlatAppearance.BorderColor=Color.SlateGray;b.Click+=delegate{action();};return b;}
  public PadEditor(PadProfiles original,int p1,int p2){
    // Edits touch only Draft, so original is unchanged whether the dialog ends with OK or Cancel.
    Draft=original.Copy();viewed=new[]{p1,p2};Text="Controller bindings";Font=new Font("Segoe UI",10);ForeColor=Ink;BackColor=Night;Padding=new Padding(18);
    FormBorderStyle=FormBorderStyle.None;StartPosition=FormStartPosition.CenterParent;AutoScaleMode=AutoScaleMode.Dpi;ClientSize=new Size(808,545);
    var root=new TableLayoutPanel{Dock=DockStyle.Fill,ColumnCount=1,RowCount=7};root.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));for(var i=0;i<7;i++)root.RowStyles.Add(i==4?new RowStyle(SizeType.Percent,100):new RowStyle(SizeType.AutoSize));Controls.Add(root);
    root.Controls.Add(TextLabel("RACE CONTROLS",9,Gold,true),0,0);root.Controls.Add(TextLabel(Text,23,Ink,true),0,1);root.Controls.Add(TextLabel("Choose the physical inputs for each race action. In-game prompts show the original layout.",10,Ink),0,2);
    var select=new FlowLayoutPanel{AutoSize=true,Dock=DockStyle.Top,Margin=new Padding(0,4,0,12)};players.Items.AddRange(new object[]{"Player 1","Player 2"});players.SelectedIndex=0;
    // Set before the change handler is attached, so no render happens here. The single initial
    // Render runs at the end of the constructor.
    for(var i=0;i<8;i++)presets.Items.Add((i<4?"Standard ":"Twin engine ")+(i%4+1));presets.SelectedIndex=p1;
    select.Controls.Add(players);select.Controls.Add(TextLabel("Preset to edit",10,Ink));select.Controls.Add(presets);root.Controls.Add(select,0,3);
    groups.Dock=DockStyle.Fill;groups.ColumnCount=2;groups.RowCount=1;for(var i=0;i<2;i++)groups.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,50));root.Controls.Add(groups,0,4);
    status.Dock=DockStyle.Fill;status.TextAlign=ContentAlignment.MiddleLeft;status.Height=36;status.AccessibleRole=AccessibleRole.StatusBar;root.Controls.Add(status,0,5);
    var buttons=new TableLayoutPanel{AutoSize=true,Dock=DockStyle.Fill,ColumnCount=4};buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));buttons.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
    // This replaces the PadLayout object, while existing rows still hold the old arrays. Render
    // must rebuild them so later edits reach the new layout.
    buttons.Controls.Add(MakeButton("Restore preset defaults",delegate{Draft.Items[Player,Preset]=new PadLayout();Render();}),0,0);
    var cancel=MakeButton("Cancel",delegate{DialogResult=DialogResult.Cancel;});CancelButton=cancel;buttons.Controls.Add(cancel,2,0);
    var use=MakeButton("Use bindings",delegate{DialogResult=DialogResult.OK;});use.BackColor=Gold;use.ForeColor=Night;buttons.Controls.Add(use,3,0);root.Controls.Add(buttons,0,6);
    // With updating set, the preset handler does not overwrite viewed and does not render a second
    // time.
    players.SelectedIndexChanged+=delegate{updating=true;presets.SelectedIndex=viewed[Player];updating=false;Render();};
    presets.SelectedIndexChanged+=delegate{if(!updating){viewed[Player]=Preset;Render();}};Render();
  }
  TableLayoutPanel Card(string title,int side){
    // The side index picks the grid column, and the inner margin leaves a gap between the two
    // cards.
    var card=new TableLayoutPanel{AutoScroll=true,Dock=DockStyle.Fill,ColumnCount=2,Padding=new Padding(11),BackColor=Panel,Margin=new Padding(side==0?0:5,0,side==0?5:0,0)};
    card.ColumnStyles.Add(new ColumnStyle(SizeType.Percent,100));card.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));var heading=TextLabel(title,12,Gold,true);card.Controls.Add(heading,0,0);
    card.SetColumnSpan(heading,2);card.RowCount=1;card.RowStyles.Add(new RowStyle(SizeType.AutoSize));groups.Controls.Add(card,side,0);return card;
  }
  void Row(TableLayoutPanel card,string action,int target,bool axis=false){
    var map=axis?Draft.Items[Player,Preset].Axes:Draft.Items[Player,Preset].Buttons;var names=axis?Axes:Buttons;
    // Combo item 0 is "Unbound" and item k+1 maps to ids[k]. For buttons, 9 is skipped, so item 10
    // is ids[9] = 10, "Right stick click".
    var ids=Enumerable.Range(0,names.Length).Where(i=>axis||i!=9).ToList();var field=List(action);field.Items.Add("Unbound");foreach(var id in ids)field.Items.Add(names[id]);
    int r=card.RowCount++;card.RowStyles.Add(new RowStyle(SizeType.AutoSize));card.Controls.Add(TextLabel(action,10,Ink),0,r);card.Controls.Add(field,1,r);
    // An unbound value (-1) gives IndexOf -1, which becomes item 0. Gold text marks a row whose
    // input differs from its default id.
    refresh.Add(()=>{field.SelectedIndex=ids.IndexOf(map[target])+1;field.ForeColor=map[target]==target?Ink:Gold;});
    field.SelectedIndexChanged+=delegate{
      // Assign may also change the row that held the chosen input, so Sync refreshes every row,
      // not just this one.
      if(updating)return;int source=field.SelectedIndex==0?-1:ids[field.SelectedIndex-1];int old=PadLayout.Assign(map,target,source);Sync();
      // Assign returns where the source input was. Any position other than this row means two
      // bindings were exchanged.
      status.Text=old>=0&&old!=target?"Assignments swapped. Each physical input has one job in this preset.":"Binding updated for "+players.Text+" · "+presets.Text+".";
    };
  }
  /// <summary>
  /// Setting SelectedIndex fires SelectedIndexChanged, and updating stops that from feeding back
  /// into Assign.
  /// </summary>
  void Sync(){updating=true;foreach(var a in refresh)a();updating=false;}
  void Render(){
    // Dispose removes each control from groups, so the loop ends. The old refresh closures point
    // at disposed combos and are dropped.
    refresh.Clear();while(groups.Controls.Count>0)groups.Controls[0].Dispose();
    var drive=Card("Driving",0);var actions=Card("Race actions",1);var p=Presets[Preset];
    // Presets 0–3 use buttons for throttle and brake plus two axes. Presets 4–7 drive with axes 1
    // and 3 instead.
    if(Preset<4){Row(drive,"Throttle",p[1]);Row(drive,"Brake",p[0]);Row(drive,"Steering",0,true);Row(drive,"Pitch",1,true);}
    else{Row(drive,"Left engine",1,true);Row(drive,"Right engine",3,true);}
    // Zero-G lean is shown only for player 1 on preset 0.
    if(Preset==0&&Player==0)Row(drive,"Zero-G lean",2,true);Row(drive,"D-pad left",15);Row(drive,"D-pad right",13);
    Row(actions,"Boost",p[2]);Row(actions,"Repair",p[3]);Row(actions,"Powerslide",p[9]);
    // These four rows are offered only for player 1.
    if(Player==0){Row(actions,"Cycle camera",p[5]);Row(actions,"Look left",p[6]);Row(actions,"Look right",p[8]);Row(actions,"Reset pod",p[7]);}
    // A final percent row absorbs spare height so the binding rows stay at the top of each card.
    foreach(var card in new[]{drive,actions}){card.RowCount++;card.RowStyles.Add(new RowStyle(SizeType.Percent,100));}Sync();
    status.Text="Start pauses the race. Menu navigation uses the original controls.";
  }
}
internal sealed class PadLayout{
  public readonly int[] Buttons=Enumerable.Range(0,16).ToArray(),Axes={0,1,2,3};
  /// <summary>
  /// Binds source to target and gives target's previous input to the slot that held source,
  /// returning that slot or -1. Example: map {0,1,2}, target 0, source 2 gives old = 2 and map
  /// {2,1,0}. With source -1, nothing is swapped and target becomes unbound.
  /// </summary>
  public static int Assign(int[] map,int target,int source){
    int old=source<0?-1:Array.IndexOf(map,source);if(old>=0)map[old]=map[target];map[target]=source;return old;
  }
  public static bool Read(string text,int[] map){
    // A missing or empty value keeps the defaults and counts as valid. A wrong count of entries
    // rejects the whole value.
    if(string.IsNullOrEmpty(text))return true;var parts=text.Split(',');if(parts.Length!=map.Length)return false;
    var next=new int[map.Length];var used=new bool[map.Length];
    // Each entry must be -1 or a valid id, no id may appear twice, and in a 16-button map id 9
    // must sit at position 9 and nowhere else.
    for(var i=0;i<map.Length;i++){int v;if(!int.TryParse(parts[i],out v)||v<-1||v>=map.Length||map.Length==16&&(v==9)!=(i==9)||v>=0&&used[v])return false;next[i]=v;if(v>=0)used[v]=true;}
    // The map is written only after every entry passes, so a rejected value leaves it untouched.
    next.CopyTo(map,0);return true;
  }
  /// <summary>
  /// Returns null when the map is still the identity. WritePrivateProfileString deletes a key given
  /// null, so default layouts leave no entry.
  /// </summary>
  public static string Encode(int[] map){return map.Where((v,i)=>v!=i).Any()?string.Join(",",map):null;}
}
internal sealed class PadProfiles{
  public readonly PadLayout[,] Items=new PadLayout[2,8];
  public PadProfiles(){for(var p=0;p<2;p++)for(var i=0;i<8;i++)Items[p,i]=new PadLayout();}
  /// <summary>
  /// Player 0, preset 2 gives "Controller1Preset3".
  /// </summary>
  static string Section(int player,int preset){return "Controller"+(player+1)+"Preset"+(preset+1);}
  public PadProfiles Copy(){
    var p=new PadProfiles();
    // Copies array contents into fresh layouts, so the copy shares no arrays with this instance.
    for(var player=0;player<2;player++)for(var i=0;i<8;i++){Items[player,i].Buttons.CopyTo(p.Items[player,i].Buttons,0);Items[player,i].Axes.CopyTo(p.Items[player,i].Axes,0);}
    return p;
  }
  public void Load(Func<string,string,string> read){
    for(var player=0;player<2;player++)for(var preset=0;preset<8;preset++){
      var section=Section(player,preset);var candidate=new PadLayout();
      // Both keys must validate. Otherwise the layout already stored for that slot stays in place.
      if(PadLayout.Read(read(section,"Buttons"),candidate.Buttons)&&PadLayout.Read(read(section,"Axes"),candidate.Axes))Items[player,preset]=candidate;
    }
  }
  public void Write(Action<string,string,string> write){
    for(var player=0;player<2;player++)for(var preset=0;preset<8;preset++){
      var section=Section(player,preset);write(section,"Buttons",PadLayout.Encode(Items[player,preset].Buttons));write(section,"Axes",PadLayout.Encode(Items[player,preset].Axes));
    }
  }
  public static int[][] ReadPresetRows(){
    using(var reader=new StreamReader(typeof(PadProfiles).Assembly.GetManifestResourceStream("pad-presets"))){
      var rows=reader.ReadToEnd().Split(new[]{'\r','\n'},StringSplitOptions.RemoveEmptyEntries);
      // Each line may be wrapped in braces and end with a comma, as in "{1,2,3},". A non-numeric
      // entry makes int.Parse throw.
      return rows.Select(row=>row.Trim().TrimEnd(',').Trim('{','}').Split(',').Select(int.Parse).ToArray()).ToArray();
    }
  }
}
internal sealed class Settings {
  /// <summary>
  /// -1 is also the lowest value Read accepts for the preset keys.
  /// </summary>
  public int Width=1280,Height=896,P1=-1,P2=-1;
  public bool Maximized=true,Widescreen=true,Fxaa=true;
  public string Device="Auto";
  public KeyboardLayout Keyboard=new KeyboardLayout();
  public PadProfiles Controllers=new PadProfiles();
  static string Get(string file,string section,string key,string fallback) {
    var value=new System.Text.StringBuilder(256);
    // The buffer holds 256 characters, so longer values come back truncated.
    GetPrivateProfileString(section,key,fallback,value,value.Capacity,file);
    return value.ToString();
  }
  static int Num(string file,string section,string key,int fallback,int min,int max) {
    // An empty, non-numeric or out-of-range value gives the fallback. For example,
    // WindowWidth=5000 exceeds 3840, so the result is 1280.
    int value;return int.TryParse(Get(file,section,key,""),out value)&&value>=min&&value<=max?value:fallback;
  }
  [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode)]
  static extern int GetPrivateProfileString(string section,string key,string fallback,System.Text.StringBuilder result,int count,string file);
  [System.Runtime.InteropServices.DllImport("kernel32.dll",CharSet=System.Runtime.InteropServices.CharSet.Unicode,SetLastError=true)]
  static extern bool WritePrivateProfileString(string section,string key,string value,string file);
  static string Ini(string dir){return Path.Combine(dir,"RacerRevengePC.ini");}
  public static Settings Read(string dir) {
    var f=Ini(dir);var s=new Settings();
    s.Width=Num(f,"Video","WindowWidth",1280,640,3840);s.Height=Num(f,"Video","WindowHeight",896,448,2160);
    s.Maximized=Num(f,"Video","Maximized",1,0,1)==1;s.Widescreen=Num(f,"Video","Widescreen",1,0,1)==1;
    s.Fxaa=Num(f,"Video","FXAA",1,0,1)==1;s.P1=Num(f,"Controls","Player1Preset",-1,-1,7);s.P2=Num(f,"Controls","Player2Preset",-1,-1,7);
    // Matching is case-insensitive, and any other text leaves Device at "Auto".
    var device=Get(f,"Controls","Device","Auto");if(device.Equals("keyboard",StringComparison.OrdinalIgnoreCase))s.Device="Keyboard";if(device.Equals("controller",StringComparison.OrdinalIgnoreCase))s.Device="Controller";
    s.Keyboard.Load((sec,key)=>Get(f,sec,key,""));
    s.Controllers.Load((sec,key)=>Get(f,sec,key,""));
    return s;
  }
  public void Save(string dir) {
    // The temporary file sits in the same directory as the target, which File.Replace and
    // File.Move use.
    var file=Ini(dir);var tmp=Path.Combine(dir,Guid.NewGuid().ToString("N")+".ini");
    try {
      // Starting from a copy keeps keys this method does not write, and sections it does not know,
      // in the saved file.
      if(File.Exists(file))File.Copy(file,tmp);
      Action<string,string,string> set=delegate(string sec,string key,string val) {
        // Throwing stops Save before the replace, so the existing INI stays as it was, and the
        // finally block removes the partial copy.
        if(!WritePrivateProfileString(sec,key,val,tmp))throw new IOException("Could not save "+key);
      };
      set("Video","WindowWidth",Width.ToString());set("Video","WindowHeight",Height.ToString());
      set("Video","Maximized",Maximized?"1":"0");set("Video","Widescreen",Widescreen?"1":"0");set("Video","FXAA",Fxaa?"1":"0");
      set("Controls","Device",Device);set("Controls","Player1Preset",P1.ToString());set("Controls","Player2Preset",P2.ToString());
      Keyboard.Write(set);Controllers.Write(set);
      // File.Replace swaps the new contents in over the existing INI. Move is used when there is
      // no existing file.
      if(File.Exists(file))File.Replace(tmp,file,null);else File.Move(tmp,file);
    } finally {if(File.Exists(tmp))File.Delete(tmp);}
  }
}
