/*
 * Defines two property set definitions in a drawing, one for solids and one for links, and writes
 * field values onto entities. Ensure returns the definition's id: it creates the definition with
 * every field, or adds to an existing one only the fields it lacks. Write takes that id as defId,
 * attaches the set to the entity if it is absent, and stores each named value. The two field lists
 * differ only by the volume field, which solids have and links do not. Both methods work inside a
 * transaction supplied by the caller.
 */
using System.Collections.Specialized;
using Autodesk.Aec;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.DatabaseServices;
using ADb = Autodesk.AutoCAD.DatabaseServices;

namespace CorridorSolids.Civil.Services;

/// <summary>
/// Расширенные данные объектов — наборы свойств: «PrilaRel Тела» для трёхмерных тел и
/// «PrilaRel Связи» для сегментов-связок.
/// </summary>
internal static class PropertySets
{
    /// <summary>
    /// These names are the keys looked up in the drawing's definition dictionary. Changing one
    /// makes Ensure create a second definition instead of finding the existing one.
    /// </summary>
    public const string SolidsSet = "PrilaRel Тела";
    public const string LinksSet = "PrilaRel Связи";

    public const string Material = "Материал";
    public const string Corridor = "Коридор";
    public const string Baseline = "Базовая линия";
    public const string Stations = "Пикетаж";
    public const string StartStation = "Пикетаж начала";
    public const string EndStation = "Пикетаж конца";
    public const string Length = "Длина";
    public const string Volume = "Объём";
    public const string Area = "Площадь";

    /// <summary>
    /// The order of this list is the order in which fields are added to a new definition.
    /// </summary>
    private static readonly (string Name, DataType Type)[] SolidProps =
    [
        (Material, DataType.Text), (Corridor, DataType.Text), (Baseline, DataType.Text),
        (Stations, DataType.Text), (StartStation, DataType.Real), (EndStation, DataType.Real),
        (Length, DataType.Real), (Volume, DataType.Real), (Area, DataType.Real),
    ];

    /// <summary>
    /// The same fields as SolidProps except Volume.
    /// </summary>
    private static readonly (string Name, DataType Type)[] LinkProps =
    [
        (Material, DataType.Text), (Corridor, DataType.Text), (Baseline, DataType.Text),
        (Stations, DataType.Text), (StartStation, DataType.Real), (EndStation, DataType.Real),
        (Length, DataType.Real), (Area, DataType.Real),
    ];

    /// <summary>Создаёт или дополняет описание набора в чертеже.</summary>
    public static ObjectId Ensure(Database db, Transaction tr, bool solids)
    {
        var name = solids ? SolidsSet : LinksSet;
        var props = solids ? SolidProps : LinkProps;
        var dict = new DictionaryPropertySetDefinitions(db);

        // For an existing definition, only missing fields are added. Fields that are already
        // present keep their current data type, even if it differs from this list.
        if (dict.Has(name, tr))
        {
            var id = dict.GetAt(name);
            var definition = (PropertySetDefinition)tr.GetObject(id, OpenMode.ForRead);
            // The first pass only checks, so the definition is opened for write only when at least
            // one field is missing.
            bool changed = false;
            foreach (var (propName, _) in props)
            {
                if (definition.Definitions.IndexOf(propName) < 0)
                {
                    changed = true;
                }
            }
            if (changed)
            {
                // Required because the definition was opened ForRead.
                definition.UpgradeOpen();
                foreach (var (propName, type) in props)
                {
                    if (definition.Definitions.IndexOf(propName) < 0)
                    {
                        definition.Definitions.Add(NewProp(db, propName, type));
                    }
                }
            }
            return id;
        }

        var newDefinition = new PropertySetDefinition();
        newDefinition.SetToStandard(db);
        newDefinition.SubSetDatabaseDefaults(db);
        newDefinition.Description = solids
            ? "Тела коридоров по участкам (PrilaRel «Тела из коридоров»)"
            : "Связи коридоров по участкам (PrilaRel «Тела из коридоров»)";
        newDefinition.SetAppliesToFilter(new StringCollection(), false);
        foreach (var (propName, type) in props)
        {
            newDefinition.Definitions.Add(NewProp(db, propName, type));
        }
        dict.AddNewRecord(name, newDefinition);
        // This makes the transaction own the new definition, so it is committed or undone together
        // with the transaction.
        tr.AddNewlyCreatedDBObject(newDefinition, true);
        return newDefinition.ObjectId;
    }

    private static PropertyDefinition NewProp(Database db, string name, DataType type)
    {
        var prop = new PropertyDefinition();
        prop.SetToStandard(db);
        prop.SubSetDatabaseDefaults(db);
        prop.Name = name;
        prop.DataType = type;
        // The default value matches the type: empty text for Text fields and 0.0 for Real fields.
        // The object cast gives both branches a common type.
        prop.DefaultData = type == DataType.Text ? "" : (object)0.0;
        return prop;
    }

    /// <summary>
    /// Returns ObjectId.Null when the lookup raises an AutoCAD runtime exception, and Write treats
    /// that as "no set attached".
    /// </summary>
    private static ObjectId Find(Entity ent, ObjectId defId)
    {
        try
        {
            return PropertyDataServices.GetPropertySet(ent, defId);
        }
        catch (Autodesk.AutoCAD.Runtime.Exception)
        {
            return ObjectId.Null;
        }
    }

    /// <summary>Добавляет набор на объект и записывает значения полей.</summary>
    public static void Write(Entity ent, ObjectId defId, Transaction tr, IDictionary<string, object?> values)
    {
        var setId = Find(ent, defId);
        if (setId.IsNull)
        {
            if (!ent.IsWriteEnabled)
            {
                // Attaching a property set modifies the entity, so an entity opened for read is
                // upgraded first.
                ent.UpgradeOpen();
            }
            PropertyDataServices.AddPropertySet(ent, defId);
            // Read back to get the id of the newly attached set.
            setId = PropertyDataServices.GetPropertySet(ent, defId);
        }
        var set = (PropertySet)tr.GetObject(setId, OpenMode.ForWrite);
        foreach (var (name, value) in values)
        {
            int index;
            try
            {
                // A name the set does not contain throws here, and that value is skipped. For
                // example, a Volume value passed for a links set is ignored instead of failing the
                // whole write.
                index = set.PropertyNameToId(name);
            }
            catch (System.Exception)
            {
                continue;
            }
            set.SetAt(index, value!);
        }
    }
}
