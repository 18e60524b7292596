/*
 * Turns a view name into a virtual view path, preferring theme overrides, and caches the result
 * for each working theme and file pair. It checks the theme's SimpleCollection views, then the
 * site's SimpleCollection views, then theme views under PluginLog.Folder. If none of those exist,
 * it returns PluginLog.Folder's Views path without checking that file.
 */
using MelveVo.Plugin.Misc.SimpleCollection.Infrastructure.Cache;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Web.Framework.Themes;
using System;
using System.Threading.Tasks;

namespace MelveVo.Plugin.Misc.SimpleCollection.Helpers
{
    public class ResolveViewPathHelper
    {
        public static async Task<string> GetThemesPathAsync(string file)
        {
            // A name like "List" becomes "List.cshtml", so the cache key and every path use the
            // full file name.
            if (!file.EndsWith(".cshtml", StringComparison.InvariantCultureIgnoreCase))
            {
                file += ".cshtml";
            }

            var themeContext = EngineContext.Current.Resolve<IThemeContext>();
            var currentThemeName= await  themeContext.GetWorkingThemeNameAsync();

            var cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();

            // The theme name is part of the key, so a different theme gets its own path instead of
            // reusing another theme's.
            var key = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);

            // The file system is searched only on a cache miss, so a view added later is not found
            // while the old path stays cached.
            return await cacheManager.GetAsync(key, () =>
            {
                var fileProvider = EngineContext.Current.Resolve<INopFileProvider>();

                var viewPath = "~/Themes/" + currentThemeName + "/Views/SimpleCollection/" + file;

                if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                {
                    viewPath = "~/Views/SimpleCollection/" + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                    {
                        viewPath = PluginLog.Folder + "Themes/" + currentThemeName + "/Views/" + file;

                        if (!fileProvider.FileExists(fileProvider.MapPath(viewPath)))
                        {
                            viewPath = PluginLog.Folder + "Views/" + file;
                        }
                    }
                }

                return viewPath;
            });
        }
    }
}
