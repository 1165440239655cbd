// Stand-in for the CAD host's object model: documents, attribute sets, bodies, faces and edges
// kept in memory. Lengths are in centimetres as the host gives them. Collections are 1-based.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Inventor
{
    /// <summary>A read-only indexed property in the two forms COM callers use: x.Name[k] and get_Name(k).</summary>
    public sealed partial class Indexer<TKey, TValue>
    {
        private readonly Func<TKey, TValue> get;
        public Indexer(Func<TKey, TValue> get) { this.get = get; }
        public TValue this[TKey key] => get(key);
    }

    /// <summary>A 1-based, enumerable collection.</summary>
    public partial class Items<T> : IEnumerable
    {
        internal readonly List<T> List = new List<T>();
        public Items() { }
        public Items(IEnumerable<T> items) { List.AddRange(items); }
        public int Count => List.Count;
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public T this[int index] => List[index - 1];
        public T get_Item(int index) => List[index - 1];
        public IEnumerator GetEnumerator() => List.GetEnumerator();
    }

    public sealed partial class ObjectsEnumerator : Items<object>
    {
        public ObjectsEnumerator() { }
        public ObjectsEnumerator(IEnumerable<object> items) : base(items) { }
    }

    public sealed partial class ObjectCollection : Items<object>
    {
        public void Add(object o) => List.Add(o);
        public void Clear() => List.Clear();
        public void RemoveByObject(object o) => List.Remove(o);
    }

    public sealed partial class NameValueMap : IEnumerable
    {
        private readonly List<KeyValuePair<string, object>> pairs = new List<KeyValuePair<string, object>>();
        public int Count => pairs.Count;
        public void Add(string name, object value) { pairs.RemoveAll(p => p.Key == name); pairs.Add(new KeyValuePair<string, object>(name, value)); }
        public object Value(string name) => pairs.FirstOrDefault(p => p.Key == name).Value;
        public string Name(int index) => pairs[index - 1].Key;
        public object this[object key] => key is int i ? pairs[i - 1].Value : Value((string)key);
        public IEnumerator GetEnumerator() => pairs.Select(p => p.Value).GetEnumerator();
    }

    public sealed partial class Attribute
    {
        internal AttributeSet Owner;
        public string Name { get; internal set; }
        public ValueTypeEnum ValueType { get; internal set; }
        public object Value { get; set; }
        public AttributeSet Parent => Owner;
        public void Delete() => Owner.Attributes.Remove(this);
    }

    public sealed partial class AttributeSet : IEnumerable
    {
        internal AttributeSets Owner;
        internal readonly List<Attribute> Attributes = new List<Attribute>();
        public string Name { get; internal set; }
        public bool CopyWithOwner { get; set; }
        public int Count => Attributes.Count;
        public AttributeSets Parent => Owner;
        public Indexer<string, bool> NameIsUsed => new Indexer<string, bool>(get_NameIsUsed);
        public bool get_NameIsUsed(string name) => Attributes.Any(a => a.Name == name);
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public Attribute this[object key] => get_Item(key);
        public Attribute get_Item(object key) => key is int i ? Attributes[i - 1]
            : Attributes.FirstOrDefault(a => a.Name == (string)key) ?? throw new ArgumentException("No attribute " + key);
        public Attribute Add(string name, ValueTypeEnum type, object value)
        {
            if (get_NameIsUsed(name)) throw new ArgumentException("Attribute name in use: " + name);
            var a = new Attribute { Owner = this, Name = name, ValueType = type, Value = value };
            Attributes.Add(a);
            return a;
        }
        public void Delete() => Owner.Sets.Remove(this);
        public IEnumerator GetEnumerator() => Attributes.ToList().GetEnumerator();
    }

    public sealed partial class AttributeSets : IEnumerable
    {
        internal readonly List<AttributeSet> Sets = new List<AttributeSet>();
        public object Parent { get; internal set; }
        public AttributeSets(object parent) { Parent = parent; }
        public int Count => Sets.Count;
        public Indexer<string, bool> NameIsUsed => new Indexer<string, bool>(get_NameIsUsed);
        public bool get_NameIsUsed(string name) => Sets.Any(s => s.Name == name);
        [System.Runtime.CompilerServices.IndexerName("ItemAt")]
        public AttributeSet this[object key] => get_Item(key);
        public AttributeSet get_Item(object key) => key is int i ? Sets[i - 1]
            : Sets.FirstOrDefault(s => s.Name == (string)key) ?? throw new ArgumentException("No attribute set " + key);
        public AttributeSet Add(string name, bool copyWithOwner = false)
        {
            if (get_NameIsUsed(name)) throw new ArgumentException("Attribute set name in use: " + name);
            var s = new AttributeSet { Owner = this, Name = name, CopyWithOwner = copyWithOwner };
            Sets.Add(s);
            return s;
        }
        public IEnumerator GetEnumerator() => Sets.ToList().GetEnumerator();
    }
}
