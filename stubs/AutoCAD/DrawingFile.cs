// The stand-in's own plain drawing format (JSON): what SaveAs writes and ReadDwgFile reads back.
// It holds layers, registered applications, named-dictionary records, property-set definitions and
// model-space entities with handle, layer, colour, XData, property-set values and geometry.
using System.Text.Json;
using System.Text.Json.Nodes;
using Autodesk.Aec.PropertyData;
using Autodesk.Aec.PropertyData.DatabaseServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.Civil.DatabaseServices;

namespace Autodesk.AutoCAD.DatabaseServices
{
    internal static class DrawingFile
    {
        private static JsonArray Arr(IEnumerable<JsonNode> items) => new(items.ToArray());
        private static JsonArray Nums(params double[] v) => Arr(v.Select(x => (JsonNode)x));
        private static JsonArray Pts(IEnumerable<Point2d> p) => Arr(p.Select(q => (JsonNode)Nums(q.X, q.Y)));
        private static List<Point2d> Pts(JsonNode n) => n.AsArray().Select(q => new Point2d((double)q[0], (double)q[1])).ToList();
        private static List<string> Strs(JsonNode n) => n.AsArray().Select(q => (string)q).ToList();
        private static JsonNode Val(object v) => v is string s ? JsonValue.Create(s) : JsonValue.Create(Convert.ToDouble(v));

        private static JsonArray Values(IEnumerable<TypedValue> values) =>
            Arr(values.Select(v => (JsonNode)new JsonArray(v.TypeCode, Val(v.Value))));

        private static IEnumerable<TypedValue> Values(JsonNode n) => n.AsArray().Select(v =>
        {
            int code = (int)v[0];
            if (v[1].GetValueKind() == JsonValueKind.String) return new TypedValue(code, (string)v[1]);
            double d = (double)v[1];
            // Group codes 60–79 hold 16-bit integers; the other numbers are reals.
            return new TypedValue(code, code is >= 60 and <= 79 ? (short)d : d);
        });

        /// <summary>
        /// Writes only layers, applications, Xrecords of the named objects dictionary, property set
        /// definitions and model-space entities, skipping erased ones. Anything else in the
        /// database is lost, unlike an AutoCAD save of the whole drawing.
        /// </summary>
        public static void Write(Database db, string path)
        {
            var defs = new DictionaryPropertySetDefinitions(db);
            var root = new JsonObject
            {
                ["insunits"] = (int)db.Insunits,
                ["measurement"] = db.Measurement.ToString(),
                ["layers"] = Arr(db.Layers.Records.Where(r => !r.IsErased).Select(r => (JsonNode)new JsonObject
                {
                    ["handle"] = r.Handle.Value, ["name"] = r.Name, ["color"] = r.Color.ColorIndex, ["locked"] = r.IsLocked,
                })),
                ["regapps"] = Arr(db.RegApps.Records.Where(r => !r.IsErased).Select(r => (JsonNode)r.Name)),
                ["records"] = Arr(db.Nod.Entries.Where(e => !e.Value.IsErased && e.Value is Xrecord).Select(e => (JsonNode)new JsonObject
                {
                    ["key"] = e.Key, ["handle"] = e.Value.Handle.Value, ["data"] = Values(((Xrecord)e.Value).Data ?? new ResultBuffer()),
                })),
                ["propertySetDefinitions"] = Arr(defs.All.Select(d => (JsonNode)new JsonObject
                {
                    ["name"] = d.Name, ["handle"] = d.Definition.Handle.Value, ["description"] = d.Definition.Description,
                    ["properties"] = Arr(d.Definition.Definitions.Select(p => (JsonNode)new JsonObject
                    {
                        ["name"] = p.Name, ["type"] = p.DataType.ToString(), ["default"] = Val(p.DefaultData),
                    })),
                })),
                ["entities"] = Arr(db.ModelSpace.Entities.Where(e => !e.IsErased).Select(e => (JsonNode)Entity(e))),
            };
            File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
        }

