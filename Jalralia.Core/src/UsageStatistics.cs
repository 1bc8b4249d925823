/*
 * Keeps capture counts per day, per capture method and per annotation tool, plus when each
 * achievement was unlocked. Recording a capture or an edit raises counts with overflow checks,
 * then re-tests the achievement thresholds and returns only the ids newly unlocked by that call.
 * Day keys are invariant yyyy-MM-dd strings, so ordinal comparison orders them by date. Validate
 * rejects overflowing sums, negative counts and malformed day keys, and replaces null dictionaries
 * with empty ones.
 */
using System.Globalization;
using System.Text.Json.Serialization;
namespace Jalralia.Core;
public sealed class UsageStatistics
{
  public Dictionary<string,long> CapturesByDay { get; set; } = new();
  public Dictionary<string,long> CaptureMethods { get; set; } = new();
  public Dictionary<string,long> AnnotationTools { get; set; } = new();
  public Dictionary<string,DateTime> Unlocked { get; set; } = new();
  public long Total => CapturesByDay.Values.Sum();
  static string Day(DateTime d)=>d.ToString("yyyy-MM-dd",CultureInfo.InvariantCulture);
  public long Today(DateTime now)=>CapturesByDay.GetValueOrDefault(Day(now));
  public long ThisWeek(DateTime now)
  {
    // The week starts on Monday: Sunday (0) steps back 6 days, and Wednesday (3) steps back 2.
    var d=now.Date.AddDays(-(((int)now.DayOfWeek+6)%7));
    return CapturesByDay.Where(p=>string.CompareOrdinal(p.Key,Day(d))>=0 && string.CompareOrdinal(p.Key,Day(d.AddDays(7)))<0)
      .Sum(p=>p.Value);
  }
  public long ThisMonth(DateTime now)=>CapturesByDay.Where(p=>p.Key.StartsWith(now.ToString("yyyy-MM-",CultureInfo.InvariantCulture),StringComparison.Ordinal)).Sum(p=>p.Value);
  /// <summary>
  /// Ties go to the earliest day, since the keys sort by date.
  /// </summary>
  public string BestDay=>CapturesByDay.OrderByDescending(p=>p.Value).ThenBy(p=>p.Key).Select(p=>p.Key).FirstOrDefault()??"No captures yet";
  static string Favourite(Dictionary<string,long> values)=>values.OrderByDescending(p=>p.Value).ThenBy(p=>p.Key).Select(p=>p.Key).FirstOrDefault()??"None yet";
  public string FavouriteMethod=>Favourite(CaptureMethods);
  public string FavouriteTool=>Favourite(AnnotationTools);
  public List<string> RecordCapture(string method,DateTime now)
  {
    var d=Day(now);CapturesByDay[d]=checked(CapturesByDay.GetValueOrDefault(d)+1);CaptureMethods[method]=checked(CaptureMethods.GetValueOrDefault(method)+1);
    return CheckAchievements(now);
  }
  public List<string> RecordEdit(string?addedTool,int edits,DateTime now)
  {
    if(!string.IsNullOrEmpty(addedTool))AnnotationTools[addedTool]=checked(AnnotationTools.GetValueOrDefault(addedTool)+1);
    // The perfectionist check runs after the threshold checks and adds its id to the same list.
    var r=CheckAchievements(now);if(edits>=15)Unlock("perfectionist",now,r);return r;
  }
  void Unlock(string id,DateTime now,List<string> result)
  {
    // TryAdd keeps the first unlock time, so each id is reported only once.
    if(Unlocked.TryAdd(id,now))result.Add(id);
  }
  public List<string> CheckAchievements(DateTime now)
  {
    var r=new List<string>();
    foreach(var n in new[]{10,50,100,250,500,1000})if(Total>=n)Unlock($"captures-{n}",now,r);
    foreach(var n in new[]{50,100})if(ThisWeek(now)>=n)Unlock($"weekly-{n}",now,r);
    if(AnnotationTools.GetValueOrDefault("Arrow")>=500)Unlock("arrow-addict",now,r);
    if(now.DayOfWeek==DayOfWeek.Friday && Today(now)>=50)Unlock("friday-survivor",now,r);
    return r;
  }
  public void Validate()
  {
    try
    {
      checked
      {
        // Summing inside checked throws OverflowException, which the catch rethrows as
        // InvalidOperationException; a null dictionary counts as zero here and is replaced only
        // afterwards.
        var captures=CapturesByDay?.Values.Sum()??0L;
        if(captures > 9223372036853775807 || (CaptureMethods?.Values.Sum()??0L) > 9223372036853775807 || (AnnotationTools?.Values.Sum()??0L) > 9223372036853775807)
          throw new InvalidOperationException("Excessive statistics counts.");
      }
    }
    catch(OverflowException ex){throw new InvalidOperationException("Statistics counts overflow.",ex);}
    CapturesByDay??=new(); CaptureMethods??=new(); AnnotationTools??=new(); Unlocked??=new();
    // Each day key must parse exactly as yyyy-MM-dd and no count may be negative; the Unlocked
    // times are not checked.
    if(CapturesByDay.Any(p=>!DateTime.TryParseExact(p.Key,"yyyy-MM-dd",CultureInfo.InvariantCulture,DateTimeStyles.None,out _)||p.Value<0) || CaptureMethods.Values.Any(v=>v<0) || AnnotationTools.Values.Any(v=>v<0))throw new InvalidOperationException("Invalid local statistics.");
  }
}
