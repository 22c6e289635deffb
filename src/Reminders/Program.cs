/*
 * Reads one JSON command from standard input, or takes a clear command from the uninstall flag,
 * and applies it to Windows toast notifications. It can report whether notifications are enabled,
 * remove this program's scheduled and shown toasts, or sync a reminder list into the schedule. In
 * a sync, toasts whose group, tag, time and XML already match are kept, and the rest are
 * unscheduled and re-added. The JSON result goes to standard output with exit code 0, while any
 * exception prints its base type and HRESULT to standard error and exits 1.
 */
using System.Text;
using System.Text.Json;
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Windows.UI.Notifications;
using Windows.Data.Xml.Dom;
using Windows.ApplicationModel;
var Json=new JsonSerializerOptions(JsonSerializerDefaults.Web);
// Hashing "owner/id" with SHA-256 and keeping 16 hex characters gives the same tag for the same
// pair on every run, which lets a later sync match tags already scheduled.
const string Prefix="DO.";string Tag(string owner,string id)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(owner+"/"+id))).Substring(0,16);
// Direct mode uses a fixed app id and registers it, except for clear; otherwise the package family
// name identifies the app.
try{var direct=args.Length==1&&(args[0]=="--direct"||args[0]=="--uninstall-direct");var cmd=args.Length==1&&args[0]=="--uninstall-direct"?new Command("clear",null,null):JsonSerializer.Deserialize<Command>(Console.OpenStandardInput(),Json)??throw new InvalidDataException();var id=direct?"net.garrevik.desktop":Package.Current.Id.FamilyName+"!GarreVik";var notifier=ToastNotificationManager.CreateToastNotifier(id);if(direct&&cmd.Action!="clear"){RegisterDirectNotifier(notifier,id);}
object result;
if(cmd.Action=="status")result=new{state=notifier.Setting==NotificationSetting.Enabled?"authorized":"denied",authorized=notifier.Setting==NotificationSetting.Enabled};
else{
var existing=notifier.GetScheduledToastNotifications().Where(n=>n.Group.StartsWith(Prefix,StringComparison.Ordinal)).ToList();
if(cmd.Action=="clear"){foreach(var n in existing)notifier.RemoveFromSchedule(n);ToastNotificationManager.History.Clear(id);result=new{};}
else{
if(cmd.Action!="sync"||cmd.Requests is null||string.IsNullOrWhiteSpace(cmd.Owner))throw new InvalidDataException();
// Removing shown toasts in other "DO." groups clears history left by a previous owner.
var group=Prefix+Tag(cmd.Owner,"group")[..12];var history=ToastNotificationManager.History;
foreach(var oldGroup in history.GetHistory(id).Select(n=>n.Group).Distinct().Where(g=>g.StartsWith(Prefix,StringComparison.Ordinal)&&g!=group))history.RemoveGroup(oldGroup,id);
XmlDocument Content(Reminder item){XmlDocument document=new();document.LoadXml(new XElement("toast",new XAttribute("activationType","protocol"),new XAttribute("launch","garrevik://reminder/open"),new XElement("visual",new XElement("binding",new XAttribute("template","ToastGeneric"),new XElement("text",item.Title),new XElement("text",item.Body)))).ToString(SaveOptions.DisableFormatting));return document;}
// Reminders already due are dropped, and a duplicate id throws here, so the whole sync fails.
var desired=cmd.Requests.Where(r=>r.FireAt>DateTimeOffset.UtcNow).ToDictionary(r=>Tag(cmd.Owner,r.Id));
var preserved=new HashSet<string>();
// Anything not matched exactly, including other owners' toasts, is unscheduled.
foreach(var n in existing){if(n.Group==group&&desired.TryGetValue(n.Tag,out var item)&&n.DeliveryTime==item.FireAt&&n.Content.GetXml()==Content(item).GetXml()){preserved.Add(n.Tag);continue;}notifier.RemoveFromSchedule(n);}
foreach(var(tag,item) in desired)if(!preserved.Contains(tag)&&item.FireAt>DateTimeOffset.UtcNow)notifier.AddToSchedule(new(Content(item),item.FireAt){Tag=tag,Group=group});
var actualScheduled=notifier.GetScheduledToastNotifications().Where(n=>n.Group.StartsWith(Prefix,StringComparison.Ordinal)).Select(n=>n.Tag).ToHashSet();
// FireAt is checked again because time passed while scheduling, so a reminder that became due is
// reported neither as successful nor as failed.
var successful=desired.Where(p=>p.Value.FireAt>DateTimeOffset.UtcNow).ToList();
result=new{successfulIds=successful.Where(p=>actualScheduled.Contains(p.Key)).Select(p=>p.Value).OrderBy(r=>r.FireAt).Select(r=>r.Id),truncated=false,failed=successful.Any(p=>!actualScheduled.Contains(p.Key))};}}
Console.Write(JsonSerializer.Serialize(result,Json));return 0;}catch(Exception ex){Exception root=ex.GetBaseException();Console.Error.WriteLine($"Windows reminder error {root.GetType().Name} (0x{root.HResult:X8})");return 1;}

static void RegisterDirectNotifier(ToastNotifier notifier,string appId)
{
	using RegistryKey identity=Registry.CurrentUser.OpenSubKey(@"Software\Classes\AppUserModelId\"+appId,true)??throw new InvalidOperationException("Missing desktop notification identity.");
	// A stored flag of 1 skips registration unless reading Setting throws that one COM error,
	// which falls through to register again.
	if(identity.GetValue("GarreVikRegistered") is int and 1)
	{
		try{_=notifier.Setting;return;}
		catch(COMException ex) when(ex.HResult==unchecked((int)0x80070490)){}
	}
	XmlDocument prepare=new();prepare.LoadXml("<toast><visual><binding template='ToastGeneric'><text>GarreVik reminders</text></binding></visual><audio silent='true'/></toast>");
	// The silent, popup-suppressed toast is removed from history at once, and the flag is set
	// afterwards.
	notifier.Show(new(prepare){Tag="prepare",Group="DO.registration",SuppressPopup=true,ExpirationTime=DateTimeOffset.UtcNow.AddSeconds(15)});
	ToastNotificationManager.History.Remove("prepare","DO.registration",appId);
	identity.SetValue("GarreVikRegistered",1,RegistryValueKind.DWord);
}

internal record Reminder(string Id,string Title,string Body,DateTimeOffset FireAt);
internal record Command(string Action,string? Owner,Reminder[]? Requests);
