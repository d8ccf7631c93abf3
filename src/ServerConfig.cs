/*
 * Reads, defaults, patches, validates and masks the game server's JSON file in the profile's
 * install folder. Load falls back to Defaults when no file exists. SavePatch merges changes onto
 * the loaded document, validates the result and writes it through SafeFiles.AtomicText. ShareSafe
 * returns a masked deep copy for display.
 */
using System.Net; using System.Net.Sockets;
using System.Text.Json; using System.Text.Json.Nodes;

namespace BrireZa.Core;

public sealed class ServerConfig{private Profile profile;public ServerConfig(Profile profile){this.profile=profile;}
 public string FilePath=>Path.Combine(profile.Install,"enshrouded_server.json");
 public JsonObject Load(){if(!File.Exists(FilePath))return Defaults();return JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject ?? throw new InvalidDataException("서버 JSON 형식을 확인하세요.");}
 public JsonObject Defaults(){return new JsonObject{
  ["name"]="BrireZa",["saveDirectory"]=Path.Combine(profile.Data,"savegame"),["logDirectory"]=Path.Combine(profile.Data,"logs"),
  ["ip"]="0.0.0.0",["queryPort"]=15637,["slotCount"]=16,["voiceChatMode"]="Proximity",["enableVoiceChat"]=false,["enableTextChat"]=true,
  ["gameSettingsPreset"]="Default",
  ["userGroups"]=new JsonArray(Group("Admin",true),Group("Friend",false)),
 };}
 /// <summary>
 /// Each group gets 24 hex characters from 12 random bytes. Only a non-admin group named Guest,
 /// ignoring case and surrounding spaces, gets an empty password. Only admin groups can kick, ban
 /// and extend bases.
 /// </summary>
 public static JsonObject Group(string name,bool admin){return new JsonObject{
  ["name"]=name,["password"]=IsGuestGroup(name)&&!admin?"":Convert.ToHexString(System.Security.Cryptography.RandomNumberGenerator.GetBytes(12)),
  ["canKickBan"]=admin,["canAccessInventories"]=true,["canEditWorld"]=true,["canEditBase"]=true,["canExtendBase"]=admin,["reservedSlots"]=0};}
 public static bool IsGuestGroup(string name)=>StringComparer.OrdinalIgnoreCase.Equals(name.Trim(),"Guest");
 /// <summary>
 /// A relative value is taken from the install folder, so "logs" under install D:\srv resolves to
 /// D:\srv\logs.
 /// </summary>
 public string Resolve(JsonObject doc,string key,string fallback){var value=doc[key]?.GetValue<string>() ?? fallback;return Path.GetFullPath(Path.IsPathRooted(value)?value:Path.Combine(profile.Install,value));}
 /// <summary>
 /// gameSettings entries are merged key by key, so untouched settings survive, while other keys are
 /// replaced by deep copies. Choosing the Default preset rebuilds gameSettings from GameplaySchema.
 /// Nothing is written if Validate throws.
 /// </summary>
 public void SavePatch(JsonObject changes,bool running){if(running)throw new InvalidOperationException("서버를 먼저 종료하세요.");var doc=Load();foreach(var item in changes)if(item.Key is "gameSettings" && item.Value is JsonObject overrides){var settings=doc["gameSettings"] as JsonObject ?? new JsonObject();foreach(var setting in overrides)settings[setting.Key]=setting.Value?.DeepClone();doc["gameSettings"]=settings;}else doc[item.Key]=item.Value?.DeepClone();if(changes["gameSettingsPreset"]?.GetValue<string>()=="Default")doc["gameSettings"]=GameplaySchema.CreateDefaultSettings(doc["gameSettings"] as JsonObject);Validate(doc);SafeFiles.AtomicText(FilePath,doc.ToJsonString(Store.Json));}
 /// <summary>
 /// Missing fields take the same values as Defaults. Group names must differ ignoring case, and
 /// passwords must differ across groups, so at most one group has an empty password. Each
 /// reservedSlots must lie in 0..slotCount, and so must their sum, so two groups reserving 10 each
 /// with 16 slots fail.
 /// </summary>
 public static void Validate(JsonObject doc){if(string.IsNullOrWhiteSpace(doc["name"]?.GetValue<string>()))throw new InvalidDataException("서버 이름을 입력하세요.");var slots=doc["slotCount"]?.GetValue<int>() ?? 16;if(slots<1||slots>16)throw new InvalidDataException("인원은 1~16명입니다.");int port=doc["queryPort"]?.GetValue<int>() ?? 15637;if(port<1024||port>65535)throw new InvalidDataException("포트는 1024~65535입니다.");if(!IPAddress.TryParse(doc["ip"]?.GetValue<string>() ?? "0.0.0.0",out var address)||address.AddressFamily!=AddressFamily.InterNetwork)throw new InvalidDataException("IPv4 주소를 입력하세요.");string[] presets=["Default","Relaxed","Hard","Survival","Custom"];if(!presets.Contains(doc["gameSettingsPreset"]?.GetValue<string>() ?? "Default"))throw new InvalidDataException("난이도 프리셋을 확인하세요.");if(doc["userGroups"] is JsonArray array){var names=new HashSet<string>(StringComparer.OrdinalIgnoreCase);int reserved=0;var guestPasswords=new HashSet<string>();if(array.Count==0)throw new InvalidDataException("권한 그룹을 하나 이상 남겨주세요.");foreach(var node in array){if(node is not JsonObject item)throw new InvalidDataException("그룹 형식을 확인하세요.");if(string.IsNullOrWhiteSpace(item["name"]?.GetValue<string>())||!names.Add(item["name"].GetValue<string>()))throw new InvalidDataException("그룹 이름은 서로 달라야 합니다.");var password=item["password"]?.GetValue<string>() ?? "";if(password.Length==0&&!IsGuestGroup(item["name"].GetValue<string>()))throw new InvalidDataException("Guest 외의 그룹에는 비밀번호를 입력하세요.");if(!guestPasswords.Add(password))throw new InvalidDataException("그룹별로 서로 다른 비밀번호를 입력하세요.");var count=item["reservedSlots"]?.GetValue<int>() ?? 0;if(count<0||count>slots)throw new InvalidDataException("예약 슬롯을 확인하세요.");reserved+=count;}if(reserved>slots)throw new InvalidDataException("예약 슬롯 합계가 최대 인원을 초과했습니다.");}if(doc["gameSettings"] is JsonObject values)foreach(var setting in values)GameplaySchema.Validate(setting.Key,setting.Value);}
 public static JsonObject ShareSafe(JsonObject doc){var clone=(JsonObject)doc.DeepClone();Mask(clone);return clone;}
 /// <summary>
 /// A key containing password, token or webhook, in any case, has its whole value replaced with a
 /// placeholder. Other values are searched recursively through objects and arrays.
 /// </summary>
 internal static void Mask(JsonNode node){if(node is JsonObject o)foreach(var key in o.Select(x=>x.Key).ToArray()){if(key.Contains("password",StringComparison.OrdinalIgnoreCase)||key.Contains("token",StringComparison.OrdinalIgnoreCase)||key.Contains("webhook",StringComparison.OrdinalIgnoreCase))o[key]="[숨김]";else Mask(o[key]!);}else if(node is JsonArray a)foreach(var item in a)Mask(item!);}}
