using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Infrastructure.Cache;

/// <summary>
/// Cache keys of the plugin's models.
/// </summary>
public class ModelCacheEventConsumer
{
    /// <summary>
    /// Key of a resolved view path; {0} theme name, {1} view file.
    /// </summary>
    public static CacheKey THEMES_PATH_CacheKey => new("MelveVo.P24.themes.path-{0}-{1}");
}
