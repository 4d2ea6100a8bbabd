/*
 * Data shapes for devices: a two-state status, the record kept per device with its chosen
 * dashboard, a subclass that adds the live WebSocket, and a base message that carries only its
 * Type.
 */
using System.Net.WebSockets;

namespace Grapecity.Enterprise.Server.Device.entity{
    public enum DeviceStatus{
        connect,
        disconnect
    }

    public class DeviceInfoStorage{
        public string DeviceId { get; set; }
        public string Name { get; set; }
        public DeviceStatus Status { get; set; }
        public string DashboardId { get; set; }
        public string DashboardName { get; set; }
        public string DashboardParams { get; set; }
        public string DashboardThumbnail { get; set; }
    }

    /// <summary>
    /// The tests read DeviceInfo objects from the live connection map and query DeviceInfoStorage
    /// objects from storage.
    /// </summary>
    public class DeviceInfo : DeviceInfoStorage{
        public WebSocket WebSocketConnect { get; set; }
    }

    public static class WebSocketEvent{
        public class BaseEvent{
            /// <summary>
            /// Incoming messages name their kind here; the tests send register, chooseDbd and
            /// unknown.
            /// </summary>
            public string Type { get; set; }
        }
    }
}
