/*
 * Describes each game setting the editor exposes, with its label, category and either a numeric
 * range, a fixed option list or a toggle, and supplies a default for each. CreateDefaultSettings
 * and EditorSettings build the editable JsonObject from a server config, and Validate checks one
 * key and value against its field. Minute fields are stored in units where one minute is
 * 60,000,000,000, so the 30-minute day default is 1,800,000,000,000.
 */
using System.Buffers.Binary;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
namespace BrireZa.Core;
/// <summary>
/// Min and Max apply only to numeric fields; Options marks a choice field, Toggle a boolean,
/// Minutes a value stored in the large minute unit and checked after conversion, and Integer a
/// number that must be whole.
/// </summary>
public record GameField(string Key,string Label,string Category,double Min=0,double Max=0,string[]? Options=null,bool Toggle=false,bool Minutes=false,bool Integer=false);
/// <summary>공식 게임 설정 이름, 기본값과 UI 범위입니다.</summary>
public static class GameplaySchema
{
 /// <summary>표시 순서인 전체 설정 필드입니다.</summary>
 public static readonly GameField[]Fields=[
 new("playerHealthFactor","체력","플레이어",.25,4),new("playerManaFactor","마나","플레이어",.25,4),new("playerStaminaFactor","스태미나","플레이어",.25,4),new("playerBodyHeatFactor","체온","플레이어",.5,2),new("playerDivingTimeFactor","잠수 시간","플레이어",.5,2),new("enableDurability","무기 내구도","플레이어",Toggle:true),new("enableStarvingDebuff","굶주림","플레이어",Toggle:true),new("foodBuffDurationFactor","음식 효과","플레이어",.5,2),new("fromHungerToStarving","굶주림 대기 · 분","플레이어",5,20,Minutes:true),new("tombstoneMode","사망 시 드롭","플레이어",Options:["AddBackpackMaterials","Everything","NoTombstone"]),
 new("shroudTimeFactor","안개 체류","환경",.5,2),new("dayTimeDuration","낮 · 분","환경",2,60,Minutes:true),new("nightTimeDuration","밤 · 분","환경",2,60,Minutes:true),new("weatherFrequency","날씨 빈도","환경",Options:["Disabled","Rare","Normal","Often"]),new("enableGliderTurbulences","글라이더 난기류","환경",Toggle:true),new("curseModifier","안개 저주","환경",Options:["Easy","Normal","Hard"]),new("fishingDifficulty","낚시 난이도","환경",Options:["VeryEasy","Easy","Normal","Hard","VeryHard"]),new("flameLevelFogRemoval","안개 속 제단 설치 · 화염 레벨","환경",0,20,Integer:true),new("miningDamageFactor","채광 효과","생산",.5,2),new("plantGrowthSpeedFactor","식물 성장","생산",.25,2),new("resourceDropStackAmountFactor","자원 획득","생산",.25,2),new("factoryProductionSpeedFactor","생산 시간","생산",.25,2),new("perkUpgradeRecyclingFactor","무기 재활용","생산",0,1),new("perkCostFactor","강화 비용","생산",.25,2),
 new("experienceCombatFactor","전투 경험치","경험치",.25,2),new("experienceMiningFactor","채광 경험치","경험치",0,2),new("experienceExplorationQuestsFactor","탐험 경험치","경험치",.25,2),
 new("randomSpawnerAmount","적 출현량","전투",Options:["Few","Normal","Automatic","Many","Extreme"]),new("aggroPoolAmount","동시 공격","전투",Options:["Few","Normal","Many","Extreme"]),new("enemyDamageFactor","적 공격력","전투",.25,5),new("enemyHealthFactor","적 체력","전투",.25,4),new("enemyStaminaFactor","적 스태미나","전투",.5,2),new("enemyPerceptionRangeFactor","적 감지 범위","전투",.5,2),new("bossDamageFactor","보스 공격력","전투",.2,5),new("bossHealthFactor","보스 체력","전투",.2,5),new("threatBonus","공격 빈도","전투",.25,4),new("pacifyAllEnemies","선제 공격 억제","전투",Toggle:true),new("tamingStartleRepercussion","길들이기 실패","환경",Options:["KeepProgress","LoseSomeProgress","LoseAllProgress"])];
 /// <summary>설정 항목의 기본값입니다.</summary>
 public static JsonNode DefaultValue(GameField field)=>field.Key switch{
  "enableDurability" or "enableGliderTurbulences"=>JsonValue.Create(true),"pacifyAllEnemies" or "enableStarvingDebuff"=>JsonValue.Create(false),"fromHungerToStarving"=>JsonValue.Create(10L*60_000_000_000),"dayTimeDuration"=>JsonValue.Create(30L*60_000_000_000),"nightTimeDuration"=>JsonValue.Create(12L*60_000_000_000),"flameLevelFogRemoval"=>JsonValue.Create(11),"perkUpgradeRecyclingFactor"=>JsonValue.Create(.5),"tombstoneMode"=>JsonValue.Create("AddBackpackMaterials"),"tamingStartleRepercussion"=>JsonValue.Create("LoseSomeProgress"),_=>field.Options is null?JsonValue.Create(1.0):JsonValue.Create("Normal")};
 /// <summary>기존 설정을 복제한 뒤 모든 항목을 기본값으로 채웁니다.</summary>
 public static JsonObject CreateDefaultSettings(JsonObject? existing=null)
 {
  // Deep-cloning leaves the caller's object untouched and keeps keys the schema does not list.
  var settings=existing is null?new JsonObject():(JsonObject)existing.DeepClone();
  // Every schema key is overwritten, discarding stored values; each default lies inside its
  // field's range or option list, with unlisted numeric fields getting 1.0 and unlisted choice
  // fields Normal.
  foreach(var f in Fields)settings[f.Key]=DefaultValue(f);
  return settings;
 }
 /// <summary>편집할 게임 설정 사본을 만들며, 기본 프리셋이면 기본값으로 채웁니다.</summary>
 public static JsonObject EditorSettings(JsonObject config)
 {
  var source=config["gameSettings"]as JsonObject;
  // A missing preset counts as Default and yields schema defaults over the stored settings; any
  // other preset returns a copy of gameSettings as is, or an empty object when absent. A preset
  // that is not a JSON string makes GetValue throw.
  return(config["gameSettingsPreset"]?.GetValue<string>()??"Default")=="Default"?CreateDefaultSettings(source):source is null?new JsonObject():(JsonObject)source.DeepClone();
 }
 /// <summary>설정 값이 서버에 해를 주지 않는 범위인지 확인합니다.</summary>
 public static void Validate(string key,JsonNode? value)
 {
  // Keys not in the schema pass without checks; a null value for a known key is rejected.
  var f=Fields.FirstOrDefault(x=>x.Key==key);if(f is null)return;if(value is null)throw new InvalidDataException(f.Label+" 값을 확인하세요.");
  // Toggles must hold a JSON boolean or GetValue throws; choice values are matched
  // case-sensitively against Options using their unquoted text.
  if(f.Toggle){value.GetValue<bool>();return;}if(f.Options is not null){var text=value.ToString();if(!f.Options.Contains(text))throw new InvalidDataException(f.Label+" 선택을 확인하세요.");return;}
  // The value must be a JSON number, so a quoted number throws; minute values are divided back,
  // e.g. 600,000,000,000 becomes 10 and passes 5 to 20, while flameLevelFogRemoval 11.5 fails the
  // whole-number check.
  var n=JsonSerializer.Deserialize<double>(value.ToJsonString());if(f.Minutes)n/=60000000000.0;if(!double.IsFinite(n)||n<f.Min||n>f.Max)throw new InvalidDataException($"{f.Label}: {f.Min}~{f.Max}");if(f.Integer&&n!=Math.Truncate(n))throw new InvalidDataException(f.Label+": 정수로 입력하세요.");
 }
}
