/*
 * A SignalR hub that adds no methods to the base Hub.
 */
using Microsoft.AspNetCore.SignalR;

namespace Grapecity.Enterprise.Server.Device.WSHubs{
    public class WsEventHub : Hub{
    }
}
