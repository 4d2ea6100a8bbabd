// Stand-in for the host server's plug-in API (the host can't be had here): only the members the plug-in uses.
using System;
using System.IO;

namespace Grapecity.Enterprise.Server.Plugins{
    public abstract class ServerPlugin{
        protected ServerPlugin(string id, string name, string description, string icon){
            Id = id;
            Name = name;
            Description = description;
            Icon = icon;
        }

        public string Id { get; }
        public string Name { get; }
        public string Description { get; }
        public string Icon { get; }
        public EndPoint[] EndPoints { get; protected set; }
        public Asset[] Assets { get; protected set; }
        public Type[] StorageCollections { get; protected set; }

        protected Func<Stream> Embedded(string name){
            return () => GetType().Assembly.GetManifestResourceStream(GetType().Namespace + "." + name);
        }

        protected Func<string, Stream> EmbeddedTheme(string name){
            return theme => Embedded(name.Replace("{theme}", theme))();
        }
    }

    public class EndPoint{
        public string Url { get; set; }
        public bool AuthorizationRequired { get; set; }
    }

    public enum AssetTarget{
        Plugins,
        Console
    }

    public class Asset{
        public AssetTarget Target { get; private set; }
        public string Name { get; private set; }
        public Func<string, Stream> Open { get; private set; }

        public static Asset JsFile(AssetTarget target, string name, Func<Stream> content){
            return new Asset{ Target = target, Name = name, Open = theme => content() };
        }

        public static Asset ThemeFile(AssetTarget target, string name, Func<string, Stream> content){
            return new Asset{ Target = target, Name = name, Open = content };
        }
    }
}
