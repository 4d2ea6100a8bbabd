// Stand-in for the host's storage facade (the host can't be had here): an in-memory session that keeps each document as JSON.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;

namespace GrapeCity.Enterprise.Storage.Facade{
    public interface IStorageSession{
        IEnumerable<StorageDocument<T>> Query<T>();
        void Add<T>(T value);
        void Update<T>(StorageDocument<T> document, bool overwriteVersion);
        void Update<T>(string id, T value, bool overwriteVersion);
        void ApplyChanges();
    }

    public class StorageDocument<T>{
        public string Id { get; set; }
        public T Value { get; set; }
    }

    public class MemoryStorageSession : IStorageSession{
        private readonly Dictionary<Type, Dictionary<string, string>> collections;
        private readonly List<(Type Collection, string Id, string Json)> pending = new List<(Type, string, string)>();

        public MemoryStorageSession(IEnumerable<Type> collections){
            this.collections = collections.ToDictionary(type => type, type => new Dictionary<string, string>());
        }

        public IEnumerable<StorageDocument<T>> Query<T>(){
            lock (pending){
                return collections[typeof(T)].Select(item => new StorageDocument<T>{ Id = item.Key, Value = JsonSerializer.Deserialize<T>(item.Value) }).ToList();
            }
        }

        public void Add<T>(T value){
            Update(Guid.NewGuid().ToString("N"), value, overwriteVersion: true);
        }

        public void Update<T>(StorageDocument<T> document, bool overwriteVersion){
            Update(document.Id, document.Value, overwriteVersion);
        }

        // Documents carry no version here, so every update overwrites.
        public void Update<T>(string id, T value, bool overwriteVersion){
            lock (pending){
                if (!collections.ContainsKey(typeof(T))){
                    throw new InvalidOperationException($"No storage collection {typeof(T).Name}");
                }
                pending.Add((typeof(T), id, JsonSerializer.Serialize(value)));
            }
        }

        public void ApplyChanges(){
            lock (pending){
                foreach (var change in pending){
                    collections[change.Collection][change.Id] = change.Json;
                    Console.WriteLine($"{change.Collection.Name} {change.Id} {change.Json}");
                }
                pending.Clear();
            }
        }
    }
}
