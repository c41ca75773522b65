// Plain stand-in for the CAD host's drawing database: objects by handle, transactions with roll-back,
// model space, layers, registered applications, the named objects dictionary, XData and Xrecords.
using System.Collections;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Runtime;
using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum OpenMode { ForRead, ForWrite }
    public enum UnitsValue { Undefined = 0, Millimeters = 4, Meters = 6 }
    public enum MeasurementValue { English, Metric }
    public enum DwgVersion { Current, AC1032 }
    public enum FileOpenMode { OpenForReadAndReadShare, OpenForReadAndWriteNoShare, OpenForReadAndAllShare }

    public enum DxfCode
    {
        Start = 0, Text = 1, Real = 40, Int16 = 70,
        ExtendedDataAsciiString = 1000, ExtendedDataRegAppName = 1001,
    }

    public readonly struct Handle
    {
        public Handle(long value) { Value = value; }
        public long Value { get; }
        public override string ToString() => Value.ToString("X");
    }

    public readonly struct ObjectId : IEquatable<ObjectId>
    {
        internal ObjectId(DBObject obj) { Obj = obj; }
        internal DBObject Obj { get; }
        public static ObjectId Null => default;
        public bool IsNull => Obj == null;
        public bool IsErased => Obj != null && Obj.IsErased;
        public Handle Handle => Obj?.Handle ?? default;
        public Database Database => Obj?.Database;
        public RXClass ObjectClass => Obj == null ? null : RXObject.GetClass(Obj.GetType());
        public bool Equals(ObjectId other) => ReferenceEquals(Obj, other.Obj);
        public override bool Equals(object obj) => obj is ObjectId o && Equals(o);
        public override int GetHashCode() => Obj == null ? 0 : System.Runtime.CompilerServices.RuntimeHelpers.GetHashCode(Obj);
        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);
        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);
        /// <summary>
        /// Shows the handle in hex, such as (1A), while AutoCAD's ObjectId.ToString shows the
        /// internal old-id number.
        /// </summary>
        public override string ToString() => "(" + Handle + ")";
    }

    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new();
        public int Count => _ids.Count;
        public ObjectId this[int i] => _ids[i];
        public int Add(ObjectId id) { _ids.Add(id); return _ids.Count - 1; }
        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public readonly struct TypedValue
    {
        public TypedValue(int typeCode, object value) { TypeCode = (short)typeCode; Value = value; }
        public short TypeCode { get; }
        public object Value { get; }
    }

    public sealed class ResultBuffer : IEnumerable<TypedValue>, IDisposable
    {
        private readonly List<TypedValue> _values;
        public ResultBuffer(params TypedValue[] values) { _values = new List<TypedValue>(values); }
        public void Add(TypedValue value) => _values.Add(value);
        public TypedValue[] AsArray() => _values.ToArray();
        public IEnumerator<TypedValue> GetEnumerator() => _values.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
        public void Dispose() { }
    }

    public abstract class DBObject : RXObject, IDisposable
    {
        // XData by registered application, in the order the applications were first set.
        internal List<(string App, List<TypedValue> Values)> XDataByApp = new();
        // Property sets attached to this object (AEC property data).
        internal List<ObjectId> PropertySetIds = new();

        public Database Database { get; internal set; }
        public Handle Handle { get; internal set; }
        public ObjectId ObjectId => Database == null ? ObjectId.Null : new ObjectId(this);
        public bool IsErased { get; internal set; }
        /// <summary>New objects are open for write until their transaction ends.</summary>
        public bool IsWriteEnabled { get; internal set; } = true;

        public void UpgradeOpen() => IsWriteEnabled = true;

        public virtual void Erase()
        {
            if (!IsWriteEnabled) throw new Exception(ErrorStatus.NotOpenForWrite);
            IsErased = true;
            Database?.TransactionManager.TopTransaction?.Erased.Add(this);
        }

        public ResultBuffer XData
        {
            get
            {
                if (XDataByApp.Count == 0) return null;
                var rb = new ResultBuffer();
                foreach (var (app, values) in XDataByApp)
                {
                    rb.Add(new TypedValue((int)DxfCode.ExtendedDataRegAppName, app));
                    foreach (var v in values) rb.Add(v);
                }
                return rb;
            }
            set
            {
                // Each application's section replaces what that application had; others stay.
                List<TypedValue> current = null;
                foreach (var v in value)
                {
                    if (v.TypeCode == (short)DxfCode.ExtendedDataRegAppName)
                    {
                        var app = (string)v.Value;
                        if (Database != null && !Database.RegApps.Has(app))
                            throw new Exception(ErrorStatus.KeyNotFound, "Приложение не зарегистрировано: " + app);
                        XDataByApp.RemoveAll(x => x.App == app);
                        // A section with only the application name leaves an empty entry here, so
                        // XData stays non-null, while in AutoCAD such a section removes that
                        // application's XData.
                        XDataByApp.Add((app, current = new List<TypedValue>()));
                    }
                    else current?.Add(v);
                }
            }
        }

        public ResultBuffer GetXDataForApplication(string app)
        {
            foreach (var (a, values) in XDataByApp)
                if (string.Equals(a, app, StringComparison.OrdinalIgnoreCase))
                {
                    var rb = new ResultBuffer(new TypedValue((int)DxfCode.ExtendedDataRegAppName, a));
                    foreach (var v in values) rb.Add(v);
                    return rb;
                }
            return null;
        }

        public virtual object Clone() => MemberwiseClone();

        public virtual void Dispose() { }
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; } = "0";
        /// <summary>256 is ByLayer.</summary>
        public int ColorIndex { get; set; } = 256;

        public ObjectId LayerId
        {
            get => Database.Layers[Layer];
            set => Layer = ((LayerTableRecord)value.Obj).Name;
        }

        public void SetPropertiesFrom(Entity from) { Layer = from.Layer; ColorIndex = from.ColorIndex; }

        /// <summary>
        /// Ignores the database and always sets layer 0 and ByLayer, while AutoCAD takes the
        /// database's current layer, colour and other current settings.
        /// </summary>
        public void SetDatabaseDefaults(Database db) { Layer = "0"; ColorIndex = 256; }

        public virtual Extents3d GeometricExtents => throw new Exception(ErrorStatus.InvalidInput, "Нет геометрии.");

        public override void Erase()
        {
            if (Database != null && Database.Layers.Has(Layer)
                && ((LayerTableRecord)Database.Layers[Layer].Obj).IsLocked)
                throw new Exception(ErrorStatus.OnLockedLayer);
            base.Erase();
        }

        /// <summary>A copy outside the database, with no handle, XData or property sets.</summary>
        public override object Clone()
        {
            var c = (Entity)base.Clone();
            c.Database = null;
            c.Handle = default;
            c.IsErased = false;
            c.IsWriteEnabled = true;
            c.XDataByApp = new();
            c.PropertySetIds = new();
            c.CloneGeometry();
            return c;
        }

        private protected virtual void CloneGeometry() { }
    }

    public class Transaction : IDisposable
    {
        private readonly Database _db;
        private bool _done;
        internal readonly List<DBObject> Added = new(), Erased = new(), Opened = new();

        internal Transaction(Database db) { _db = db; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            var o = id.Obj ?? throw new Exception(ErrorStatus.NullObjectId);
            if (o.IsErased) throw new Exception(ErrorStatus.WasErased);
            if (!Opened.Contains(o)) { Opened.Add(o); if (!Added.Contains(o)) o.IsWriteEnabled = false; }
            // Opening for write does not check for a locked layer here, while AutoCAD throws
            // eOnLockedLayer at this point; this stub throws only in Entity.Erase.
            if (mode == OpenMode.ForWrite) o.IsWriteEnabled = true;
            return o;
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
            if (add && !Added.Contains(obj)) Added.Add(obj);
        }

        public void Commit() { _done = true; End(); }

        /// <summary>
        /// Roll-back only restores erase flags. Changed properties and XData stay as they are, and
        /// added objects stay in the database lists, marked erased. AutoCAD's abort undoes every
        /// change made in the transaction.
        /// </summary>
        public void Dispose()
        {
            if (_done) return;
            _done = true;
            // Without Commit the transaction takes back what it added and what it erased.
            foreach (var o in Erased) o.IsErased = false;
            foreach (var o in Added) o.IsErased = true;
            End();
        }

        private void End()
        {
            foreach (var o in Opened.Concat(Added)) o.IsWriteEnabled = false;
            _db.TransactionManager.Stack.Remove(this);
        }
    }

    public sealed class TransactionManager
    {
        private readonly Database _db;
        internal readonly List<Transaction> Stack = new();
        internal TransactionManager(Database db) { _db = db; }
        public Transaction TopTransaction => Stack.Count == 0 ? null : Stack[^1];
        public Transaction StartTransaction() { var t = new Transaction(_db); Stack.Add(t); return t; }
        /// <summary>
        /// Gives an ordinary transaction that goes on the stack and becomes TopTransaction, while
        /// an AutoCAD open-close transaction is not managed by the transaction manager.
        /// </summary>
        public Transaction StartOpenCloseTransaction() => StartTransaction();
    }

    public sealed class Database : IDisposable
    {
        internal readonly SortedDictionary<long, DBObject> Objects = new();
        private long _next = 1;
        internal BlockTableRecord ModelSpace;
        internal LayerTable Layers;
        internal RegAppTable RegApps;
        internal DBDictionary Nod;

        /// <summary>
        /// noDocument is ignored. The default drawing holds only model space, layer 0, the ACAD
        /// application and an empty named objects dictionary, with no block table, paper space,
        /// linetypes or text styles as AutoCAD creates.
        /// </summary>
        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (!buildDefaultDrawing) return;
            ModelSpace = Add(new BlockTableRecord { Name = "*Model_Space" });
            Layers = Add(new LayerTable());
            Layers.Add(new LayerTableRecord { Name = "0", Color = Color.FromColorIndex(ColorMethod.ByAci, 7) });
            RegApps = Add(new RegAppTable());
            RegApps.Add(new RegAppTableRecord { Name = "ACAD" });
            Nod = Add(new DBDictionary());
        }

        public TransactionManager TransactionManager { get; }
        public string Filename { get; internal set; } = "";
        public UnitsValue Insunits { get; set; } = UnitsValue.Undefined;
        public MeasurementValue Measurement { get; set; } = MeasurementValue.English;
        public ObjectId LayerTableId => Layers.ObjectId;
        public ObjectId RegAppTableId => RegApps.ObjectId;
        public ObjectId NamedObjectsDictionaryId => Nod.ObjectId;

        /// <summary>Puts an object into the database under a new handle (or the given one).</summary>
        internal T Add<T>(T obj, long handle = 0) where T : DBObject
        {
            if (obj.Database == this) return obj;
            if (handle == 0) handle = _next;
            _next = Math.Max(_next, handle + 1);
            obj.Database = this;
            obj.Handle = new Handle(handle);
            Objects[handle] = obj;
            TransactionManager.TopTransaction?.AddNewlyCreatedDBObject(obj, true);
            return obj;
        }

        /// <summary>
        /// Reads this stub's JSON format, not DWG, and ignores the mode, code-page conversion and
        /// password.
        /// </summary>
        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            DrawingFile.Read(this, fileName);
            Filename = fileName;
        }

        /// <summary>
        /// Does nothing here, while AutoCAD's CloseInput loads any objects not yet read and
        /// releases the file.
        /// </summary>
        public void CloseInput(bool closeFile) { }

        /// <summary>
        /// Writes this stub's JSON format and ignores the version, while AutoCAD writes a DWG of
        /// that version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            DrawingFile.Write(this, fileName);
            Filename = fileName;
        }

        public void Dispose() { }
    }

    public sealed class BlockTableRecord : DBObject, IEnumerable<ObjectId>
    {
        internal readonly List<Entity> Entities = new();
        public string Name { get; set; }

        public ObjectId AppendEntity(Entity entity)
        {
            Database.Add(entity);
            Entities.Add(entity);
            return entity.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() =>
            Entities.Where(e => !e.IsErased).Select(e => e.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; }
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
        public bool IsLocked { get; set; }
    }

    public sealed class RegAppTableRecord : SymbolTableRecord { }

    /// <summary>Names compare without regard to case, as in the host.</summary>
    public abstract class SymbolTable<T> : DBObject, IEnumerable<ObjectId> where T : SymbolTableRecord
    {
        internal readonly List<T> Records = new();
        private T Find(string name) =>
            Records.FirstOrDefault(r => !r.IsErased && string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));
        public bool Has(string name) => Find(name) != null;
        public ObjectId this[string name] => (Find(name) ?? throw new Exception(ErrorStatus.KeyNotFound, name)).ObjectId;

        /// <summary>
        /// Checks neither for a duplicate name nor for write access, while AutoCAD throws
        /// eDuplicateRecordName or eNotOpenForWrite.
        /// </summary>
        public ObjectId Add(T record)
        {
            Database.Add(record);
            Records.Add(record);
            return record.ObjectId;
        }

        public IEnumerator<ObjectId> GetEnumerator() =>
            Records.Where(r => !r.IsErased).Select(r => r.ObjectId).ToList().GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public sealed class LayerTable : SymbolTable<LayerTableRecord> { }
    public sealed class RegAppTable : SymbolTable<RegAppTableRecord> { }

    public sealed class DBDictionary : DBObject
    {
        internal readonly List<(string Key, DBObject Value)> Entries = new();
        private DBObject Find(string key) =>
            Entries.Where(e => !e.Value.IsErased && string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase))
                   .Select(e => e.Value).LastOrDefault();
        public bool Contains(string key) => Find(key) != null;
        public ObjectId GetAt(string key) => (Find(key) ?? throw new Exception(ErrorStatus.KeyNotFound, key)).ObjectId;

        public ObjectId SetAt(string key, DBObject value)
        {
            Database.Add(value);
            Entries.RemoveAll(e => string.Equals(e.Key, key, StringComparison.OrdinalIgnoreCase) && !e.Value.IsErased);
            Entries.Add((key, value));
            return value.ObjectId;
        }
    }

    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }
    }

    public static class SymbolUtilityServices
    {
        public static ObjectId GetBlockModelSpaceId(Database db) => db.ModelSpace.ObjectId;
    }

    /// <summary>What the host answers about itself; UserBreak is what the host set (Esc).</summary>
    public sealed class HostApplicationServices
    {
        public static HostApplicationServices Current { get; } = new();
        public bool EscapePressed { get; set; }
        public bool UserBreak() => EscapePressed;
    }
}
