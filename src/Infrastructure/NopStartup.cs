using FluentValidation;
using MelveVo.Plugin.Misc.SimpleCollection.Areas.Admin.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Factories;
using MelveVo.Plugin.Misc.SimpleCollection.Logger;
using MelveVo.Plugin.Misc.SimpleCollection.Models;
using MelveVo.Plugin.Misc.SimpleCollection.Models.Admin;
using MelveVo.Plugin.Misc.SimpleCollection.Services;
using MelveVo.Plugin.Misc.SimpleCollection.Validators;
using MelveVo.Plugin.Misc.SimpleCollection.Validators.Admin;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;

namespace MelveVo.Plugin.Misc.SimpleCollection.Infrastructure
{
    public class NopStartup : INopStartup
    {
        /// <summary>
        /// Add and configure any of the middleware
        /// </summary>
        /// <param name="services">Collection of service descriptors</param>
        /// <param name="configuration">Configuration of the application</param>
        public void ConfigureServices(IServiceCollection services, IConfiguration configuration)
        {
            //validators
            services.AddTransient<IValidator<CollectionEmailAFriendModel>, CollectionEmailAFriendModelValidator>();
            services.AddTransient<IValidator<CollectionItemModel>, CollectionItemValidator>();
            services.AddTransient<IValidator<CollectionTemplateModel>, CollectionTemplateValidator>();

            // Services
            services.AddScoped<ICollectionService, CollectionService>();
            services.AddScoped<ICollectionTemplateService, CollectionTemplateService>();
            
            // Factories
            services.AddScoped<ICollectionModelFactory, CollectionModelFactory>();
            services.AddScoped<ICollectionTemplateFactory, CollectionTemplateFactory>();
            services.AddScoped<ICollectionAdminModelFactory, CollectionAdminModelFactory>();

            //for Message Template Adding
            services.AddScoped<ICollectionWorkflowMessageService, CollectionWorkflowMessageService>();

            //for Excel Export
            services.AddScoped<ICollectionImportExportService, CollectionImportExportService>();

            services.AddScoped<TestDataPlugin>();

            // logger
            services.AddScoped((_) => new ZENDATRALogger(true));
        }

        /// <summary>
        /// Configure the using of added middleware
        /// </summary>
        /// <param name="application">Builder for configuring an application's request pipeline</param>
        public void Configure(IApplicationBuilder application)
        {
        }

        /// <summary>
        /// Gets order of this startup configuration implementation
        /// </summary>
        public int Order => 11; //startup configuration
    }
}
