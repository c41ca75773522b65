/*
 * One row of the corridor list. Id is what the command's selection handlers match against, and
 * IsChecked goes through the base class's Set so programmatic checks reach the window the same way
 * as clicks.
 */
using Autodesk.AutoCAD.DatabaseServices;
using Obbeto.Civil.Infrastructure;

namespace CorridorSolids.Civil.UI
{
    /// <summary>Строка списка коридоров в окне извлечения.</summary>
    public sealed class CorridorItem : ObservableObject
    {
        private bool _checked;

        public CorridorItem(ObjectId id, string name, string info)
        {
            Id = id;
            Name = name;
            Info = info;
        }

        public ObjectId Id { get; }
        public string Name { get; }
        public string Info { get; }

        public bool IsChecked
        {
            get { return _checked; }
            set { Set(ref _checked, value, nameof(IsChecked)); }
        }
    }
}
