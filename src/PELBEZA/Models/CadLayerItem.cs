namespace PELBEZA.Models
{
    /// <summary>
    /// One layer shown in the picker: its name and how many entities it carries.
    /// </summary>
    public sealed class CadLayerItem
    {
        public string Name = "";
        public int Count;      // entities on this layer

        public string DisplayText
        {
            // Singular only at exactly one: Count 1 gives "(1 entity)" and 0 gives "(0 entities)".
            get { return Name + "   (" + Count + (Count == 1 ? " entity)" : " entities)"); }
        }

        public override string ToString() { return DisplayText; }
    }
}
