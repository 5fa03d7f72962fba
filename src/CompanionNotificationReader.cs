/*
 * Reads the newest Windows toast notifications through UserNotificationListener and turns them
 * into CompanionNotice values for the companion snapshot. Support starts as "unavailable", so
 * RequestAccessAsync must run first; ReadAsync returns an empty list until it has set "system".
 * Each listener notification id is mapped to a GUID, and that GUID stays the same across reads
 * while the notification is still listed. Text is sent only when ShareContents is set, and every
 * field is trimmed to a UTF-8 byte budget.
 */
namespace DalreRo;

using Windows.UI.Notifications;
using Windows.UI.Notifications.Management;
using Windows.Foundation;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.InteropServices;

public sealed class CompanionNotificationReader
{
    public string Support { get; private set; } = "unavailable";
    public bool ShareContents { get; set; }
    private readonly Dictionary<uint,string> _ids = new();
    [DllImport("kernel32.dll",CharSet=CharSet.Unicode)]
    private static extern int GetCurrentPackageFullName(ref uint length,nint name);
    /// <summary>
    /// With a zero-length buffer, a packaged process gets ERROR_INSUFFICIENT_BUFFER (122). Any
    /// other result is treated as having no package identity, and then the listener is never used.
    /// </summary>
    public static bool HasPackageIdentity{get{uint n=0;return GetCurrentPackageFullName(ref n,IntPtr.Zero)==122;}}
    public async Task RequestAccessAsync(){if(!HasPackageIdentity){Support="unavailable";return;}try{Support=await UserNotificationListener.Current.RequestAccessAsync()==UserNotificationListenerAccessStatus.Allowed?"system":"permissionRequired";}catch{Support="unavailable";}}
    public async Task<List<CompanionNotice>> ReadAsync()
    {
        if(Support!="system")return new();
        try{
            // Access is checked again on every read because it can change after
            // RequestAccessAsync.
            if(UserNotificationListener.Current.GetAccessStatus()!=UserNotificationListenerAccessStatus.Allowed){Support="permissionRequired";return new();}
            // Eight matches the snapshot's Notices limit.
            var all=(await UserNotificationListener.Current.GetNotificationsAsync(NotificationKinds.Toast))
                .OrderByDescending(n=>n.CreationTime).Take(8).ToList();
            lock(_ids){
                var alive=all.Select(n=>n.Id).ToHashSet();
                // Dropping ids whose notifications are gone keeps the map bounded. ToList takes a
                // copy so keys are not removed while they are being enumerated.
                foreach(var k in _ids.Keys.Where(k=>!alive.Contains(k)).ToList())_ids.Remove(k);
                return all.Select(ToNotice).ToList();
            }
        }catch{Support="unavailable";return new();}
    }
    private CompanionNotice ToNotice(UserNotification n){
        if(!_ids.TryGetValue(n.Id,out var id))_ids[n.Id]=id=Guid.NewGuid().ToString().ToUpperInvariant();
        var t=n.Notification.Visual.GetBinding(KnownNotificationBindings.ToastGeneric)?.GetTextElements();
        string title=ShareContents?t?.FirstOrDefault()?.Text??"":"New notification";
        string body=ShareContents?string.Join("\n",t?.Skip(1).Select(x=>x.Text)??Enumerable.Empty<string>()):"Content hidden";
        // A string's UTF-8 byte count is never below its UTF-16 length, so these byte limits also
        // satisfy the Length checks in CompanionNotice.Valid.
        return new CompanionNotice{Id=id,Source=Trim(n.AppInfo.DisplayInfo.DisplayName,64),Title=Trim(title,128),Body=Trim(body,512)};
    }
    public void Clear(){lock(_ids)_ids.Clear();}
    /// <summary>
    /// Trims by whole runes, so it never splits a surrogate pair, and stops at the first rune that
    /// does not fit. For example, Trim("aé€",5) counts 1+2=3 bytes, then € would reach 6, so it
    /// returns "aé".
    /// </summary>
    static string Trim(string value,int max){var s=new System.Text.StringBuilder();int n=0;foreach(var r in value.EnumerateRunes()){if(n+r.Utf8SequenceLength>max)break;s.Append(r.ToString());n+=r.Utf8SequenceLength;}return s.ToString();}
}
