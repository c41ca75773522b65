/*
 * Wraps a section mark for display. The alignment name takes precedence over the corridor name in
 * both Short and Scope. A mark with neither name applies to all extracted corridors, and Short is
 * then empty, so HasShort is false.
 */
using CorridorSolids.Core;
using CorridorSolids.Civil.Services;

namespace CorridorSolids.Civil.UI
{
    /// <summary>Строка списка дополнительных сечений в окне извлечения.</summary>
    public sealed class SectionItem
    {
        public SectionItem(SectionMark m)
        {
            Mark = m;
        }

        public SectionMark Mark { get; }

        public string Text => Stations.Format(Mark.Station);

        public string Short => Mark.AlignmentName ?? Mark.CorridorName ?? "";

        public bool HasShort => Short != "";

        public string Scope
        {
            get
            {
                if (Mark.AlignmentName == null)
                {
                    if (Mark.CorridorName == null) return "Все извлекаемые коридоры";
                    return "Только коридор «" + Mark.CorridorName + "»";
                }
                return "Только трасса «" + Mark.AlignmentName + "» (указано на чертеже)";
            }
        }
    }
}
