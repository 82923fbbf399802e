namespace ElmeRo.Core.Security;

using ElmeRo.Core.Models;

/// <summary>
/// Дисплей данных входов за пределами самих VM: чип статуса, сводка устройства,
/// фильтровые списки перечислений.
/// </summary>
public static class SessionMath
{
   /// <summary>
   /// These lists only feed filter choices; IsOpen and StatusAccent also accept "idle", which is
   /// not listed here.
   /// </summary>
   public static readonly IReadOnlyList<string> Statuses = ["online", "open", "ended", "expired"];
   public static readonly IReadOnlyList<string> DeviceTypes = ["desktop", "mobile", "tablet", "bot", "unknown"];
   public static readonly IReadOnlyList<string> Surfaces = ["admin", "gym", "windows", "mobile", "legacy"];
   public static readonly IReadOnlyList<string> Presences = ["online", "signed_in", "signed_out"];

   /// <summary>Открыта ли сессия на дисплее: без EndedAt и со статусом
   /// online, open или idle.</summary>
   public static bool IsOpen(AuthSession s) =>
      string.IsNullOrEmpty(s.EndedAt) && s.Status is "online" or "open" or "idle";

   /// <summary>
   /// Any status not matched below, including "ended" and null, gets the gray accent.
   /// </summary>
   public static string StatusAccent(string status) => status switch
   {
      "online" => "Accent.Green",
      "open" => "Accent.Blue",
      "idle" => "Accent.Yellow",
      "expired" => "Accent.Brand",
      _ => "Accent.Gray",
   };

   // Сводка устройства: "browser version · os version" либо "vVersion";
   // нет данных — прочерк.
   public static string DeviceSummary(AuthSession s)
   {
      // Distinct drops a repeated part, such as a device text equal to the OS text. Blank parts
      // are skipped, so a version without its name never shows.
      var parts = new[] { WithVersion(s.Browser, s.BrowserVersion), WithVersion(s.Os, s.OsVersion), s.Device }
         .Where(static p => !string.IsNullOrWhiteSpace(p))
         .Distinct()
         .ToList();
      // The app version is used only when browser, OS and device are all blank.
      if (parts.Count == 0 && !string.IsNullOrWhiteSpace(s.AppVersion)) return "v" + s.AppVersion;
      return parts.Count == 0 ? "—" : string.Join(" · ", parts);
   }

   /// <summary>
   /// A version without a name gives null, so the pair is dropped rather than shown as a bare
   /// number.
   /// </summary>
   static string? WithVersion(string? name, string? version) =>
      string.IsNullOrWhiteSpace(name) ? null
         : string.IsNullOrWhiteSpace(version) ? name
         : name + " " + version;

   /// <summary>Онлайн ли присутствие или статус: сравнение со значением "online".</summary>
   public static bool IsOnline(string? presenceOrStatus) => presenceOrStatus == "online";
}
