/*
 * Fetches a signed update manifest, checks it and exposes a newer release for this host, then
 * tracks reminders and opens the download. HostUpdateManifest.Parse checks the envelope first:
 * schema, key id, and an Ed25519 signature over the base64 payload. It then checks the payload's
 * time window, channel, platform entry, download URL, notes, replay floor and minimum OS.
 * HostUpdateService.Check downloads the manifest with a size cap, passes it to Parse along with
 * the stored highest build, saves state, and publishes Release and Message through the Changed
 * event. Only one Check runs at a time, guarded by an interlocked flag, and Dispose cancels a
 * request in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace DalreRo;

public sealed record HostUpdateRelease(string Version,uint Build,string MinimumOS,string DownloadUrl,Dictionary<string,string> Notes);

public static class HostUpdateManifest
{
    public const string Endpoint="https://cdn.pelbevan.com/host-updates.json", KeyId="hosts-2026-01";
    public static readonly byte[] PublicKey=Convert.FromBase64String("Le2+DGIveY4cvAINPh0ZL1c4sKxkShHVSjr4bjOBhLE=");

    /// <summary>
    /// Returns the three parts of a strict "major.minor.patch" string, or null. "10.0.19045" gives
    /// [10,0,19045], while "1.2" and "1.2.3-beta" fail the regex. A part above the uint range, such
    /// as "4294967296", fails TryParse. \z also rejects a trailing newline.
    /// </summary>
    public static uint[] VersionParts(string value)
    {
        if(!Regex.IsMatch(value,@"\A[0-9]+\.[0-9]+\.[0-9]+\z"))return null;
        var parts=value.Split('.');
        var values=new uint[3];
        for(var i=0;i<3;i++) if(!uint.TryParse(parts[i],out values[i]))return null;
        return values;
    }

    /// <summary>
    /// Returns null unless the value is an absolute https URL on an allowed host, compared ignoring
    /// case. It must have no surrounding whitespace, control characters, backslashes, user info,
    /// non-default port or fragment. A null hosts falls back to the built-in pair.
    /// </summary>
    public static Uri DownloadUri(string value,ISet<string> hosts=null)
    {
        hosts??=new HashSet<string>(StringComparer.OrdinalIgnoreCase){"pelbevan.com","cdn.pelbevan.com"};
        if(value!=value.Trim()||value.Any(char.IsControl)||value.Contains('\\')||!Uri.TryCreate(value,UriKind.Absolute,out var u)||u.Scheme!="https"||!hosts.Contains(u.Host)||!string.IsNullOrEmpty(u.UserInfo)||!u.IsDefaultPort||!string.IsNullOrEmpty(u.Fragment))return null;
        var authority=value[(value.IndexOf("://",StringComparison.Ordinal)+3)..].Split('/','?','#')[0];
        return authority.Contains(':')?null:u;
    }

    /// <summary>
    /// Recursively throws on any property name repeated within one object, so no field can be read
    /// with two competing values.
    /// </summary>
    private static void Unique(JsonElement element)
    {
        if(element.ValueKind==JsonValueKind.Object){var names=new HashSet<string>(StringComparer.Ordinal);foreach(var p in element.EnumerateObject()){if(!names.Add(p.Name))throw new FormatException("duplicate key");Unique(p.Value);}}
        else if(element.ValueKind==JsonValueKind.Array)foreach(var item in element.EnumerateArray())Unique(item);
    }

    /// <summary>
    /// A missing key throws from GetProperty, a JSON null throws FormatException, and a non-string
    /// value throws InvalidOperationException.
    /// </summary>
    private static string Text(JsonElement e,string key)=>e.GetProperty(key).GetString()??throw new FormatException("invalid string");

    /// <summary>
    /// Returns null when the platform has no entry, and throws NotSupportedException when os is
    /// below minimumOS. Every other failure throws an exception from parsing or validation. The
    /// key, hosts and now parameters default to the built-in key, the built-in hosts and the
    /// current UTC time.
    /// </summary>
    public static HostUpdateRelease Parse(byte[] data,string platform,Version os,uint highestBuild=0,DateTimeOffset? now=null,byte[] key=null,ISet<string> hosts=null)
    {
        if(data.Length>64*1024)throw new FormatException("manifest limit");
        using var envelopeDocument=JsonDocument.Parse(data,new JsonDocumentOptions{MaxDepth=32});
        Unique(envelopeDocument.RootElement);
        var e=envelopeDocument.RootElement;if(e.GetProperty("schemaVersion").GetInt32()!=1||Text(e,"keyId")!=KeyId)throw new FormatException("schema/key");
        var payload=Convert.FromBase64String(Text(e,"payload"));var signature=Convert.FromBase64String(Text(e,"signature"));
        if(payload.Length>48*1024||signature.Length!=64)throw new FormatException("payload limit");
        // The signature covers exactly the decoded payload bytes, so the manifest JSON is parsed
        // only after it verifies.
        var verifier=new Ed25519Signer();verifier.Init(false,new Ed25519PublicKeyParameters(key??PublicKey,0));verifier.BlockUpdate(payload,0,payload.Length);
        if(!verifier.VerifySignature(signature))throw new FormatException("signature");
        using var manifestDocument=JsonDocument.Parse(payload,new JsonDocumentOptions{MaxDepth=32});
        Unique(manifestDocument.RootElement);
        var m=manifestDocument.RootElement;var checkedAt=now??DateTimeOffset.UtcNow;
        var published=DateTimeOffset.ParseExact(Text(m,"publishedAt"),"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal);
        var expires=DateTimeOffset.ParseExact(Text(m,"expiresAt"),"yyyy-MM-dd'T'HH:mm:ss'Z'",CultureInfo.InvariantCulture,DateTimeStyles.AssumeUniversal);
        // Allows five minutes of clock skew each way. With a clock of 12:00, publishedAt 12:03
        // passes but 12:06 fails, and expiresAt 11:56 passes but 11:55 fails.
        if(Text(m,"channel")!="stable"||expires<=published||published>checkedAt.AddMinutes(5)||expires<=checkedAt.AddMinutes(-5))throw new FormatException("expired");
        if(!m.GetProperty("releases").TryGetProperty(platform,out var r))return null;
        var version=Text(r,"version");var build=r.GetProperty("build").GetUInt32();var minimum=Text(r,"minimumOS");var url=Text(r,"downloadUrl");
        var minimumParts=VersionParts(minimum);
        // Only these two platforms map to an extension, and any other platform with an entry
        // throws on the next line.
        var expectedExtension=platform=="macos-universal"?".dmg":platform=="windows-x64"?".exe":null;
        var downloadUri=DownloadUri(url,hosts);
        if(expectedExtension==null||downloadUri==null||!downloadUri.AbsolutePath.EndsWith(expectedExtension,StringComparison.OrdinalIgnoreCase))throw new FormatException("package extension");
        if(build==0||VersionParts(version)==null||minimumParts==null||DownloadUri(url,hosts)==null)throw new FormatException("release");
        // Note keys are limited to "tr" and "en", and each note is capped at 2000 runes, so a
        // surrogate pair counts once.
        var notes=new Dictionary<string,string>();foreach(var p in r.GetProperty("notes").EnumerateObject()){var text=p.Value.GetString()??throw new FormatException("note");if((p.Name!="tr"&&p.Name!="en")||text.EnumerateRunes().Count()>2000)throw new FormatException("notes");notes[p.Name]=text;}
        // An equal build passes, so the same manifest can be fetched again without tripping replay
        // protection.
        if(build<highestBuild)throw new FormatException("replay");
        // An os value with a revision component compares above the same three parts, so
        // 10.0.19045.0 meets a minimum of 10.0.19045.
        if(os<new Version((int)minimumParts[0],(int)minimumParts[1],(int)minimumParts[2]))throw new NotSupportedException("minimum OS");
        return new(version,build,minimum,url,notes);
    }
}

public sealed class HostUpdateService:IDisposable
{
    /// <summary>
    /// Persisted as JSON. HighestBuild is the replay floor, DeferredBuild and DeferredAt record the
    /// last deferral, and LastCheck is written after each successful parse.
    /// </summary>
    sealed class State{public uint HighestBuild{get;set;}public uint DeferredBuild{get;set;}public DateTimeOffset DeferredAt{get;set;}public DateTimeOffset LastCheck{get;set;}}
    private readonly HttpClient client;private readonly Func<DateTimeOffset> clock;private readonly byte[] key;private readonly uint installedBuild;private readonly Version os;private readonly CancellationTokenSource shutdown=new();private readonly string statePath;private State state=new();
    public HostUpdateRelease Release{get;private set;}public string Message{get;private set;}public bool Checking=>Volatile.Read(ref checking)==1;public event Action Changed;
    public HostUpdateService():this(null,null,null,null,null,null){}
    internal HostUpdateService(HttpClient http,string stateFile,Func<DateTimeOffset> now,byte[] testKey,uint? currentBuild,Version operatingSystem)
    {
        // The default client sends no cookies or credentials, follows no redirects and times out
        // after 10 seconds. The installed build is the assembly version's revision, or 0.
        client=http??new(new HttpClientHandler{UseCookies=false,UseDefaultCredentials=false,AllowAutoRedirect=false}){Timeout=TimeSpan.FromSeconds(10)};statePath=stateFile??Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"Pelbevan","update-state.json");clock=now??(()=>DateTimeOffset.UtcNow);key=testKey;installedBuild=currentBuild??(uint)(typeof(HostUpdateService).Assembly.GetName().Version?.Revision??0);os=operatingSystem??Environment.OSVersion.Version;
        // A state file over 64 KiB, or one that is missing or unreadable, leaves a fresh State.
        try{if(new FileInfo(statePath).Length<=64*1024)state=JsonSerializer.Deserialize<State>(File.ReadAllText(statePath))??new();}catch{}
    }
    /// <summary>
    /// Writes to a .tmp file and then moves it over the old one, so a failed write leaves the
    /// previous state intact. All errors are swallowed.
    /// </summary>
    private void Save(){try{Directory.CreateDirectory(Path.GetDirectoryName(statePath)!);var temporary=statePath+".tmp";File.WriteAllText(temporary,JsonSerializer.Serialize(state));File.Move(temporary,statePath,true);}catch{}}
    /// <summary>
    /// True when the release differs from the deferred build or 24 hours have passed. After build
    /// 120 is deferred at 09:00, the reminder is false at 08:59 the next day and true at 09:00.
    /// </summary>
    public bool ReminderDue=>Release!=null&&(state.DeferredBuild!=Release.Build||clock()-state.DeferredAt>=TimeSpan.FromHours(24));
    private int checking,disposed;
    public async Task Check(bool manual=false)
    {
        // Clearing Message and raising Changed here lets listeners see Checking as true.
        if(Volatile.Read(ref disposed)==1||Interlocked.CompareExchange(ref checking,1,0)!=0)return;Message=null;Changed?.Invoke();
        // The body is read in 4 KiB chunks and rejected past 65536 bytes, matching Parse's limit.
        try{using var timeout=CancellationTokenSource.CreateLinkedTokenSource(shutdown.Token);timeout.CancelAfter(TimeSpan.FromSeconds(10));using var response=await client.GetAsync(HostUpdateManifest.Endpoint,HttpCompletionOption.ResponseHeadersRead,timeout.Token);response.EnsureSuccessStatusCode();if(response.RequestMessage?.RequestUri?.AbsoluteUri!=HostUpdateManifest.Endpoint)throw new FormatException();using var stream=await response.Content.ReadAsStreamAsync(timeout.Token);using var data=new MemoryStream();var buffer=new byte[4096];int n;while((n=await stream.ReadAsync(buffer,timeout.Token))>0){if(data.Length+n>65536)throw new FormatException();data.Write(buffer,0,n);}
        // HighestBuild rises to any parsed build even when that build is not newer than the
        // installed one. Release is exposed only when it is newer.
        var release=HostUpdateManifest.Parse(data.ToArray(),"windows-x64",os,state.HighestBuild,clock(),key);if(release!=null)state.HighestBuild=release.Build;state.LastCheck=clock();Save();Release=release!=null&&release.Build>installedBuild?release:null;
        // Messages are set only for manual checks, so automatic failures stay silent.
        if(manual&&Release==null)Message="UpdateCurrent";}
        catch(NotSupportedException){if(manual)Message="UpdateRequiresOS";}
        catch{if(manual)Message="UpdateUnavailable";}
        finally{Volatile.Write(ref checking,0);if(Volatile.Read(ref disposed)==0)Changed?.Invoke();}
    }
    public void Later(){if(Release==null)return;state.DeferredBuild=Release.Build;state.DeferredAt=clock();Save();Changed?.Invoke();}
    /// <summary>
    /// Revalidates the URL against the default hosts and opens it through the shell. It then defers
    /// the release so the reminder waits 24 hours.
    /// </summary>
    public void Download(){if(Release!=null&&HostUpdateManifest.DownloadUri(Release.DownloadUrl) is {} uri){Process.Start(new ProcessStartInfo(uri.AbsoluteUri){UseShellExecute=true});Later();}}
    /// <summary>
    /// Safe to call twice, since only the first call cancels the shutdown token that every check's
    /// timeout is linked to.
    /// </summary>
    public void Dispose(){if(Interlocked.Exchange(ref disposed,1)==1)return;shutdown.Cancel();client.Dispose();shutdown.Dispose();}
}
