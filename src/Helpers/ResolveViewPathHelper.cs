/*
 * Resolves a view file to the first existing path, checking the working theme's folder, the root
 * Views folder, the plugin folder's theme subfolder and finally the plugin Views folder. The
 * result is cached per theme and file name, so the file checks run only on a cache miss.
 */
using MelveVo.Plugin.Payments.Przelewy24Payment.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Payments.Przelewy24Payment.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
      
        // Names without the .cshtml extension get it added, so "Info" and "Info.cshtml" share one
        // cache entry.
        if (!viewname.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }
        return await GetThemesPathAsync(viewname);
    }
    public static async Task<string> GetThemesPathAsync(string file)
    {
        var currentThemeName = await Nop.Core.Infrastructure.EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();

        var staticCacheManager = Nop.Core.Infrastructure.EngineContext.Current.Resolve<IStaticCacheManager>();
        var cacheKey = staticCacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
        // The cached value is the resolved path string, not a file check, so files added later are
        // not seen until the cache entry is cleared.
        return await staticCacheManager.GetAsync(cacheKey, () =>
        {
            var fileProvider = Nop.Core.Infrastructure.EngineContext.Current.Resolve<Nop.Core.Infrastructure.INopFileProvider>();
            var viewPath = $"Themes/{currentThemeName}/Views/{file}";
            if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
            {
                viewPath = $"Views/{file}";
                if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                {
                    viewPath = $"{PluginLog.Folder}/{currentThemeName}/Views/{file}";
                    if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                    {
                        // The last candidate is returned even if it does not exist, so the method
                        // always yields a path.
                        viewPath = $"{PluginLog.Folder}/Views/{file}";
                    }
                }
            }

            return viewPath;
        });
    }
}