        private static JsonObject Entity(Entity e)
        {
            var o = new JsonObject
            {
                ["type"] = e.GetType().Name, ["handle"] = e.Handle.Value, ["layer"] = e.Layer, ["color"] = e.ColorIndex,
                ["xdata"] = Values(e.XData ?? new ResultBuffer()),
                ["propertySets"] = Arr(e.PropertySetIds.Where(i => !i.IsErased).Select(i => (PropertySet)i.Obj).Select(s => (JsonNode)new JsonObject
                {
                    ["definition"] = s.PropertySetDefinition.Handle.Value,
                    ["values"] = new JsonObject(s.PropertySetData.Select(d => KeyValuePair.Create(s.PropertyIdToName(d.Id), Val(s.GetAt(d.Id))))),
                })),
            };
            switch (e)
            {
                case IMeshEntity m:
                    o["mesh"] = Arr(m.Mesh.Select(t => (JsonNode)Nums(t.A.X, t.A.Y, t.A.Z, t.B.X, t.B.Y, t.B.Z, t.C.X, t.C.Y, t.C.Z)));
                    break;
                case Alignment a:
                    o["name"] = a.Name; o["start"] = a.StartingStation; o["vertices"] = Pts(a.Vertices);
                    break;
                case Profile p:
                    o["points"] = Pts(p.Points);
                    break;
                case Corridor c:
                    o["name"] = c.Name;
                    o["baselines"] = Arr(c.Baselines.Select(b => (JsonNode)new JsonObject
                    {
                        ["name"] = b.Name, ["alignment"] = b.Alignment?.Handle.Value, ["profile"] = b.Profile?.Handle.Value,
                        ["regions"] = Arr(b.BaselineRegions.Select(r => (JsonNode)new JsonObject
                        {
                            ["start"] = r.StartStation, ["end"] = r.EndStation,
                            ["assemblies"] = Arr(r.AppliedAssemblies.Select(a => (JsonNode)new JsonObject
                            {
                                ["station"] = a.Station,
                                ["subassemblies"] = Arr(a.Subassemblies.Select(s => (JsonNode)new JsonObject
                                {
                                    ["shapes"] = Arr(s.Shapes.Select(h => (JsonNode)new JsonObject
                                    {
                                        ["codes"] = Arr(h.CorridorCodes.Select(x => (JsonNode)x)),
                                        ["links"] = Links(h.CalculatedLinks),
                                    })),
                                    ["links"] = Links(s.Links),
                                })),
                            })),
                        })),
                    }));
                    break;
            }
            return o;
        }

        private static JsonArray Links(IEnumerable<CalculatedLink> links) => Arr(links.Select(l => (JsonNode)new JsonObject
        {
            ["codes"] = Arr(l.CorridorCodes.Select(x => (JsonNode)x)),
            ["points"] = Pts(l.CalculatedPoints.Select(p => p.Local)),
        }));

        private static List<CalculatedLink> Links(JsonNode n) => n.AsArray().Select(l => new CalculatedLink
        {
            CorridorCodes = Strs(l["codes"]),
            CalculatedPoints = Pts(l["points"]).Select(p => new CalculatedPoint(p.X, p.Y)).ToList(),
        }).ToList();

