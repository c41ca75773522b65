namespace CorridorSolids.Civil.UI
{
    /// <summary>Вариант выбора в выпадающем списке: подпись и значение.</summary>
    public sealed class ScopeChoice
    {
        public string Name { get; set; }
        public string Value { get; set; }

        /// <summary>
        /// Returning Name lets a combo box with no item template show the label.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
