using System.Linq;
using Grapecity.Enterprise.Server.Plugins;
using Xunit;

namespace Grapecity.Enterprise.Server.Device.Tests{
    public class DeviceTests{
        [Fact]
        public void EachAssetOpensItsEmbeddedResource(){
            var assets = new DeviceManagementPlugin().Assets;
            Assert.Equal(new[]{ AssetTarget.Plugins, AssetTarget.Console }, assets.Select(asset => asset.Target).Distinct());
            Assert.All(assets, asset => Assert.True(asset.Open("default").Length > 0, asset.Name));
        }
    }
}
