// Plain stand-in for Windows off Windows: the notification, XML, package and registry members Program.cs calls, kept in windows-stand-in/ in the temp folder.
using System.Text.Json;
using System.Xml.Linq;
using Windows.Data.Xml.Dom;
namespace Windows.Data.Xml.Dom{public class XmlDocument{string xml="";public void LoadXml(string text)=>xml=XElement.Parse(text).ToString(SaveOptions.DisableFormatting);public string GetXml()=>xml;}}
namespace Windows.ApplicationModel{public record PackageId(string FamilyName);public class Package{public static Package Current{get;}=new();public PackageId Id{get;}=new("GarreVik_standin");}}
namespace Windows.UI.Notifications
{
	public enum NotificationSetting{Enabled,DisabledForApplication}
	public class ToastNotification(XmlDocument content){public XmlDocument Content{get;}=content;public string Tag{get;set;}="";public string Group{get;set;}="";public bool SuppressPopup{get;set;}public DateTimeOffset? ExpirationTime{get;set;}}
	public class ScheduledToastNotification(XmlDocument content,DateTimeOffset deliveryTime):ToastNotification(content){public DateTimeOffset DeliveryTime{get;}=deliveryTime;}
	record Toast(string Tag,string Group,string Xml,DateTimeOffset DeliveryTime)
	{
		internal static Toast Of(ToastNotification n)=>new(n.Tag,n.Group,n.Content.GetXml(),(n as ScheduledToastNotification)?.DeliveryTime??DateTimeOffset.UtcNow);
		internal ScheduledToastNotification Notification(){XmlDocument document=new();document.LoadXml(Xml);return new(document,DeliveryTime){Tag=Tag,Group=Group};}
	}
	// One app's schedule and history: a scheduled toast whose time has come is delivered.
	record Toasts(List<Toast> Scheduled,List<Toast> History)
	{
		internal static string Folder(string name)=>Directory.CreateDirectory(Path.Combine(Path.GetTempPath(),"windows-stand-in",name)).FullName;
		internal static Toasts Change(string appId,Action<Toasts>? change=null){var file=Path.Combine(Folder(appId),"toasts.json");var toasts=File.Exists(file)?JsonSerializer.Deserialize<Toasts>(File.ReadAllText(file))!:new([],[]);toasts.History.AddRange(toasts.Scheduled.Where(t=>t.DeliveryTime<=DateTimeOffset.UtcNow));toasts.Scheduled.RemoveAll(toasts.History.Contains);change?.Invoke(toasts);File.WriteAllText(file,JsonSerializer.Serialize(toasts));return toasts;}
	}
	public static class ToastNotificationManager{public static ToastNotificationHistory History{get;}=new();public static ToastNotifier CreateToastNotifier(string appId)=>new(appId);}
	public class ToastNotifier(string appId)
	{
		/// <summary>
		/// Notifications count as disabled only when a file named disabled sits in the app's
		/// folder, whereas Windows takes this from the user's notification settings.
		/// </summary>
		public NotificationSetting Setting=>File.Exists(Path.Combine(Toasts.Folder(appId),"disabled"))?NotificationSetting.DisabledForApplication:NotificationSetting.Enabled;
		public IReadOnlyList<ScheduledToastNotification> GetScheduledToastNotifications()=>Toasts.Change(appId).Scheduled.Select(t=>t.Notification()).ToList();
		public void AddToSchedule(ScheduledToastNotification n)=>Toasts.Change(appId,t=>t.Scheduled.Add(Toast.Of(n)));
		public void RemoveFromSchedule(ScheduledToastNotification n)=>Toasts.Change(appId,t=>t.Scheduled.RemoveAll(s=>s.Tag==n.Tag&&s.Group==n.Group));
		/// <summary>
		/// Nothing is displayed, and the popup and expiry settings are dropped; the toast only
		/// joins the stored history, while Windows shows it to the user.
		/// </summary>
		public void Show(ToastNotification n)=>Toasts.Change(appId,t=>t.History.Add(Toast.Of(n)));
	}
	public class ToastNotificationHistory
	{
		public IReadOnlyList<ToastNotification> GetHistory(string appId)=>Toasts.Change(appId).History.Select(t=>t.Notification()).ToList();
		public void Remove(string tag,string group,string appId)=>Toasts.Change(appId,t=>t.History.RemoveAll(h=>h.Tag==tag&&h.Group==group));
		public void RemoveGroup(string group,string appId)=>Toasts.Change(appId,t=>t.History.RemoveAll(h=>h.Group==group));
		public void Clear(string appId)=>Toasts.Change(appId,t=>t.History.Clear());
	}
}
namespace Microsoft.Win32
{
	public enum RegistryValueKind{DWord}
	public static class Registry{public static RegistryKey CurrentUser{get;}=new(Windows.UI.Notifications.Toasts.Folder("HKEY_CURRENT_USER"));}
	// A key is a folder, a DWORD value a file in it.
	public sealed class RegistryKey(string folder):IDisposable
	{
		/// <summary>
		/// The writable flag is ignored, so a key opened read-only can still be written here, which
		/// Windows refuses.
		/// </summary>
		public RegistryKey? OpenSubKey(string name,bool writable){var path=Path.Combine([folder,..name.Split('\\')]);return Directory.Exists(path)?new(path):null;}
		public object? GetValue(string name){var file=Path.Combine(folder,name);return File.Exists(file)?int.Parse(File.ReadAllText(file)):null;}
		public void SetValue(string name,object value,RegistryValueKind kind)=>File.WriteAllText(Path.Combine(folder,name),value.ToString());
		public void Dispose(){}
	}
}
