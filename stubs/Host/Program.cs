// Stand-in for the host server that loads the plug-in: it does the host's part and no more (no assets, no sign-in).
using Grapecity.Enterprise.Server.Device;
using GrapeCity.Enterprise.Storage.Facade;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;

var plugin = new DeviceManagementPlugin();
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddSignalR();
builder.Services.AddSingleton<IStorageSession>(new MemoryStorageSession(plugin.StorageCollections));
plugin.ConfigureServices(builder.Services);
var app = builder.Build();
app.UseWebSockets();
app.UseRouting();
plugin.Configure(app, app.Configuration);
app.Run();
