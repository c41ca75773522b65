// Plain stand-in for the host's property data: set definitions per database and property sets per object.
using System.Collections.Specialized;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.Aec.PropertyData
{
    public enum DataType { Real, Text }
}

namespace Autodesk.Aec.PropertyData.DatabaseServices
{
    /// <summary>The set definitions of a database, kept in its named objects dictionary.</summary>
    public sealed class DictionaryPropertySetDefinitions
    {
        private const string Key = "AEC_PROPERTY_SET_DEFS";
        private readonly DBDictionary _dict;

        public DictionaryPropertySetDefinitions(Database db)
        {
            if (!db.Nod.Contains(Key)) db.Nod.SetAt(Key, new DBDictionary());
            _dict = (DBDictionary)db.Nod.GetAt(Key).Obj;
        }

        /// <summary>
        /// The transaction argument goes unused here; the host's definitions dictionary reads its
        /// records through the transaction it is given.
        /// </summary>
        public bool Has(string name, Transaction tr) => _dict.Contains(name);
        public ObjectId GetAt(string name) => _dict.GetAt(name);
        public void AddNewRecord(string name, PropertySetDefinition definition) => _dict.SetAt(name, definition);
        internal IEnumerable<(string Name, PropertySetDefinition Definition)> All =>
            _dict.Entries.Where(e => !e.Value.IsErased).Select(e => (e.Key, (PropertySetDefinition)e.Value));
    }

    public sealed class PropertyDefinition
    {
        public string Name { get; set; }
        public DataType DataType { get; set; }
        public object DefaultData { get; set; }
        public void SetToStandard(Database db) { }
        public void SubSetDatabaseDefaults(Database db) { }
    }

    public sealed class PropertyDefinitionCollection : List<PropertyDefinition>
    {
        public int IndexOf(string name) => FindIndex(p => p.Name == name);
    }

    public sealed class PropertySetDefinition : DBObject
    {
        public string Description { get; set; }
        public PropertyDefinitionCollection Definitions { get; } = new();
        public void SetToStandard(Database db) { }
        public void SubSetDatabaseDefaults(Database db) { }
        /// <summary>
        /// Empty here, so the filter is dropped and a set can be attached to any object; the host
        /// keeps the filter of class names that the definition applies to.
        /// </summary>
        public void SetAppliesToFilter(StringCollection filter, bool appliesToAll) { }
    }

    public sealed class PropertySetData
    {
        internal PropertySetData(int id) { Id = id; }
        public int Id { get; }
    }

    /// <summary>Values of one set on one object, by the index of the property in its definition.</summary>
    public sealed class PropertySet : DBObject
    {
        internal readonly Dictionary<int, object> Values = new();
        public ObjectId PropertySetDefinition { get; internal set; }
        private PropertyDefinitionCollection Defs => ((PropertySetDefinition)PropertySetDefinition.Obj).Definitions;

        public int PropertyNameToId(string name)
        {
            int i = Defs.IndexOf(name);
            return i >= 0 ? i : throw new Exception(ErrorStatus.KeyNotFound, "Нет свойства " + name);
        }

        public string PropertyIdToName(int id) => Defs[id].Name;
        public object GetAt(int id) => Values.TryGetValue(id, out var v) ? v : Defs[id].DefaultData;

        public void SetAt(int id, object value)
        {
            if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite);
            if (id < 0 || id >= Defs.Count) throw new Exception(ErrorStatus.KeyNotFound);
            Values[id] = value;
        }

        public List<PropertySetData> PropertySetData => Enumerable.Range(0, Defs.Count).Select(i => new PropertySetData(i)).ToList();
    }

    public static class PropertyDataServices
    {
        public static void AddPropertySet(DBObject obj, ObjectId definitionId)
        {
            var set = obj.Database.Add(new PropertySet { PropertySetDefinition = definitionId });
            obj.PropertySetIds.Add(set.ObjectId);
        }

        /// <summary>Throws when no set of that definition is attached.</summary>
        public static ObjectId GetPropertySet(DBObject obj, ObjectId definitionId) =>
            obj.PropertySetIds.FirstOrDefault(id => !id.IsErased && ((PropertySet)id.Obj).PropertySetDefinition == definitionId) is var id && !id.IsNull
                ? id : throw new Exception(ErrorStatus.KeyNotFound, "Набор свойств не прикреплён.");

        public static ObjectIdCollection GetPropertySets(DBObject obj)
        {
            var ids = new ObjectIdCollection();
            foreach (var id in obj.PropertySetIds.Where(i => !i.IsErased)) ids.Add(id);
            return ids;
        }
    }
}
