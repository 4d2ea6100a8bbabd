/*
 * The tests boot the host through WebApplicationFactory and drive the plug-in over raw WebSockets
 * at deviceWs. They check the outcome in two places taken from the app's services: stored
 * DeviceInfoStorage records and the ConcurrentDictionary of live DeviceInfo keyed by device id.
 * The server reacts asynchronously, so checks on those states go through WaitFor, which polls
 * until a condition holds or ten seconds pass. One server is shared by every test in the class, so
 * each test keeps to its own device id.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Grapecity.Enterprise.Server.Device.entity;
using Grapecity.Enterprise.Server.Plugins;
using GrapeCity.Enterprise.Storage.Facade;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace Grapecity.Enterprise.Server.Device.Tests{
    public class DeviceTests : IClassFixture<WebApplicationFactory<Program>>{
        private readonly WebApplicationFactory<Program> factory;

        public DeviceTests(WebApplicationFactory<Program> factory){
            this.factory = factory;
        }

        [Fact]
        public void EachAssetOpensItsEmbeddedResource(){
            var assets = new DeviceManagementPlugin().Assets;
            // Distinct keeps first-seen order, so this requires the first asset to target Plugins,
            // at least one to target Console, and none to target anything else.
            Assert.Equal(new[]{ AssetTarget.Plugins, AssetTarget.Console }, assets.Select(asset => asset.Target).Distinct());
            // The theme argument is ignored by JsFile assets; a missing resource gives a null
            // stream, and reading its Length then throws and fails the test.
            Assert.All(assets, asset => Assert.True(asset.Open("default").Length > 0, asset.Name));
        }

        [Fact]
        public async Task DeviceRegistersChoosesDashboardAndCloses(){
            var socket = await Connect();
            // The thumbnail makes the chooseDbd message over 9000 bytes, and the wait below
            // requires it to be stored whole.
            var thumbnail = new string('t', 9000);
            await Send(socket, Register("tv-1", "Hall"));
            await WaitFor(() => Records("tv-1").Any(record => record.Status == DeviceStatus.connect && record.Name == "Hall"));
            await Send(socket, "{\"Type\":\"chooseDbd\",\"DashboardId\":\"d1\",\"DashboardName\":\"Sales\",\"DashboardParams\":\"p=1\",\"DashboardThumbnail\":\"" + thumbnail + "\"}");
            await WaitFor(() => Records("tv-1").Any(record => record.DashboardId == "d1" && record.DashboardName == "Sales" && record.DashboardParams == "p=1" && record.DashboardThumbnail == thumbnail));
            Assert.Equal("Sales", Map()["tv-1"].DashboardName);
            await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            // After the client closes its side, the server sends one resetConnect text frame
            // before the socket ends.
            Assert.Equal("{\"Type\":\"resetConnect\"}", await Receive(socket));
            // Single also proves that the device kept one record throughout.
            await WaitFor(() => Records("tv-1").Single().Status == DeviceStatus.disconnect && !Map().ContainsKey("tv-1"));
        }

        [Fact]
        public async Task KnownIdUnknownTypeEarlyDashboardReconnectAndAbortedDevice(){
            var first = await Connect();
            await Send(first, Register("tv-2", "Lobby"));
            await first.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await WaitFor(() => Records("tv-2").Any(record => record.Status == DeviceStatus.disconnect));
            var ended = new TaskCompletionSource();
            var again = await Connect(ended: ended);
            // This is sent before register on the new socket; the null DashboardId asserted below
            // shows it is not stored.
            await Send(again, "{\"Type\":\"chooseDbd\",\"DashboardId\":\"d2\"}");
            // The register that follows must still work, so an unknown Type cannot end the
            // connection.
            await Send(again, "{\"Type\":\"unknown\"}");
            await Send(again, Register("tv-2", "Lobby"));
            // Re-registering a known id updates its one record to connect instead of adding a
            // second.
            await WaitFor(() => Records("tv-2").Single().Status == DeviceStatus.connect && Map().ContainsKey("tv-2"));
            Assert.Null(Records("tv-2").Single().DashboardId);
            var old = Map()["tv-2"];
            var next = await Connect();
            await Send(next, Register("tv-2", "Lobby"));
            // The comparison is by reference, so it passes once a new DeviceInfo replaces the
            // entry.
            await WaitFor(() => Map()["tv-2"] != old);
            await again.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, CancellationToken.None);
            await WaitFor(() => ended.Task.IsCompleted);
            // Ending the superseded socket leaves the record and the map entry, which now belong
            // to the newer connection.
            Assert.True(Records("tv-2").Single().Status == DeviceStatus.connect && Map().ContainsKey("tv-2"));
            // Abort skips the close handshake, yet the device must still be marked disconnected
            // and removed.
            next.Abort();
            await WaitFor(() => Records("tv-2").Single().Status == DeviceStatus.disconnect && !Map().ContainsKey("tv-2"));
        }

        [Fact]
        public async Task HubNegotiatesAndCompletesHandshake(){
            var negotiate = await factory.CreateClient().PostAsync("/deviceWs/negotiate?negotiateVersion=1", null);
            // The negotiate response supplies the connectionToken that the WebSocket request
            // passes as id.
            var token = JsonDocument.Parse(await negotiate.Content.ReadAsStringAsync()).RootElement.GetProperty("connectionToken").GetString();
            var socket = await Connect("?id=" + token);
            await Send(socket, "{\"protocol\":\"json\",\"version\":1}\u001e");
            // A handshake ends with the 0x1E record separator, and an empty JSON object followed
            // by it means the hub accepted the json protocol.
            Assert.Equal("{}\u001e", await Receive(socket));
        }

        private static string Register(string id, string name){
            // Doubled braces give literal braces, and nothing is escaped, so ids and names must
            // not contain quotes or backslashes; Register("tv-1","Hall") gives
            // {"Type":"register","Id":"tv-1","Name":"Hall"}.
            return $"{{\"Type\":\"register\",\"Id\":\"{id}\",\"Name\":\"{name}\"}}";
        }

        private ConcurrentDictionary<string, DeviceInfo> Map(){
            // Throws if the map is not registered; the checks only see live state if this is the
            // instance the server writes to.
            return factory.Services.GetRequiredService<ConcurrentDictionary<string, DeviceInfo>>();
        }

        private DeviceInfoStorage[] Records(string id){
            // In this host each Query deserializes new copies of the applied documents, so updates
            // appear only after ApplyChanges.
            return factory.Services.GetRequiredService<IStorageSession>().Query<DeviceInfoStorage>().Select(document => document.Value).Where(record => record.DeviceId == id).ToArray();
        }

        private Task<WebSocket> Connect(string query = "", TaskCompletionSource ended = null){
            var client = factory.Server.CreateWebSocketClient();
            // OnCompleted fires when the server finishes the request behind this socket, which
            // lets a test wait for its handler to end; with no TaskCompletionSource, nothing is
            // signalled.
            client.ConfigureRequest = request => request.HttpContext.Response.OnCompleted(() => Task.FromResult(ended?.TrySetResult()));
            // The query is appended directly, so "?id=abc" gives deviceWs?id=abc under the test
            // server's base address.
            return client.ConnectAsync(new Uri(factory.Server.BaseAddress, "deviceWs" + query), CancellationToken.None);
        }

        private static Task Send(WebSocket socket, string text){
            return socket.SendAsync(Encoding.UTF8.GetBytes(text), WebSocketMessageType.Text, true, CancellationToken.None);
        }

        private static async Task<string> Receive(WebSocket socket){
            var buffer = new byte[4096];
            // This reads a single chunk of at most 4096 bytes, so a longer or fragmented message
            // is cut short, and a close frame yields an empty string.
            var result = await socket.ReceiveAsync(buffer, CancellationToken.None);
            return Encoding.UTF8.GetString(buffer, 0, result.Count);
        }

        private static async Task WaitFor(Func<bool> state){
            // The state is checked before any delay, so a condition that already holds returns at
            // once; otherwise it is rechecked every 10 ms until the deadline.
            for (var deadline = DateTime.UtcNow.AddSeconds(10); !state(); await Task.Delay(10)){
                Assert.True(DateTime.UtcNow < deadline, "the state was not reached in time");
            }
        }
    }
}
