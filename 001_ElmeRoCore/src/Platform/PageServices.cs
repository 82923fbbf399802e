namespace ElmeRo.Core.Platform;

using ElmeRo.Core.Api;

/// <summary>Набор платформенных зависимостей страниц: единый контейнер, чтобы
/// конструкторы страничных VM не росли со временем. <see cref="Headers"/> —
/// необязательные заголовки клиента.</summary>
public sealed record PageServices(
   ISecurityApi Security,
   FeatureFlags Flags,
   IConfirmService Confirm,
   IFileService Files,
   ILocationService Location,
   IUiDispatcher Dispatcher,
   ClientHeaders? Headers = null);
