/*
 * Hosts device management as a server plugin: it declares an authorised API endpoint, a WebSocket
 * endpoint and embedded client assets, and tracks connected devices. Configure adds middleware
 * that handles raw WebSocket requests to /deviceWs directly in Handle, while other requests pass
 * on to the hub mapped at the same path. Handle reads JSON messages until the client closes. It
 * records each registered device in a static map, which ConfigureServices also exposes as a
 * singleton, and persists its status and chosen dashboard through the storage session. On exit it
 * tells the client to reset, closes the socket, marks the stored record disconnected and removes
 * its own map entry.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Grapecity.Enterprise.Server.Device.entity;
using Grapecity.Enterprise.Server.Plugins;
using GrapeCity.Enterprise.Storage.Facade;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;
using Grapecity.Enterprise.Server.Device.WSHubs;
using static Grapecity.Enterprise.Server.Device.entity.WebSocketEvent;

namespace Grapecity.Enterprise.Server.Device{
    public class DeviceManagementPlugin : ServerPlugin{
        public DeviceManagementPlugin()
            : base(
                "devicemanager",
                "Device Management Plugin",
                "Device Management Plugin",
                "mdi mdi-account")
        {
            // Only the API requires authorization; the WebSocket path is open.
            EndPoints = new[]{
                new EndPoint{ Url = "/api/deviceManagement", AuthorizationRequired = true },
                new EndPoint{ Url = "/deviceWs", AuthorizationRequired = false }
            };

            // The same script and theme bundles are registered for both the Plugins and Console
            // targets; the theme file name is resolved per theme from the {theme} placeholder.
            Assets = new[]{
                Asset.JsFile(AssetTarget.Plugins, "device-manage.js", Embedded("ClientApp.dist.device-manage.js")),
                Asset.JsFile(AssetTarget.Plugins, "vendors~device-manage.js", Embedded("ClientApp.dist.vendors~device-manage.js")),
                Asset.ThemeFile(AssetTarget.Plugins, "device-manage.css", EmbeddedTheme("ClientApp.dist.device-manage.{theme}.css")),
                Asset.JsFile(AssetTarget.Console, "device-manage.js", Embedded("ClientApp.dist.device-manage.js")),
                Asset.JsFile(AssetTarget.Console, "vendors~device-manage.js", Embedded("ClientApp.dist.vendors~device-manage.js")),
                Asset.ThemeFile(AssetTarget.Console, "device-manage.css", EmbeddedTheme("ClientApp.dist.device-manage.{theme}.css")),
            };

            // Handle queries, adds and updates this storage type.
            StorageCollections = new[]{
                typeof(Device.entity.DeviceInfoStorage),
            };
        }

        public void Configure(IApplicationBuilder app, IConfiguration configuration){
            // The root provider is captured once, and Handle resolves an IStorageSession from it
            // for each connection.
            var provider = app.ApplicationServices;
            app.Use(async (context, next) =>{
                // A WebSocket request with an id query value is not handled here: it goes through
                // next() to the WsEventHub mapped to the same path.
                if (context.Request.Path == "/deviceWs" && context.WebSockets.IsWebSocketRequest && !context.Request.Query.ContainsKey("id")){
                    await Handle(context, await context.WebSockets.AcceptWebSocketAsync(), provider);
                }
                else{
                    await next();
                }
            });
            app.UseEndpoints(endpoints =>{
                endpoints.MapHub<WsEventHub>("/deviceWs");
            });
        }

        /// <summary>
        /// Holds one entry per DeviceId, and a later registration replaces the earlier one. Because
        /// the map is static, every instance of the plugin shares it.
        /// </summary>
        private static ConcurrentDictionary<string, Device.entity.DeviceInfo> deviceMap = new ConcurrentDictionary<string, Device.entity.DeviceInfo>();

        public void ConfigureServices(IServiceCollection services){
            // The very instance Handle mutates is registered, so consumers resolving it see live
            // devices.
            services.AddSingleton<ConcurrentDictionary<string, Device.entity.DeviceInfo>>(deviceMap);
        }

        private async Task Handle(HttpContext context, WebSocket webSocket, IServiceProvider provider){
            var storageSession = provider.GetService<IStorageSession>();
            // The result is pre-initialised so the finally block can read CloseStatus even if the
            // first receive throws; a null CloseStatus then becomes InternalServerError.
            var result = new WebSocketReceiveResult(0, WebSocketMessageType.Text, true);
            var deviceInfo = new Device.entity.DeviceInfo();
            var buffer = new byte[1024 * 4];
            //注册设备
            try{
                result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                while (result.CloseStatus == null){
                    // Reassembles fragmented messages: count totals the bytes received, and each
                    // pass grows the buffer by 4096 and receives into the free tail. For example,
                    // a 4096-byte first frame sets count to 4096 and the buffer to 8192, and the
                    // next receive writes at offset 4096.
                    for (var count = result.Count; !result.EndOfMessage; count += result.Count){
                        Array.Resize(ref buffer, buffer.Length + 1024 * 4);
                        result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer, count, buffer.Length - count), CancellationToken.None);
                    }
                    // The text is decoded by dropping every zero byte instead of using count; this
                    // relies on unused buffer space being zero-filled. A zero byte inside the
                    // payload is dropped too.
                    var recvStr = Encoding.UTF8.GetString(buffer.Where(item => (item != default(byte))).ToArray());
                    // Invalid JSON throws here and ends the loop into the finally block. A message
                    // whose Type matches neither case is ignored.
                    dynamic json = JObject.Parse(recvStr);
                    switch ((string)json.Type){
                        case "register":
                            {
                                deviceInfo.WebSocketConnect = webSocket;
                                string id = json.Id;
                                string name = json.Name;
                                deviceInfo.DeviceId = id;
                                deviceInfo.Name = name;
                                // This connection's object overwrites any earlier entry for the
                                // same id. The cleanup code compares against it by reference.
                                deviceMap.AddOrUpdate(deviceInfo.DeviceId, key => deviceInfo, (key, oldDevice) => deviceInfo);
                                // Only the first stored record with this DeviceId is used.
                                var devicePersistence = storageSession.Query<Device.entity.DeviceInfoStorage>().Where(device => device.Value.DeviceId.Equals(id)).FirstOrDefault();
                                if (devicePersistence == null){
                                    storageSession.Add<Device.entity.DeviceInfoStorage>(new Device.entity.DeviceInfoStorage(){
                                        DeviceId = id,
                                        Name = name,
                                        Status = DeviceStatus.connect
                                    });
                                    storageSession.ApplyChanges();
                                }
                                else{
                                    devicePersistence.Value.Status = DeviceStatus.connect;
                                    // overwriteVersion is true, so the update replaces the record
                                    // whatever its stored version.
                                    storageSession.Update<Device.entity.DeviceInfoStorage>(devicePersistence, overwriteVersion: true);
                                    storageSession.ApplyChanges();
                                }
                            }
                            break;
                        case "chooseDbd":
                            {
                                string dashboardId = json.DashboardId;
                                string dashboardName = json.DashboardName;
                                string dashboardParams = json.DashboardParams;
                                string dashboardThumbnail = json.DashboardThumbnail;
                                // The lookup uses the DeviceId set by an earlier register message
                                // on this connection. The in-memory dashboard fields below are set
                                // whether or not a stored record was found.
                                var devicePersistence = storageSession.Query<Device.entity.DeviceInfoStorage>().Where(device => device.Value.DeviceId.Equals(deviceInfo.DeviceId)).FirstOrDefault();
                                if (devicePersistence != null){
                                    devicePersistence.Value.DashboardId = dashboardId;
                                    devicePersistence.Value.DashboardName = dashboardName;
                                    devicePersistence.Value.DashboardParams = dashboardParams;
                                    devicePersistence.Value.DashboardThumbnail = dashboardThumbnail;
                                    storageSession.Update<Device.entity.DeviceInfoStorage>(devicePersistence, overwriteVersion: true);
                                    storageSession.ApplyChanges();
                                }
                                deviceInfo.DashboardId = dashboardId;
                                deviceInfo.DashboardName = dashboardName;
                                deviceInfo.DashboardParams = dashboardParams;
                                deviceInfo.DashboardThumbnail = dashboardThumbnail;
                            }
                            break;
                    }
                    // A fresh zeroed buffer stops leftover bytes from a longer earlier message
                    // from surviving the zero-stripping decode.
                    buffer = new byte[1024 * 4];
                    result = await webSocket.ReceiveAsync(new ArraySegment<byte>(buffer), CancellationToken.None);
                }
            }
            finally{
                // Sending and closing may fail if the socket is already closed or aborted, so
                // errors here are swallowed and cleanup still runs.
                try{
                    var baseMsg = new BaseEvent(){
                        Type = "resetConnect"
                    };
                    await webSocket.SendAsync(new ArraySegment<byte>(Encoding.ASCII.GetBytes(JsonSerializer.Serialize(baseMsg))),
                    WebSocketMessageType.Text, true, CancellationToken.None);
                    // The close echoes the client's status and description; if the loop ended
                    // through an exception, InternalServerError is used.
                    await webSocket.CloseAsync(result.CloseStatus ?? WebSocketCloseStatus.InternalServerError, result.CloseStatusDescription, CancellationToken.None);
                }
                catch{
                }

                var devicePersistence = storageSession.Query<Device.entity.DeviceInfoStorage>().Where(device => device.Value.DeviceId.Equals(deviceInfo.DeviceId)).FirstOrDefault();
                // The record is marked disconnected only when the map has no entry for this id, or
                // the entry is this connection's own object. If the device has re-registered on a
                // newer socket, its stored status stays connect.
                if (devicePersistence != null && (!deviceMap.TryGetValue(deviceInfo.DeviceId, out var liveDevice) || liveDevice == deviceInfo)){
                    devicePersistence.Value.Status = DeviceStatus.disconnect;
                    storageSession.Update<Device.entity.DeviceInfoStorage>(devicePersistence.Id, devicePersistence.Value, overwriteVersion: true);
                    storageSession.ApplyChanges();
                }

                if (deviceInfo.DeviceId != null){
                    // Removes the entry only if its value is still this connection's object, so a
                    // newer connection's entry survives. The null check matters because
                    // ConcurrentDictionary rejects null keys, and DeviceId is null if no register
                    // message arrived.
                    deviceMap.TryRemove(KeyValuePair.Create(deviceInfo.DeviceId, deviceInfo));
                }
            }
        }
    }
}
