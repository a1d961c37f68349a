/*
 * Hosts the file service. It registers the configuration, thumbnail processor and request helpers
 * as singletons, enables versioned MVC controllers, and runs Hangfire with in-memory job storage
 * for background work. The storage folder is served as static files under the path part of
 * FileUrlBase, which lets URLs from FileUrlGenerator reach the files the thumbnail processor
 * writes.
 */
using System;
using System.IO;
using Hangfire;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using GALREVAN.FileManagementService.Business;
using GALREVAN.FileManagementService.Business.Permissions;
using GALREVAN.FileManagementService.ImageThumbnailGenerator;
using GALREVAN.Framework.ApiUtils.Utils;

var builder = WebApplication.CreateBuilder(args);
// The section is bound once at startup, and this single instance is injected into
// NodeImageThumbnailProcessor.
builder.Services.AddSingleton(builder.Configuration.GetSection("ThumbnailConfiguration").Get<ThumbnailConfiguration>());
builder.Services.AddSingleton<IFileUrlGenerator, FileUrlGenerator>();
builder.Services.AddSingleton<IPermissionValidatorResolver, PermissionValidatorResolver>();
builder.Services.AddSingleton<IHttpRequestHelper, HttpRequestHelper>();
builder.Services.AddSingleton<INodeImageThumbnailProcessor, NodeImageThumbnailProcessor>();
builder.Services.AddControllers();
builder.Services.AddApiVersioning().AddMvc();
// With in-memory storage, jobs that are queued but not yet run are lost when the process stops.
builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage());
builder.Services.AddHangfireServer();

var app = builder.Build();
app.UseStaticFiles(new StaticFileOptions
{
    FileProvider = new PhysicalFileProvider(Directory.CreateDirectory(app.Configuration["StorageFolder"]).FullName),
    RequestPath = new Uri(app.Configuration["FileUrlBase"]).AbsolutePath
});
app.MapControllers();
app.Run();

public partial class Program { }