        public static void Read(Database db, string path)
        {
            var root = JsonNode.Parse(File.ReadAllText(path));
            long H(JsonNode n) => (long)n["handle"];
            // Model space, the two tables and the named dictionary are not stored, so they get
            // fresh handles here.
            db.ModelSpace = db.Add(new BlockTableRecord { Name = "*Model_Space" });
            db.Layers = db.Add(new LayerTable());
            db.RegApps = db.Add(new RegAppTable());
            db.Nod = db.Add(new DBDictionary());
            db.Insunits = (UnitsValue)(int)root["insunits"];
            db.Measurement = Enum.Parse<MeasurementValue>((string)root["measurement"]);
            foreach (var l in root["layers"].AsArray())
                db.Layers.Records.Add(db.Add(new LayerTableRecord
                {
                    Name = (string)l["name"], Color = Color.FromColorIndex(ColorMethod.ByAci, (short)l["color"]), IsLocked = (bool)l["locked"],
                }, H(l)));
            // Handles of applications are not stored, so these get new ones, while a DWG keeps
            // every object's handle.
            foreach (var a in root["regapps"].AsArray()) db.RegApps.Add(new RegAppTableRecord { Name = (string)a });
            foreach (var r in root["records"].AsArray())
                db.Nod.Entries.Add(((string)r["key"], db.Add(new Xrecord { Data = new ResultBuffer(Values(r["data"]).ToArray()) }, H(r))));
            var defs = new DictionaryPropertySetDefinitions(db);
            foreach (var d in root["propertySetDefinitions"].AsArray())
            {
                var def = db.Add(new PropertySetDefinition { Description = (string)d["description"] }, H(d));
                foreach (var p in d["properties"].AsArray())
                {
                    var type = Enum.Parse<DataType>((string)p["type"]);
                    def.Definitions.Add(new PropertyDefinition
                    {
                        Name = (string)p["name"], DataType = type, DefaultData = type == DataType.Text ? (string)p["default"] : (object)(double)p["default"],
                    });
                }
                defs.AddNewRecord((string)d["name"], def);
            }
            var entities = root["entities"].AsArray();
            // Alignments and profiles first, so that corridors find them by handle.
            foreach (var n in entities.OrderBy(n => (string)n["type"] == "Corridor"))
            {
                Entity e = (string)n["type"] switch
                {
                    "Solid3d" => new Solid3d { Mesh = Mesh(n) },
                    "Surface" => new Surface { Mesh = Mesh(n) },
                    "Alignment" => new Alignment { Name = (string)n["name"], StartingStation = (double)n["start"], Vertices = Pts(n["vertices"]) },
                    "Profile" => new Profile { Points = Pts(n["points"]) },
                    "Corridor" => Corridor(db, n),
                    var t => throw new InvalidDataException("Неизвестный тип объекта: " + t),
                };
                e.Layer = (string)n["layer"];
                e.ColorIndex = (int)n["color"];
                db.Add(e, H(n));
                db.ModelSpace.Entities.Add(e);
                if (n["xdata"].AsArray().Count > 0) e.XData = new ResultBuffer(Values(n["xdata"]).ToArray());
                foreach (var s in n["propertySets"].AsArray())
                {
                    var def = db.Objects[(long)s["definition"]].ObjectId;
                    PropertyDataServices.AddPropertySet(e, def);
                    var set = (PropertySet)PropertyDataServices.GetPropertySet(e, def).Obj;
                    foreach (var (name, v) in s["values"].AsObject())
                        set.Values[set.PropertyNameToId(name)] = v.GetValueKind() == JsonValueKind.String ? (string)v : (double)v;
                }
            }
        }

        private static List<Tri> Mesh(JsonNode n) => n["mesh"].AsArray().Select(t =>
        {
            var v = t.AsArray().Select(x => (double)x).ToArray();
            return new Tri(new Point3d(v[0], v[1], v[2]), new Point3d(v[3], v[4], v[5]), new Point3d(v[6], v[7], v[8]));
        }).ToList();

        private static Corridor Corridor(Database db, JsonNode n) => new()
        {
            Name = (string)n["name"],
            Baselines = new BaselineCollection().With(n["baselines"].AsArray().Select(b => new Baseline
            {
                Name = (string)b["name"],
                Alignment = b["alignment"] is JsonNode a ? (Alignment)db.Objects[(long)a] : null,
                Profile = b["profile"] is JsonNode p ? (Profile)db.Objects[(long)p] : null,
                BaselineRegions = new BaselineRegionCollection().With(b["regions"].AsArray().Select(r => new BaselineRegion
                {
                    StartStation = (double)r["start"],
                    EndStation = (double)r["end"],
                    AppliedAssemblies = new AppliedAssemblyCollection().With(r["assemblies"].AsArray().Select(a => new AppliedAssembly
                    {
                        Station = (double)a["station"],
                        Subassemblies = new AppliedSubassemblyCollection().With(a["subassemblies"].AsArray().Select(s => new AppliedSubassembly
                        {
                            Shapes = s["shapes"].AsArray().Select(h => new CalculatedShape { CorridorCodes = Strs(h["codes"]), CalculatedLinks = Links(h["links"]) }).ToList(),
                            Links = Links(s["links"]),
                        })),
                    })),
                })),
            })),
        };

        private static T With<T, TItem>(this T list, IEnumerable<TItem> items) where T : List<TItem>
        {
            list.AddRange(items);
            return list;
        }
    }
}
