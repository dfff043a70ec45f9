/*
 * Builds the main window of a Windows Forms app that shows one page at a time in a scrolling
 * content column, with a sidebar of page buttons, a header showing the account tier and a status
 * bar. ShowPage clears and rebuilds the content panel for the chosen tab, reading login state and
 * package grants from the shared Api instance, while Head and Card append controls to that panel
 * in order. Network actions run through Work, whose busy flag lets only one run at a time. A
 * one-minute timer and the packages page call LoadSlots to refresh the cached slot texts and
 * redraw that page.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
namespace SeldeVo
{
 class MainForm:Form
 {
  const string Website="https://elronia.example/";
  Api api=new Api();
  FlowLayoutPanel content,nav;
  /// <summary>
  /// tab holds the name of the page on screen, and LoadSlots and the timer compare it to "Pakete"
  /// before redrawing; busy stays true for the whole of one Work action.
  /// </summary>
  Label status,account;string tab="Home";bool busy;
  /// <summary>
  /// Maps a package name to the display text returned by Api.Slots; RenderPackages enables
  /// reservation only when an entry exists and does not start with "0 /".
  /// </summary>
  Dictionary<string,string> slots=new Dictionary<string,string>();
  System.Windows.Forms.Timer timer;
  public MainForm()
  {
   Text="elroNia | Gaming Optimization";Width=1160;Height=800;MinimumSize=new Size(850,650);
   StartPosition=FormStartPosition.CenterScreen;BackColor=Theme.Bg;ForeColor=Theme.White;
   Font=new Font("Segoe UI",10);
   var top=new Panel{Dock=DockStyle.Top,Height=76,BackColor=Theme.Panel,Padding=new Padding(24,12,20,8)};
   var title=Theme.Label("⚡ elroNia",23,Theme.Purple,true);title.Dock=DockStyle.Left;top.Controls.Add(title);
   account=Theme.Label("GAST  •  FREE",10,Theme.Muted,true);account.Dock=DockStyle.Right;top.Controls.Add(account);
   var sidebar=new Panel{Width=200,Dock=DockStyle.Left,BackColor=Theme.Panel,Padding=new Padding(20,20,12,12)};
   nav=Theme.Stack(true);nav.Dock=DockStyle.Top;sidebar.Controls.Add(nav);
   foreach(var page in new[]{"Home","Pakete","Tweaks","FPS Benchmark","Guide","Konto"})
   {
    var b=Theme.Button(page,()=>ShowPage(page),false);b.Width=155;b.AutoSize=false;b.Height=46;nav.Controls.Add(b);
   }
   nav.Controls.Add(Theme.Button("Website ↗",()=>Theme.Open(Website),false));
   nav.Controls.Add(Theme.Button("Onyx ↗",()=>Theme.Open("https://onyx-clips.de/invite/beta-community"),false));
   status=new Label{Text="Bereit  •  Beta",Dock=DockStyle.Bottom,Height=35,BackColor=Theme.Panel,ForeColor=Theme.Muted,Padding=new Padding(20,7,0,0),AutoEllipsis=true};
   var scroll=new Panel{Dock=DockStyle.Fill,AutoScroll=true,BackColor=Theme.Bg,Padding=new Padding(24,18,20,16)};
   content=Theme.Stack(true);content.Dock=DockStyle.Top;scroll.Controls.Add(content);
   Controls.Add(scroll);Controls.Add(sidebar);Controls.Add(status);Controls.Add(top);
   timer=new System.Windows.Forms.Timer{Interval=60000};
   // The tick skips while an action runs or another page is visible, so a refresh never rebuilds
   // the page under a running action.
   timer.Tick+=async(s,e)=>{ if(!busy && tab=="Pakete") await LoadSlots(); };
   timer.Start();FormClosed+=(s,e)=>timer.Dispose();
   ShowPage("Home");
  }
  void Say(string s){status.Text=s;}
  /// <summary>
  /// A call made while busy returns at once without running f, so a double click starts nothing
  /// twice. A failure is shown in the status bar and a message box instead of propagating, and the
  /// finally block clears busy and the wait cursor on every path.
  /// </summary>
  async Task Work(Func<Task> f)
  {
   if(busy)return;busy=true;UseWaitCursor=true;
   try{await f();}catch(Exception ex){Say(ex.Message);MessageBox.Show(ex.Message,"elroNia",MessageBoxButtons.OK,MessageBoxIcon.Information);}
   finally{busy=false;UseWaitCursor=false;}
  }
  void Head(string small,string title,string desc)
  {
   content.Controls.Add(Theme.Label(small.ToUpperInvariant(),10,Theme.Purple,true));
   content.Controls.Add(Theme.Label(title,28,Theme.White,true));
   content.Controls.Add(Theme.Label(desc,11,Theme.Muted));
  }
  /// <summary>
  /// Minimum and maximum size are both set to width, fixing the card's width while its height
  /// grows. The description is capped at width-42 so it wraps inside the 20+20 horizontal padding:
  /// 640 gives 598. The panel is returned so callers can append buttons.
  /// </summary>
  FlowLayoutPanel Card(string heading,string desc,int width=640)
  {
   var p=Theme.Stack(true);p.BackColor=Theme.Panel;p.Padding=new Padding(20,14,20,14);
   p.MinimumSize=new Size(width,0);p.MaximumSize=new Size(width,0);
   p.Controls.Add(Theme.Label(heading,17,Theme.Purple,true));
   var l=Theme.Label(desc,10,Theme.Muted);l.MaximumSize=new Size(width-42,0);p.Controls.Add(l);
   content.Controls.Add(p);return p;
  }
  // Cleared controls are disposed, so the handles of a replaced page are released.
  void ClearContent(){var old=content.Controls.Cast<Control>().ToArray();content.Controls.Clear();foreach(var c in old)c.Dispose();}
  void ShowPage(string page)
  {
   // tab is set before clearing so a LoadSlots started at the end already sees the new page;
   // layout stays suspended until every control of the page is added.
   tab=page;content.SuspendLayout();ClearContent();
   // Shows the highest matching tier: no token gives GAST, then ADMIN, ULTIMATE, PRO, BASIC, else
   // FREE, so a user holding both BASIC and PRO reads PRO.
   account.Text=(api.Token==null?"GAST":api.Admin?"ADMIN":api.Has("ULTIMATE")?"ULTIMATE":api.Has("PRO")?"PRO":api.Has("BASIC")?"BASIC":"FREE")+"  •  "+(api.Token==null?"FREE":"ONLINE");
   switch(page){
    case "Home":
     Head("Next level performance","UNLOCK YOUR PERFORMANCE.","Gaming- und Windows-Einstellungen optimieren. Keine Cheats. Keine FPS-Garantie.");
     var welcome=Card("⚡ Willkommen bei elroNia","Deine Pakete, Windows-Optimierungen, Gaming-Profile und Guide an einem Ort.",640);
     welcome.Controls.Add(Theme.Button("Pakete entdecken",()=>ShowPage("Pakete"),true));
     welcome.Controls.Add(Theme.Button("Mit Konto anmelden",()=>ShowPage("Konto")));
     Card("SICHER & REVERSIBEL","Keine Änderungen beim Start. Jede Option muss einzeln bestätigt werden. Ausgangswerte werden gesichert.",640);
     Card("FREE • BASIC • PRO • ULTIMATE","Premium-Funktionen benötigen eine freigegebene Beta-Anfrage. FREE bleibt unbegrenzt.",640);
     break;
    case "Konto":
     Head("Account","Dein elroNia-Konto","Verwende dasselbe Konto wie auf der Website. Die Anmeldung erfolgt direkt bei Supabase über HTTPS.");
     if(api.Token!=null)
     { var c=Card(api.Email,account.Text+"  |  Anmeldung gilt für diese Sitzung.",640);
      c.Controls.Add(Theme.Button("Abmelden",()=>{api.Logout();ShowPage("Konto");},true));
      // Grants are reloaded from the server, then the page is rebuilt so the header and card show
      // the new tier.
      c.Controls.Add(Theme.Button("Freigaben aktualisieren",async()=>await Work(async()=>{await api.Refresh();ShowPage("Konto");Say("Freigaben aktualisiert.");}),true));break;}
     var form=Card("Anmelden","Dein Passwort wird nicht gespeichert.",640);
     var mail=new TextBox{Width=420,BackColor=Theme.Bg,ForeColor=Theme.White,Font=new Font("Segoe UI",12)};
     var pass=new TextBox{Width=420,BackColor=Theme.Bg,ForeColor=Theme.White,UseSystemPasswordChar=true,Font=new Font("Segoe UI",12)};
     form.Controls.Add(Theme.Label("E-Mail",10,Theme.Muted));form.Controls.Add(mail);form.Controls.Add(Theme.Label("Passwort",10,Theme.Muted));form.Controls.Add(pass);
     // The password is copied and the box cleared before validation, so it is emptied even when
     // login fails. LoadSlots is called with true because Work has already set busy and the normal
     // check would skip the refresh.
     form.Controls.Add(Theme.Button("Einloggen",async()=>{ await Work(async()=>{string p=pass.Text;pass.Clear();if(String.IsNullOrWhiteSpace(mail.Text)||p.Length==0)throw new Exception("E-Mail und Passwort eingeben.");await api.Login(mail.Text.Trim(),p);Say("Angemeldet.");ShowPage("Pakete");await LoadSlots(true);}); },true));
     form.Controls.Add(Theme.Button("Konto erstellen / Passwort vergessen ↗",()=>Theme.Open("https://elronia.example/login.html?mode=register"),false));break;
    case "Pakete":RenderPackages();break;
    case "Tweaks":
     Head("Gaming Optimization","Deine Optimierungen","Wähle eine Einstellung. Änderungen erfolgen nur nach Bestätigung und gelten für deinen Windows-Benutzer.");
     AddGuide("FREE","Windows-Spielmodus","Öffnet die offizielle Windows-Einstellung für den Spielmodus.","ms-settings:gaming-gamemode");
     AddGuide("FREE","Autostart prüfen","Überprüfe bekannte selbst installierte Hintergrundprogramme.","ms-settings:startupapps");
     AddReg("BASIC","Hintergrundaufnahme ausschalten","Rückwirkende Xbox-Clips werden nicht mehr im Hintergrund aufgezeichnet.","capture");
     AddReg("PRO","Hochleistungs-GPU bevorzugen","Wähle Fortnite bei mehreren GPUs. Die Änderung wird gesichert.","gpu");
     AddReg("ULTIMATE","Mausbeschleunigung ausschalten","Ändert den Windows-Zeiger nach erneuter Anmeldung; Raw Input bleibt unabhängig.","mouse");
     var prof=Card("Gaming-Profile  •  PRO / ULTIMATE","Grafikprofile für Fortnite. Sechs vorhandene Videoeinstellungen werden nach Bestätigung gesichert und angepasst.",640);
     prof.Controls.Add(Theme.Button(api.Has("PRO")?"Profile anzeigen":"PRO freischalten",()=>{ if(api.Has("PRO"))Profiles();else ShowPage("Pakete"); },true));break;
    case "FPS Benchmark":
     Head("Performance Test","FPS Benchmark","Vergleiche identische Spielszenen vor und nach der Änderung.");
     var b=Card("FPS-Vergleich","3 Messläufe, Durchschnitts-FPS, 1%-Lows und CSV-Import. Keine Leistungssteigerung garantiert.",640);
     b.Controls.Add(Theme.Button(api.Has("PRO")?"Benchmark öffnen":"PRO freischalten",()=>{ if(api.Has("PRO"))Theme.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"FPS-Vergleich.html"));else ShowPage("Pakete");},true));break;
    case "Guide":
     Head("Support","Schnellstart","Nutze elroNia ohne Administratorrechte und ohne Änderung der Windows-Sicherheit.");
     var g=Card("1. Anmelden • 2. Paket wählen • 3. Tweaks testen","Teste nur eine Einstellung gleichzeitig. FPS vor und nach dem Test vergleichen und bei Bedarf zurücksetzen.",640);
     foreach(string f in new[]{"Windows.txt","Fortnite.txt","Restore.txt","ANLEITUNG.txt"}) g.Controls.Add(Theme.Button(f,()=>Theme.Open(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,f))));break;
   }
   content.ResumeLayout();
   // The page first draws with cached slots, then a refresh starts without being awaited;
   // LoadSlots catches its own errors, so discarding the task loses none.
   if(page=="Pakete" && !busy)_=LoadSlots();
  }
  void RenderPackages()
  {
   Head("elroNia Store","Kostenlose Beta-Testplätze","FREE unbegrenzt. Premium-Freigaben und Restplätze werden vom bestehenden Supabase-System geladen.");
   var free=Card("FREE   •   0,00 €","Fortnite- und Windows-Guides, Wiederherstellung. Unbegrenzt verfügbar.",640);
   free.Controls.Add(Theme.Button("Jetzt nutzen",()=>ShowPage("Tweaks"),true));
   foreach(string n in new[]{"BASIC","PRO","ULTIMATE"})
   {
    string d=n=="BASIC"?"Windows-Optimierung, Backup und Restore":n=="PRO"?"Alle Basic-Funktionen, Grafikprofile und FPS-Benchmark":"Alle Pro-Funktionen, Hardwareprofile und Mausoptionen";
    var card=Card(n+"   •   Kostenlos testen",d+"  |  "+(slots.ContainsKey(n)?slots[n]:"Live-Plätze werden geprüft …"),640);
    // Checks run in order: granted package, an existing request, not logged in, and only then the
    // reservation button.
    if(api.Has(n)) card.Controls.Add(Theme.Button("✓ Freigeschaltet • Öffnen",()=>ShowPage("Tweaks"),true));
    else if(api.Orders.ContainsKey(n))
    {
     // Any request status other than "pending" is shown as rejected, and only pending requests
     // offer their ID for copying.
     var row=api.Orders[n];card.Controls.Add(Theme.Label(Api.Str(row,"status")=="pending"?"In Prüfung – Anfrage-ID: "+Api.Str(row,"id"):"Anfrage abgelehnt.",10,Theme.Muted));
     card.Controls.Add(Theme.Button("Onyx öffnen",()=>Theme.Open("https://onyx-clips.de/invite/beta-community")));
     if(Api.Str(row,"status")=="pending")card.Controls.Add(Theme.Button("Anfrage-ID kopieren",()=>Clipboard.SetText(Api.Str(row,"id"))));
    }
    else if(api.Token==null) card.Controls.Add(Theme.Button("Anmelden",()=>ShowPage("Konto"),true));
    else {
     Action reserve=async()=>
     {
      await Work(async()=>{await api.Reserve(n);await LoadSlots(true);Say("Reserviert. Gib die Anfrage-ID bei Onyx an.");});
     };
     // For example "0 / 10" disables the button, and so does a missing entry, which covers slots
     // cleared after a failed refresh.
     var b=Theme.Button("Kostenlosen Platz reservieren",reserve,true);b.Enabled=slots.ContainsKey(n)&&!slots[n].StartsWith("0 /");
     card.Controls.Add(b);
    }
   }
   content.Controls.Add(Theme.Label("Aktualisierung alle 60 Sekunden. Onyx-Mitgliedschaft wird manuell geprüft.",10,Theme.Muted));
  }
  /// <summary>
  /// inside is true when the caller already runs under Work. Slots are fetched first, grants
  /// refreshed only when logged in, and the packages page is redrawn only if it is still the
  /// visible tab, since the user may switch pages during the awaits. On any failure slots is
  /// emptied, which disables every reservation button on the redrawn page.
  /// </summary>
  async Task LoadSlots(bool inside=false)
  {
   if(busy && !inside)return;
   try{slots=await api.Slots();if(api.Token!=null)await api.Refresh();
    if(tab=="Pakete"){content.SuspendLayout();ClearContent();RenderPackages();content.ResumeLayout();}
    Say("Live-Plätze aktualisiert: "+DateTime.Now.ToString("HH:mm"));}
   catch(Exception){slots.Clear();if(tab=="Pakete"){ClearContent();RenderPackages();}Say("Live-Status nicht erreichbar. Reservierungen sind gesperrt.");}
  }
  void AddGuide(string pkg,string title,string desc,string path){var p=Card(title+"  •  "+pkg,desc,640);p.Controls.Add(Theme.Button("Einstellungen öffnen",()=>Theme.Open(path),true));}
  void AddReg(string pkg,string title,string desc,string id)
  {
   var p=Card(title+"  •  "+pkg,desc,640);
   // The button label uses cached grants, but grants are refreshed from the server before anything
   // is applied. The gpu tweak first needs the game executable chosen in a file dialog; cancelling
   // returns quietly. Tweaks.Apply runs only after a Yes in the confirmation box, and its result
   // text goes to the status bar.
   p.Controls.Add(Theme.Button(api.Has(pkg)?"Anwenden":pkg+" freischalten",async()=>{if(!api.Has(pkg)){ShowPage("Pakete");return;}await Work(async()=>{await api.Refresh();if(!api.Has(pkg))throw new Exception("Paket nicht freigeschaltet.");string path="";if(id=="gpu"){using(var d=new OpenFileDialog{Filter="Fortnite|FortniteClient-Win64-Shipping.exe",CheckFileExists=true}){if(d.ShowDialog()!=DialogResult.OK)return;path=d.FileName;}}if(MessageBox.Show(desc+"\n\nJetzt anwenden?","Einstellung bestätigen",MessageBoxButtons.YesNo,MessageBoxIcon.Question)==DialogResult.Yes)Say(Tweaks.Apply(id,path));});},true));
   // Restoring runs outside Work, so it neither waits on busy nor needs a login or grant.
   p.Controls.Add(Theme.Button("Zurücksetzen",()=>{try{if(MessageBox.Show("Gesicherten Ausgangswert wiederherstellen?","Bestätigung",MessageBoxButtons.YesNo)==DialogResult.Yes)Say(Tweaks.Restore(id));}catch(Exception ex){Say(ex.Message);MessageBox.Show(ex.Message);}}));
  }
  void Profiles()
  {
   using(var f=new Form{Text="elroNia | Gaming-Profile",ClientSize=new Size(700,485),BackColor=Theme.Bg,ForeColor=Theme.White,StartPosition=FormStartPosition.CenterParent,Font=new Font("Segoe UI",10)})
   {
    var p=Theme.Stack(true);p.Dock=DockStyle.Fill;p.AutoScroll=true;p.Padding=new Padding(24);f.Controls.Add(p);
    p.Controls.Add(Theme.Label("FORTNITE • GAMING-PROFILE",12,Theme.Purple,true));p.Controls.Add(Theme.Label("Wähle dein Grafikprofil",24,Theme.White,true));
    string[] names={"Wettkampf","Ausgewogen","Integrierte Grafik","Gaming-Notebook","Dedizierte GPU mit Reserven"};
    // Rows line up with names; each holds a 3D resolution percentage followed by five levels from
    // 0 to 2, in the order ChangeInfo prints them.
    int[][] values={new[]{100,1,0,0,0,0},new[]{100,2,1,1,1,1},new[]{75,1,0,0,0,0},new[]{90,1,0,1,0,0},new[]{100,2,1,2,1,1}};
    // Without ULTIMATE only the first two profiles are listed.
    var choice=new ComboBox{Width=480,DropDownStyle=ComboBoxStyle.DropDownList};choice.Items.AddRange(names.Take(api.Has("ULTIMATE")?names.Length:2).ToArray());p.Controls.Add(choice);
    var info=Theme.Label("",11,Theme.Muted);
    void ChangeInfo(object s,EventArgs e){var v=values[choice.SelectedIndex];info.Text="3D-Auflösung: "+v[0]+"% | Sichtweite: "+v[1]+" | Schatten: "+v[2]+"\nTexturen: "+v[3]+" | Effekte: "+v[4]+" | Nachbearbeitung: "+v[5]+"\n0 = Niedrig, 1 = Mittel, 2 = Hoch";}
    // The handler is attached before index 0 is selected so the info text is filled when the
    // dialog opens.
    p.Controls.Add(info);choice.SelectedIndexChanged+=ChangeInfo;choice.SelectedIndex=0;
    p.Controls.Add(Theme.Label("Beende Fortnite vollständig. Es werden nur sechs bereits vorhandene Grafikwerte geändert. Originalwerte werden gesichert.",10,Theme.Muted));
    // Index 2 and above require ULTIMATE, the first two PRO, checked after a server refresh so a
    // revoked grant blocks the change.
    p.Controls.Add(Theme.Button("Profil anwenden",async()=>{try{await api.Refresh();if(!api.Has(choice.SelectedIndex>=2?"ULTIMATE":"PRO"))throw new Exception("Paket nicht freigeschaltet.");if(MessageBox.Show("Profil anwenden und Ausgangswerte sichern?","Bestätigung",MessageBoxButtons.YesNo)==DialogResult.Yes)MessageBox.Show(Profile.Apply(values[choice.SelectedIndex]),"elroNia");}catch(Exception ex){MessageBox.Show(ex.Message,"elroNia");}},true));
    p.Controls.Add(Theme.Button("Profil zurücksetzen",()=>{try{if(MessageBox.Show("Gesicherte Grafikwerte wiederherstellen?","Bestätigung",MessageBoxButtons.YesNo)==DialogResult.Yes)MessageBox.Show(Profile.Restore(),"elroNia");}catch(Exception ex){MessageBox.Show(ex.Message,"elroNia");}}));
    // The dialog is modal to the main window, and the using block disposes it once closed.
    f.ShowDialog(this);
   }
  }
  [STAThread]static void Main(string[] args)
  {
   // Restricts web requests made through ServicePointManager to TLS 1.2.
   ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12;
   Application.EnableVisualStyles();Application.SetCompatibleTextRenderingDefault(false);
   // With --self-test the profile self-test runs, then three pages are built on a form that is
   // never shown and no message loop starts, before the form is disposed and the process exits.
   if(args.Contains("--self-test")){Profile.SelfTest();using(var f=new MainForm()){f.ShowPage("Guide");f.ShowPage("Tweaks");f.ShowPage("Konto");}return;}
   Application.Run(new MainForm());
  }
 }
}
