/*
 * Defines the JSON messages of the companion protocol, each with a Valid check that is not
 * serialized. It also holds the gate that decides which action requests to accept. A snapshot
 * carries tiles, telemetry and notices. CompanionIcon.Chunks splits tile PNGs into 6144-byte
 * parts. CompanionActionGate must be activated with a session, a revision and the tile ids before
 * Accept can return true. RenewLease switches to a new session while still honoring requests from
 * the one it replaced.
 */
using System;using System.Collections.Generic;using System.Linq;using System.Text.Json.Serialization;using System.Buffers.Binary;namespace DalreRo;
public sealed class CompanionTile{public string Id{get;set;}="";public string Title{get;set;}="";public string Symbol{get;set;}="app";public string Kind{get;set;}="application";public string? LocalizationKey{get;set;}
public string? ShortcutHint{get;set;}
public byte[]? IconPNG{get;set;}
/// <summary>
/// Id must be a hyphenated GUID ("D" format). Title and Symbol must be 1–48 chars, and
/// LocalizationKey, if set, must be one of the listed keys.
/// </summary>
[JsonIgnore]public bool Valid=>(LocalizationKey is null||new[]{"Copy","Paste","Cut","Undo","Redo","Save","Select all","Find","Capture selection","Capture screen","Screenshot tools","Show desktop"}.Contains(LocalizationKey))&&(ShortcutHint is null||(ShortcutHint.Length<=32&&!ShortcutHint.Any(char.IsControl)))&&(IconPNG is null||ValidIcon(IconPNG))&&Guid.TryParseExact(Id,"D",out _)&&Title is {Length:>0 and<=48}&&!Title.Any(char.IsControl)&&Symbol is {Length:>0 and<=48}&&Kind is "application" or "shortcut" or "media";
/// <summary>
/// The length check comes first so that the reads at offsets 12–23 stay in bounds. It then needs
/// the fixed 8-byte signature, the IHDR chunk type at offset 12, and a big-endian width and height,
/// each 1–128.
/// </summary>
public static bool ValidIcon(byte[] data)=>data.Length is >=24 and<=32768&&data.Take(8).SequenceEqual(new byte[]{137,80,78,71,13,10,26,10})&&System.Text.Encoding.ASCII.GetString(data,12,4)=="IHDR"&&BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(16,4))is>=1 and<=128&&BinaryPrimitives.ReadUInt32BigEndian(data.AsSpan(20,4))is>=1 and<=128;}
/// <summary>
/// Every field is optional. NaN fails the IsFinite checks, and used memory may not exceed total
/// memory when both are present.
/// </summary>
public sealed class CompanionTelemetry{public string? ThermalState{get;set;}public double? CpuPercent{get;set;}public ulong? MemoryUsedBytes{get;set;}public ulong? MemoryTotalBytes{get;set;}public double? NetworkBytesPerSecond{get;set;}[JsonIgnore]public bool Valid=>(ThermalState is null||ThermalState is "nominal" or "fair" or "serious" or "critical")&&(CpuPercent is null||(double.IsFinite(CpuPercent.Value)&&CpuPercent is>=0 and<=100))&&(NetworkBytesPerSecond is null||(double.IsFinite(NetworkBytesPerSecond.Value)&&NetworkBytesPerSecond is>=0 and<=1_000_000_000_000))&&(MemoryUsedBytes is null or<=9_223_372_036_854_775_807)&&(MemoryTotalBytes is null or<=9_223_372_036_854_775_807)&&(MemoryUsedBytes is null||MemoryTotalBytes is null||MemoryUsedBytes<=MemoryTotalBytes);}
public sealed class CompanionNotice{public string Id{get;set;}=Guid.NewGuid().ToString().ToUpperInvariant();public string Source{get;set;}="Pelbevan";public string Title{get;set;}="";public string Body{get;set;}="";[JsonIgnore]public bool Valid=>Guid.TryParseExact(Id,"D",out _)&&Source is{Length:<=64}&&Title is{Length:<=128}&&Body is{Length:<=512};}
public sealed class CompanionSnapshot{public int Version{get;set;}=1;public string SessionID{get;set;}="";public int Revision{get;set;}public List<CompanionTile>Tiles{get;set;}=new();public CompanionTelemetry Telemetry{get;set;}=new();public List<CompanionNotice>Notices{get;set;}=new();public string NotificationSupport{get;set;}="pelbevan";public bool ActionsAllowed{get;set;}
/// <summary>
/// Tiles is null-checked before Sum, and the ?. operators keep Sum from throwing on null tiles. The
/// icons of all tiles together may not exceed 6144 bytes, tile ids must be distinct, and Telemetry
/// must be present and valid.
/// </summary>
[JsonIgnore]public bool Valid=>Version==1&&Guid.TryParseExact(SessionID,"D",out _)&&Revision>=0&&Tiles is not null&&Tiles.Sum(t=>t?.IconPNG?.Length??0)<=6144&&Tiles.Count is<=16&&Tiles.All(t=>t is not null&&t.Valid)&&Tiles.Select(t=>t.Id).Distinct().Count()==Tiles.Count&&(Telemetry?.Valid??false)&&Notices is not null&&Notices.Count<=8&&Notices.All(n=>n is not null&&n.Valid)&&NotificationSupport is "pelbevan" or "system" or "permissionRequired" or "unavailable";}
public sealed class CompanionRequest{public string SessionID{get;set;}="";public int Revision{get;set;}public string RequestID{get;set;}="";public string ActionID{get;set;}="";
[JsonIgnore]public bool Valid=>Guid.TryParseExact(SessionID,"D",out _)&&Guid.TryParseExact(RequestID,"D",out _)&&Guid.TryParseExact(ActionID,"D",out _)&&Revision>=0;}
/// <summary>
/// _requests maps each accepted RequestID, compared case-insensitively, to the session that sent
/// it, so a repeated request is refused.
/// </summary>
public sealed class CompanionActionGate{private string?_session;private HashSet<string>_actions=new();private readonly Dictionary<string,string>_requests=new(StringComparer.OrdinalIgnoreCase);
private int _revision;private long?_last;private long _issuedAt,_previousIssuedAt;private string?_previousSession;
public void Activate(string session,int revision,IEnumerable<CompanionTile>tiles,long issuedAt=0){_previousSession=null;_issuedAt=issuedAt;_session=session;_revision=revision;_actions=tiles.Select(t=>t.Id).ToHashSet();_requests.Clear();_last=null;}
/// <summary>
/// By the time the filter runs, _session already holds the new id, so requests from both the new
/// and the previous session are kept.
/// </summary>
public void RenewLease(string session,long issuedAt){if(session==_session)return;_previousSession=_session;_previousIssuedAt=_issuedAt;_session=session;_issuedAt=issuedAt;foreach(var id in _requests.Where(entry=>entry.Value!=_session&&entry.Value!=_previousSession).Select(entry=>entry.Key).ToArray())_requests.Remove(id);}
public void Deactivate(){_previousSession=null;_session=null;_actions.Clear();_requests.Clear();_last=null;}
/// <summary>
/// A request must come from the current or previous session, within 5000 of that session's issue
/// time, and at least 150 after the last accepted request. For example, with issuedAt 1000, now
/// 6000 passes and 6001 fails. With last 2000, now 2149 fails and 2150 passes.
/// </summary>
public bool Accept(CompanionRequest request,bool enabled,long now){long? issued=request.SessionID==_session?_issuedAt:request.SessionID==_previousSession?_previousIssuedAt:null;if(issued is not null&&enabled&&now>=issued.Value&&now-issued.Value<=5000&&request.Valid&&request.Revision==_revision&&_actions.Contains(request.ActionID)&&!_requests.ContainsKey(request.RequestID)&&_requests.Count<4096&&(_last is null||(now>=_last&&now-_last.Value>=150))){_requests.Add(request.RequestID,request.SessionID);_last=now;return true;}return false;}}
public sealed class CompanionIcon{public string TileID{get;set;}="";public int Revision{get;set;}public int? Part{get;set;}public int? Parts{get;set;}public byte[]Png{get;set;}=Array.Empty<byte>();
/// <summary>
/// A missing Parts means a single part, which must be a whole valid PNG. In a multi-part icon,
/// every part except the last must be exactly 6144 bytes.
/// </summary>
[JsonIgnore]public bool Valid=>Guid.TryParseExact(TileID,"D",out _)&&Revision>=0&&((Parts??1) is>=1 and<=6)&&(Part??0)>=0&&(Part??0)<(Parts??1)&&Png is{Length:>0 and<=6144}&&((Parts??1)!=1?Png.Length==6144||(Part??0)==(Parts??1)-1:CompanionTile.ValidIcon(Png));
/// <summary>
/// count rounds up, so a 10000-byte PNG gives (10000+6143)/6144 = 2 parts, of 6144 and 3856 bytes.
/// The 32768-byte icon limit gives at most 6 parts. A single chunk leaves Part and Parts null.
/// </summary>
public static IEnumerable<CompanionIcon>Chunks(string tileID,int revision,byte[]png){if(!CompanionTile.ValidIcon(png))yield break;int count=(png.Length+6143)/6144;for(int i=0;i<count;i++)yield return new(){TileID=tileID,Revision=revision,Png=png.Skip(i*6144).Take(6144).ToArray(),Part=count>1?i:null,Parts=count>1?count:null};}
}
