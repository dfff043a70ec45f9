/*
 * Provides a themed WinForms toolkit, a REST client for sign-in, account tier and preview orders,
 * and reversible changes to per-user registry values and to the game's graphics settings file. Api
 * keeps the session in fields: Login fills them, then calls Refresh, which renews the token near
 * expiry and reloads the role and orders that Has checks. Tweaks and Profile write a backup file
 * into one shared folder before changing anything. They refuse to apply while that backup exists
 * and delete it only after a restore, so each apply needs a restore before the next.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
namespace SeldeVo{
/// <summary>
/// Controls copy these colors when they are created, so changing a field later does not restyle
/// controls that already exist.
/// </summary>
static class Theme{ public static Color Bg=Color.FromArgb(8,6,15),Panel=Color.FromArgb(23,15,36),Border=Color.FromArgb(57,32,82),Purple=Color.FromArgb(187,134,252),Accent=Color.FromArgb(124,58,237),Muted=Color.FromArgb(194,181,212),White=Color.White;
/// <summary>
/// A maximum size with zero height lets an auto-sized label grow downward while wrapping its text
/// at 850 pixels wide.
/// </summary>
public static Label Label(string s,int size,Color color,bool bold=false){return new Label{Text=s,ForeColor=color,Font=new Font("Segoe UI",size,bold?FontStyle.Bold:FontStyle.Regular),AutoSize=true,Margin=new Padding(0,4,0,6),MaximumSize=new Size(850,0)};}
/// <summary>
/// Primary buttons get the accent fill and the others the panel fill; the given action runs on each
/// click and ignores the event arguments.
/// </summary>
public static Button Button(string s,Action action,bool primary=true){var b=new Button{Text=s,AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlatStyle=FlatStyle.Flat,BackColor=primary?Accent:Panel,ForeColor=White,Font=new Font("Segoe UI",10,FontStyle.Bold),Padding=new Padding(12,7,12,7),Margin=new Padding(0,4,8,4),Cursor=Cursors.Hand};b.FlatAppearance.BorderColor=Border;b.Click+=(sender,e)=>action();return b;}
/// <summary>
/// A vertical stack never wraps, while a horizontal row wraps onto new lines when it runs out of
/// width.
/// </summary>
public static FlowLayoutPanel Stack(bool vertical=true){return new FlowLayoutPanel{AutoSize=true,AutoSizeMode=AutoSizeMode.GrowAndShrink,FlowDirection=vertical?FlowDirection.TopDown:FlowDirection.LeftToRight,WrapContents=!vertical,BackColor=Color.Transparent,Margin=new Padding(0,0,0,8)};}
/// <summary>
/// Shell execution opens a path or URL in its associated program; any failure is shown in a message
/// box instead of propagating.
/// </summary>
public static void Open(string path){try{Process.Start(new ProcessStartInfo(path){UseShellExecute=true});}catch(Exception e){MessageBox.Show(e.Message,"elroNia");}}}
/// <summary>
/// Holds one session's state: tokens, expiry, user id, the admin flag, and orders keyed by package,
/// with approved packages kept in a separate set.
/// </summary>
class Api{static readonly string Base=Environment.GetEnvironmentVariable("ELRONIA_BACKEND")??"https://backend.example";const string Key="YOUR_PUBLISHABLE_API_KEY";public string Token,User,Email,RefreshToken;DateTime expires;public bool Admin;public HashSet<string>Approved=new HashSet<string>();public Dictionary<string,Dictionary<string,object>>Orders=new Dictionary<string,Dictionary<string,object>>();
static JavaScriptSerializer J=new JavaScriptSerializer();
public static Dictionary<string,object>Obj(object obj){return(Dictionary<string,object>)obj;}
/// <summary>
/// A missing key yields an empty string rather than null, which callers use to test for absent
/// fields.
/// </summary>
public static string Str(Dictionary<string,object>o,string key){return o.ContainsKey(key)?Convert.ToString(o[key]):"";}
/// <summary>
/// Runs the blocking WebClient call on the thread pool; a blank reply returns null, otherwise the
/// parsed JSON, which is a dictionary or an object array.
/// </summary>
public async Task<object>Request(string endpoint,string method="GET",object body=null,bool auth=false){
// The token is read before switching threads, so the request uses the token that is current when
// the call is made.
var token=Token;
// For an HTTP error, the first non-empty of message, msg or error_description in the reply becomes
// the exception text. An unparseable body or a missing response falls through to the generic
// connection error. Rethrowing InvalidOperationException keeps the inner catch-all from swallowing
// the message just built.
return await Task.Run(()=>{using(var c=new System.Net.WebClient()){c.Encoding=System.Text.Encoding.UTF8;c.Headers["apikey"]=Key;if(auth)c.Headers["Authorization"]="Bearer "+token;c.Headers["Content-Type"]="application/json";try{string r=method=="GET"?c.DownloadString(Base+endpoint):c.UploadString(Base+endpoint,method,body==null?"{}":J.Serialize(body));return string.IsNullOrWhiteSpace(r)?null:J.DeserializeObject(r);}catch(System.Net.WebException e){var response=e.Response;if(response!=null)try{using(var reader=new StreamReader(response.GetResponseStream())){var o=Obj(J.DeserializeObject(reader.ReadToEnd()));var message=Str(o,"message");if(message=="")message=Str(o,"msg");if(message=="")message=Str(o,"error_description");throw new InvalidOperationException(message==""?"Serveranfrage fehlgeschlagen.":message);}}catch(InvalidOperationException){throw;}catch{}throw new InvalidOperationException("Verbindung zu elroNia fehlgeschlagen.");}}
});}
/// <summary>
/// The expiry comes from expires_in, so 3600 received at 10:00 UTC gives 11:00. If the following
/// Refresh fails, the whole session is cleared before the error propagates.
/// </summary>
public async Task Login(string email,string password){var session=Obj(await Request("/auth/v1/token?grant_type=password","POST",new{email,password}));Token=Str(session,"access_token");RefreshToken=Str(session,"refresh_token");expires=DateTime.UtcNow.AddSeconds(Convert.ToDouble(session["expires_in"]));User=Str(Obj(session["user"]),"id");Email=email;if(string.IsNullOrEmpty(Token)||string.IsNullOrEmpty(User))throw new Exception("Anmeldung fehlgeschlagen.");try{await Refresh();}catch{Logout();throw;}}
/// <summary>
/// The token is renewed only inside the last two minutes: with expiry at 12:00 and now 11:58:30,
/// adding two minutes passes 12:00, so it renews.
/// </summary>
public async Task Refresh(){if(Token==null)return;if(DateTime.UtcNow.AddMinutes(2)>=expires){
try{var session=Obj(await Request("/auth/v1/token?grant_type=refresh_token","POST",new{refresh_token=RefreshToken}));Token=Str(session,"access_token");RefreshToken=Str(session,"refresh_token");expires=DateTime.UtcNow.AddSeconds(Convert.ToDouble(session["expires_in"]));}catch{Logout();throw new Exception("Sitzung abgelaufen. Bitte erneut anmelden.");}
}var r=(object[])await Request("/rest/v1/cube_accounts?select=role,package&user_id=eq."+Uri.EscapeDataString(User),"GET",null,true);
// The account query must return exactly one row; zero or several rows throw before any orders are
// read.
if(r.Length!=1)throw new Exception("Konto nicht verfügbar. Bitte E-Mail bestätigen und über die Website anmelden.");Admin=Str(Obj(r[0]),"role")=="admin";
var orders=(object[])await Request("/rest/v1/cube_preview_orders?select=id,package,status&user_id=eq."+Uri.EscapeDataString(User),"GET",null,true);
// Both collections are rebuilt from scratch; when a package has several orders, the last one
// returned replaces earlier ones in Orders.
Orders.Clear();Approved.Clear();foreach(var order in orders){var d=Obj(order);var p=Str(d,"package");Orders[p]=d;if(Str(d,"status")=="approved")Approved.Add(p);}}
/// <summary>
/// The expiry is left as it is; Refresh ignores it while Token is null.
/// </summary>
public void Logout(){Token=null;RefreshToken=null;User=null;Email=null;Admin=false;Orders.Clear();Approved.Clear();}
/// <summary>
/// An approved tier grants every tier at or below it. With PRO (2) approved, BASIC (1) passes but
/// ULTIMATE (3) fails. FREE passes even when signed out.
/// </summary>
public bool Has(string p){if(p=="FREE")return true;if(Token==null)return false;if(Admin)return true;string[]list={"FREE","BASIC","PRO","ULTIMATE"};int rank=Array.IndexOf(list,p);return Approved.Any(x=>Array.IndexOf(list,x)>=rank);}
/// <summary>
/// The refresh reloads Orders and Approved so the new order is visible.
/// </summary>
public async Task Reserve(string p){await Request("/rest/v1/cube_preview_orders","POST",new{package=p},true);await Refresh();}
/// <summary>
/// Sent without authentication; remaining 3 and capacity 10 become "3 / 10 frei" under that
/// package.
/// </summary>
public async Task<Dictionary<string,string>>Slots(){var result=new Dictionary<string,string>();foreach(var slot in (object[])await Request("/rest/v1/rpc/cube_beta_slots","POST",new{},false)){var x=Obj(slot);result[Str(x,"package")]=Str(x,"remaining")+" / "+Str(x,"capacity")+" frei";}return result;}}
/// <summary>
/// Exists tells Restore whether to write Before back or to delete the value.
/// </summary>
class RegBackup{public string Id{get;set;}public string Name{get;set;}public bool Exists{get;set;}public string Before{get;set;}public string After{get;set;}}
static class Tweaks{internal static string Root=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"elroNia","backups");
static JavaScriptSerializer J=new JavaScriptSerializer();
/// <summary>
/// Only these three ids are accepted, all under HKEY_CURRENT_USER.
/// </summary>
static string KeyPath(string id){switch(id){case "capture":return @"Software\Microsoft\Windows\CurrentVersion\GameDVR";case "gpu":return @"Software\Microsoft\DirectX\UserGpuPreferences";case "mouse":return @"Control Panel\Mouse";}throw new Exception("Unbekannte Einstellung");}
/// <summary>
/// For gpu the value name is the chosen executable's full path, accepted only if the file exists
/// and has the expected name, compared case-insensitively.
/// </summary>
static string Name(string id,string path){switch(id){case "capture":return "HistoricalCaptureEnabled";case "mouse":return "MouseSpeed";case "gpu":
        if(!File.Exists(path)||!Path.GetFileName(path).Equals("FortniteClient-Win64-Shipping.exe",StringComparison.OrdinalIgnoreCase))throw new Exception("Bitte die Fortnite-Programmdatei wählen.");return Path.GetFullPath(path);}throw new Exception("Unbekannt");}
static RegistryValueKind Kind(string id){return id=="capture"?RegistryValueKind.DWord:RegistryValueKind.String;}
/// <summary>
/// Returns null when the key or value is absent, which Apply records as Exists false; a value of
/// the wrong type throws before any backup or write.
/// </summary>
static string Read(string id,string name){using(var k=Registry.CurrentUser.OpenSubKey(KeyPath(id))){if(k==null||!k.GetValueNames().Contains(name,StringComparer.OrdinalIgnoreCase))return null;if(k.GetValueKind(name)!=Kind(id))throw new Exception("Unerwarteter Werttyp; keine Änderung.");return Convert.ToString(k.GetValue(name));}}
/// <summary>
/// Null deletes the value without failing if it is already gone; DWord values are parsed from their
/// string form.
/// </summary>
static void Write(string id,string name,string value){using(var k=Registry.CurrentUser.CreateSubKey(KeyPath(id))){if(value==null)k.DeleteValue(name,false);else if(Kind(id)==RegistryValueKind.DWord)k.SetValue(name,int.Parse(value),Kind(id));else k.SetValue(name,value,Kind(id));}}
/// <summary>
/// An existing GpuPreference entry is replaced; otherwise one is appended, so
/// "SwapEffectUpgradeEnable=1;" becomes "SwapEffectUpgradeEnable=1;GpuPreference=2;". The other ids
/// are set to 0. No backup is made when nothing would change. Otherwise the backup is created with
/// CreateNew and flushed to disk before the registry write.
/// </summary>
public static string Apply(string id,string path){Directory.CreateDirectory(Root);string file=Path.Combine(Root,id+".json");if(File.Exists(file))throw new Exception("Bereits gesichert. Erst zurücksetzen.");string name=Name(id,path);string before=Read(id,name);string after=id=="gpu"?System.Text.RegularExpressions.Regex.Replace(before??"","(?i)(^|;)\\s*GpuPreference\\s*=\\s*[^;]*","$1GpuPreference=2"):"0";if(id=="gpu"&&!after.Contains("GpuPreference=2")){string t=after.TrimEnd(';');after=t+(after.Length>0?";":"")+"GpuPreference=2;";}if(before==after)return "Einstellung ist bereits aktiv.";var b=new RegBackup{Id=id,Name=name,Exists=before!=null,Before=before,After=after};using(var f=new FileStream(file,FileMode.CreateNew))using(var w=new StreamWriter(f)){w.Write(J.Serialize(b));w.Flush();f.Flush(true);}Write(id,name,after);return "Angewendet. Ausgangswert gesichert. Je nach Einstellung Fortnite oder Windows neu starten.";}
/// <summary>
/// Passing the stored name through Name again re-validates it, and for gpu it re-checks the path. A
/// current value matching neither the applied nor the original value keeps the backup and throws.
/// The write is skipped when the value already equals Before.
/// </summary>
public static string Restore(string id){string file=Path.Combine(Root,id+".json");if(!File.Exists(file))return "Keine Sicherung vorhanden.";var b=J.Deserialize<RegBackup>(File.ReadAllText(file));if(b.Id!=id||Name(id,b.Name)!=b.Name)throw new Exception("Ungültige Sicherung.");string value=Read(id,b.Name);if(value!=b.After&&value!=b.Before)throw new Exception("Einstellung wurde zwischenzeitlich verändert. Sicherung bleibt erhalten.");if(value!=b.Before)Write(id,b.Name,b.Exists?b.Before:null);File.Delete(file);return "Ursprünglicher Wert wiederhergestellt.";}}
/// <summary>
/// Graphics profiles for the game's own settings file. Only the six keys below are changed, and only
/// where they already stand. The originals are kept in one file in Tweaks' backups folder, which is
/// written before the settings file.
/// </summary>
static class Profile{static string Ini=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"FortniteGame","Saved","Config","WindowsClient","GameUserSettings.ini"),Backup=Path.Combine(Tweaks.Root,"profile.json");
/// <summary>
/// Apply's values and the backup array both follow this order by position.
/// </summary>
static string[]Keys={"sg.ResolutionQuality","sg.ViewDistanceQuality","sg.ShadowQuality","sg.TextureQuality","sg.EffectsQuality","sg.PostProcessQuality"};
static JavaScriptSerializer J=new JavaScriptSerializer();
/// <summary>
/// Group 1 is the key with surrounding spaces up to the equals sign, and group 2 is the rest of the
/// line; escaping stops the dot from matching any character.
/// </summary>
static System.Text.RegularExpressions.Regex Line(string key){return new System.Text.RegularExpressions.Regex("(?m)^(\\s*"+System.Text.RegularExpressions.Regex.Escape(key)+"\\s*=)([^\\r\\n]*)");}
/// <summary>
/// Returns the six current values in key order. A missing key throws, so nothing gets written.
/// </summary>
static string[]Get(string text){return Keys.Select(k=>{var m=Line(k).Match(text);if(!m.Success)throw new Exception("Grafikwert "+k+" fehlt. Fortnite einmal starten, Grafik speichern und beenden. Keine Änderung.");return m.Groups[2].Value;}).ToArray();}
/// <summary>
/// Only the first occurrence of each key changes, and the kept prefix preserves spacing; the
/// evaluator inserts values literally, so a $ is not read as a substitution.
/// </summary>
static string Put(string text,string[]values){for(int i=0;i<Keys.Length;i++){string v=values[i];text=Line(Keys[i]).Replace(text,m=>m.Groups[1].Value+v,1);}return text;}
static string Read(){if(!File.Exists(Ini))throw new Exception("Fortnite-Einstellungen nicht gefunden. Fortnite einmal starten und beenden.");return File.ReadAllText(Ini);}
/// <summary>
/// Get runs before the backup is created, so a missing key stops the method with nothing written.
/// v[0] sets resolution and v[5] post-processing.
/// </summary>
public static string Apply(int[]v){string text=Read();string[]before=Get(text);Directory.CreateDirectory(Tweaks.Root);if(File.Exists(Backup))throw new Exception("Bereits gesichert. Erst zurücksetzen.");using(var f=new FileStream(Backup,FileMode.CreateNew))using(var w=new StreamWriter(f)){w.Write(J.Serialize(before));w.Flush();f.Flush(true);}File.WriteAllText(Ini,Put(text,v.Select(x=>x.ToString()).ToArray()));return "Profil angewendet. Ausgangswerte gesichert. Fortnite neu starten.";}
/// <summary>
/// Get is called only to check that all six keys are still present before the file is rewritten.
/// </summary>
public static string Restore(){if(!File.Exists(Backup))return "Keine Sicherung vorhanden.";var before=J.Deserialize<string[]>(File.ReadAllText(Backup));string text=Read();Get(text);File.WriteAllText(Ini,Put(text,before));File.Delete(Backup);return "Ursprüngliche Grafikwerte wiederhergestellt.";}
/// <summary>
/// Applies a profile to a sample text and restores it, without touching the user's files. Throws
/// unless exactly the six values change and the sample comes back.
/// </summary>
public static void SelfTest(){string sample="[ScalabilityGroups]\r\nsg.ResolutionQuality=100.000000\r\nsg.ViewDistanceQuality=3\r\nsg.AntiAliasQuality=3\r\nsg.ShadowQuality=3\r\nsg.PostProcessQuality=3\r\nsg.TextureQuality=3\r\nsg.EffectsQuality=3\r\nsg.FoliageQuality=3\r\n";string[]before=Get(sample);string applied=Put(sample,new[]{"75","1","0","0","0","0"});string[]a=sample.Split('\n'),b=applied.Split('\n');if(a.Length!=b.Length||a.Where((x,i)=>x!=b[i]).Count()!=6||string.Join(",",Get(applied))!="75,1,0,0,0,0"||Put(applied,before)!=sample)throw new Exception("Profil-Selbsttest fehlgeschlagen.");}}
}
